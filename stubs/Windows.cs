// Stand-in for the window system around the menu unit: the operating system's menu and window
// functions on an in-memory table of native menus, the keyboard state, the message records, and
// the controls, forms, application and locale that the menu asks about. There is no window
// manager here: windows are only handles, and messages sent to them are not processed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using Borland.Vcl.Units;

namespace Borland.Vcl
{
	[Flags]
	public enum MenuFlag : uint
	{
		MF_GRAYED = 1, MF_DISABLED = 2, MF_CHECKED = 8, MF_POPUP = 0x10,
		MF_MENUBREAK = 0x40, MF_HILITE = 0x80, MF_OWNERDRAW = 0x100, MF_BYPOSITION = 0x400,
		MF_SEPARATOR = 0x800,
	}

	[Flags]
	public enum MenuType : uint
	{
		MFT_RIGHTORDER = 0x2000, MFT_RIGHTJUSTIFY = 0x4000,
	}

	public enum MessageId : uint
	{
		WM_MDIREFRESHMENU = 0x234,
	}

	public struct tagMENUITEMINFO
	{
		public uint cbSize;
		public uint fMask;
		public uint fType;
		public nint dwTypeData;
		public uint cch;
	}

	public class TWMKey
	{
		public ushort CharCode;
		public int KeyData;
	}

	public class TWMMenuChar
	{
		public char User;
		public nint Menu;
		public nint Result;
	}

	public static class Windows
	{
		private class TNativeItem
		{
			public uint Flags;
			public nint IdOrSubMenu;
			public string Text;
		}

		public const uint MIIM_TYPE = 0x10;
		private const uint StateFlags = (uint) (MenuFlag.MF_GRAYED | MenuFlag.MF_DISABLED |
			MenuFlag.MF_CHECKED | MenuFlag.MF_HILITE);

		private static readonly Dictionary<nint, List<TNativeItem>> FMenus = new Dictionary<nint, List<TNativeItem>>();
		private static readonly HashSet<nint> FWindows = new HashSet<nint>();
		private static readonly Dictionary<nint, int> FMenuBarRedraws = new Dictionary<nint, int>();
		private static readonly byte[] FKeyState = new byte[256];
		private static nint FLastHandle;

		private static TNativeItem Item(nint hMenu, uint Position)
		{
			List<TNativeItem> Items;
			if (FMenus.TryGetValue(hMenu, out Items) && Position < Items.Count)
				return Items[(int) Position];
			return null;
		}

		public static nint CreatePopupMenu()
		{
			FMenus[++FLastHandle] = new List<TNativeItem>();
			return FLastHandle;
		}

		/// <summary>Makes a window handle; nothing is shown.</summary>
		public static nint CreateWindow()
		{
			FWindows.Add(++FLastHandle);
			return FLastHandle;
		}

		public static bool DestroyMenu(nint hMenu)
		{
			return FMenus.Remove(hMenu);
		}

		public static bool AppendMenu(nint hMenu, uint uFlags, nint uIDNewItem, string lpNewItem)
		{
			List<TNativeItem> Items;
			if (!FMenus.TryGetValue(hMenu, out Items))
				return false;
			Items.Add(new TNativeItem { Flags = uFlags, IdOrSubMenu = uIDNewItem, Text = lpNewItem ?? "" });
			return true;
		}

		public static bool RemoveMenu(nint hMenu, uint uPosition, uint uFlags)
		{
			// uFlags is ignored and uPosition is always a position, while in Windows leaving out
			// MF_BYPOSITION makes it a command identifier.
			if (Item(hMenu, uPosition) == null)
				return false;
			FMenus[hMenu].RemoveAt((int) uPosition);
			return true;
		}

		public static int GetMenuItemCount(nint hMenu)
		{
			List<TNativeItem> Items;
			return FMenus.TryGetValue(hMenu, out Items) ? Items.Count : -1;
		}

		public static uint GetMenuState(nint hMenu, uint uId, uint uFlags)
		{
			// uFlags is ignored and uId is always a position, and a submenu's item count is not
			// put in the high byte, unlike Windows's GetMenuState.
			TNativeItem Found = Item(hMenu, uId);
			return Found == null ? 0xFFFFFFFF : Found.Flags;
		}

		public static int GetMenuString(nint hMenu, uint uIDItem, StringBuilder lpString, int nMaxCount, uint uFlag)
		{
			// uFlag is ignored here too: the item is always found by position.
			TNativeItem Found = Item(hMenu, uIDItem);
			lpString.Clear();
			if ((Found != null) && ((Found.Flags & (uint) (MenuFlag.MF_OWNERDRAW | MenuFlag.MF_SEPARATOR)) == 0))
				lpString.Append(Found.Text, 0, Math.Min(Found.Text.Length, nMaxCount - 1));
			return lpString.Length;
		}

		public static nint GetSubMenu(nint hMenu, int nPos)
		{
			TNativeItem Found = Item(hMenu, (uint) nPos);
			return (Found != null) && ((Found.Flags & (uint) MenuFlag.MF_POPUP) != 0) ? Found.IdOrSubMenu : 0;
		}

		public static uint GetMenuItemID(nint hMenu, int nPos)
		{
			TNativeItem Found = Item(hMenu, (uint) nPos);
			return (Found == null) || ((Found.Flags & (uint) MenuFlag.MF_POPUP) != 0) ? 0xFFFFFFFF : (uint) Found.IdOrSubMenu;
		}

		public static bool GetMenuItemInfo(nint hMenu, uint uItem, bool fByPosition, ref tagMENUITEMINFO lpmii)
		{
			// fByPosition is ignored, so uItem is always a position, and only the type is filled,
			// whatever else fMask asks for.
			TNativeItem Found = Item(hMenu, uItem);
			if (Found == null)
				return false;
			if ((lpmii.fMask & MIIM_TYPE) != 0)
				lpmii.fType = Found.Flags & ~StateFlags;
			return true;
		}

		public static bool SetMenuItemInfo(nint hMenu, uint uItem, bool fByPosition, ref tagMENUITEMINFO lpmii)
		{
			TNativeItem Found = Item(hMenu, uItem);
			if (Found == null)
				return false;
			if ((lpmii.fMask & MIIM_TYPE) != 0)
				Found.Flags = (Found.Flags & StateFlags) | (lpmii.fType & ~StateFlags);
			return true;
		}

		/// <summary>What a user's pointer does: highlights or unhighlights an item.</summary>
		public static bool HiliteMenuItem(nint hWnd, nint hMenu, uint uIDHiliteItem, uint uHilite)
		{
			// The window and the MF_BYPOSITION bit of uHilite are ignored: the item is always
			// found by position.
			TNativeItem Found = Item(hMenu, uIDHiliteItem);
			if (Found == null)
				return false;
			if ((uHilite & (uint) MenuFlag.MF_HILITE) != 0)
				Found.Flags |= (uint) MenuFlag.MF_HILITE;
			else Found.Flags &= ~(uint) MenuFlag.MF_HILITE;
			return true;
		}

		public static bool DrawMenuBar(nint hWnd)
		{
			FMenuBarRedraws[hWnd] = MenuBarRedraws(hWnd) + 1;
			return FWindows.Contains(hWnd);
		}

		/// <summary>How often the menu bar of a window was redrawn.</summary>
		public static int MenuBarRedraws(nint hWnd)
		{
			return FMenuBarRedraws.GetValueOrDefault(hWnd);
		}

		/// <summary>The message is not processed: the answer only tells whether the window exists.</summary>
		public static nint SendMessage(nint hWnd, uint Msg, nint wParam, nint lParam)
		{
			return FWindows.Contains(hWnd) ? 1 : 0;
		}

		/// <summary>What a user's keyboard does: 0x80 marks a key that is down.</summary>
		public static bool SetKeyboardState(byte[] lpKeyState)
		{
			Array.Copy(lpKeyState, FKeyState, FKeyState.Length);
			return true;
		}

		public static short GetKeyState(int nVirtKey)
		{
			// Only the down bit is reported; the low toggle bit that Windows sets for keys such as
			// Caps Lock is always clear here.
			return (short) ((FKeyState[nVirtKey] & 0x80) != 0 ? -32768 : 0);
		}
	}

	public enum TBiDiMode { bdLeftToRight, bdRightToLeft, bdRightToLeftNoAlign, bdRightToLeftReadingOnly }

	public enum TFormStyle { fsNormal, fsMDIChild, fsMDIForm, fsStayOnTop }

	public class TControl
	{
		public TBiDiMode BiDiMode;
	}

	public class TWinControl : TControl
	{
		private nint FHandle;

		public nint Handle
		{
			get
			{
				if (FHandle == 0)
				{
					FHandle = Windows.CreateWindow();
					Controls.FControls[FHandle] = this;
				}
				return FHandle;
			}
		}
	}

	public class TForm : TWinControl
	{
		private nint FClientHandle;
		public TFormStyle FormStyle;
		public TMenuItem WindowMenu;

		/// <summary>The MDI client window of an MDI main form, else 0.</summary>
		public nint ClientHandle
		{
			get
			{
				if ((FormStyle == TFormStyle.fsMDIForm) && (FClientHandle == 0))
					FClientHandle = Windows.CreateWindow();
				return FormStyle == TFormStyle.fsMDIForm ? FClientHandle : 0;
			}
		}
	}

	public static class Controls
	{
		internal static readonly Dictionary<nint, TWinControl> FControls = new Dictionary<nint, TWinControl>();

		public static TWinControl FindControl(nint Handle)
		{
			return FControls.GetValueOrDefault(Handle);
		}
	}

	public class TApplication
	{
		public TForm MainForm;

		/// <summary>Reports the exception being handled on standard error.</summary>
		public void HandleException(object Sender)
		{
			object E = Borland.Delphi.Units.System.atj;
			Console.Error.WriteLine(E is Exception ? ((Exception) E).Message : Convert.ToString(E));
		}
	}

	public static class Forms
	{
		public static readonly TApplication Application = new TApplication();

		/// <summary>True when the caption's hotkey is the character, in either case.</summary>
		public static bool IsAccel(char VK, string Str)
		{
			return SysUtils.WideCompareText(VK.ToString(), Menus.GetHotkey(Str)) == 0;
		}
	}

	public class TSysLocale
	{
		public bool MiddleEast = CultureInfo.CurrentCulture.TextInfo.IsRightToLeft;
	}

	public static class SysUtils
	{
		public static readonly TSysLocale SysLocale = new TSysLocale();

		public static int WideCompareText(string S1, string S2)
		{
			return string.Compare(S1, S2, StringComparison.CurrentCultureIgnoreCase);
		}
	}
}
