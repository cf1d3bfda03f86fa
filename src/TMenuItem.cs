using System;
using System.Collections.Generic;
using System.ComponentModel;
using Borland.Delphi;
using static Borland.Vcl.Units.Menus;

namespace Borland.Vcl
{
	/// <summary>Represents an item of a menu, and the native menu of its children</summary>
	public class TMenuItem
		: Component, IDisposable
	{
		private const string cLineCaption = "-";
		private static ushort FLastCommand;

		internal TMenuItemAutoFlag FAutoHotkeys = TMenuItemAutoFlag.maParent;
		internal TMenuItemAutoFlag FAutoLineReduction = TMenuItemAutoFlag.maParent;
		internal TMenuItem FMerged;
		internal TMenuChangeEvent FOnChange;
		internal TMenu FMenu;
		internal THelpContext FHelpContext;
		internal TMenuItem FParent;
		internal nint FHandle;
		private readonly List<TMenuItem> FItems = new List<TMenuItem>();
		private readonly ushort FCommand;
		private string FCaption = "";
		private bool FEnabled = true;
		private bool FVisible = true;
		private ushort FShortCut;
		protected internal bool Disposed_;

		public TMenuItem(Component AOwner)
		{
			TComponentHelper.Create(this, AOwner);
			FCommand = ++FLastCommand;
		}

		public string Caption { get { return FCaption; } set { SetField(ref FCaption, value); } }

		public bool Enabled { get { return FEnabled; } set { SetField(ref FEnabled, value); } }

		public bool Visible { get { return FVisible; } set { SetField(ref FVisible, value); } }

		/// <summary>The key, plus 0x2000 for Shift, 0x4000 for Ctrl and 0x8000 for Alt.</summary>
		public ushort ShortCut { get { return FShortCut; } set { SetField(ref FShortCut, value); } }

		public THelpContext HelpContext { get { return FHelpContext; } set { FHelpContext = value; } }

		public TNotifyEvent OnClick;

		public TBasicAction Action;

		public ushort Command { get { return FCommand; } }

		public nint Handle { get { return GetHandle(); } }

		public TMenuItem Parent { get { return FParent; } }

		public int Count { get { return FItems.Count; } }

		public TMenuItem this[int Index] { get { return FItems[Index]; } }

		public void Add(TMenuItem Item)
		{
			Item.FParent = this;
			FItems.Add(Item);
			ChildrenChanged();
		}

		private void SetField<T>(ref T Field, T Value)
		{
			if (!EqualityComparer<T>.Default.Equals(Field, Value))
			{
				Field = Value;
				MenuChanged(true);
			}
		}

		private void ChildrenChanged()
		{
			if (FHandle != 0)
				RebuildHandle();
			MenuChanged(true);
		}

		/// <summary>
		/// Rebuilds the parent's native menu when asked and it has one, and tells the root's
		/// FOnChange. Nothing is told while the item is being destroyed.
		/// </summary>
		internal void MenuChanged(bool Rebuild)
		{
			if ((TComponentHelper.get_ComponentState(this) & TComponentState.csDestroying) != 0)
				return;
			if (Rebuild && (FParent != null) && (FParent.FHandle != 0))
				FParent.RebuildHandle();
			TMenuItem Root = GetRoot();
			if (Root.FOnChange != null)
				Root.FOnChange(this, this, Rebuild);
		}

		private TMenuItem GetRoot()
		{
			TMenuItem Result = this;
			while (Result.FParent != null)
				Result = Result.FParent;
			return Result;
		}

		protected internal nint GetHandle()
		{
			if (FHandle == 0)
			{
				FHandle = Windows.CreatePopupMenu();
				AppendChildren();
			}
			return FHandle;
		}

		internal void RebuildHandle()
		{
			while (Windows.GetMenuItemCount(FHandle) > 0)
				Windows.RemoveMenu(FHandle, 0, (uint) MenuFlag.MF_BYPOSITION);
			AppendChildren();
		}

		private void AppendChildren()
		{
			TMenu Menu = GetRoot().FMenu;
			bool OwnerDraw = (Menu != null) && Menu.IsOwnerDraw();
			foreach (TMenuItem Item in FItems)
				if (Item.FVisible)
				{
					uint Flags = (Item.FEnabled ? 0 : (uint) (MenuFlag.MF_GRAYED | MenuFlag.MF_DISABLED)) |
						(OwnerDraw ? (uint) MenuFlag.MF_OWNERDRAW : 0);
					string Text = OwnerDraw ? null : Item.FCaption;
					if (Item.FCaption == cLineCaption)
						Windows.AppendMenu(FHandle, (uint) MenuFlag.MF_SEPARATOR, 0, null);
					else if (Item.Count > 0)
						Windows.AppendMenu(FHandle, Flags | (uint) MenuFlag.MF_POPUP, Item.GetHandle(), Text);
					else Windows.AppendMenu(FHandle, Flags, Item.FCommand, Text);
				}
		}

		/// <summary>Runs OnClick, or the action when there is none; nothing when disabled.</summary>
		public virtual void Click()
		{
			if (FEnabled)
			{
				if (OnClick != null)
					OnClick(this);
				else if (Action != null)
					Action.Execute();
			}
		}

		public void InitiateActions()
		{
			for (int I = 0; I < FItems.Count; I++)
				if (FItems[I].Action != null)
					FItems[I].Action.Update();
		}

		/// <summary>The item's own flag, or with maParent its parent's; true for maAutomatic.</summary>
		private bool IsAutomatic(bool Lines)
		{
			if ((TComponentHelper.get_ComponentState(this) & TComponentState.csDesigning) != 0)
				return false;
			TMenuItem Item = this;
			while (((Lines ? Item.FAutoLineReduction : Item.FAutoHotkeys) == TMenuItemAutoFlag.maParent) &&
				(Item.FParent != null))
				Item = Item.FParent;
			return (Lines ? Item.FAutoLineReduction : Item.FAutoHotkeys) == TMenuItemAutoFlag.maAutomatic;
		}

		/// <summary>
		/// Gives the visible children distinct hotkeys. A hotkey no earlier sibling has stays; a
		/// missing or clashing one moves to the first letter or digit that no sibling uses yet.
		/// </summary>
		internal bool InternalRethinkHotkeys(bool ForceRethink)
		{
			bool Result = false;
			if (!ForceRethink && !IsAutomatic(false))
				return Result;
			HashSet<string> Used = new HashSet<string>();
			List<TMenuItem> Rethink = new List<TMenuItem>();
			foreach (TMenuItem Item in FItems)
				if (Item.FVisible && (Item.FCaption != cLineCaption))
				{
					string Hotkey = GetHotkey(Item.FCaption).ToUpperInvariant();
					if ((Hotkey == "") || !Used.Add(Hotkey))
						Rethink.Add(Item);
				}
			foreach (TMenuItem Item in Rethink)
			{
				string Caption = StripHotkey(Item.FCaption);
				for (int I = 0; I < Caption.Length; I++)
					if (char.IsLetterOrDigit(Caption[I]) && Used.Add(Caption[I].ToString().ToUpperInvariant()))
					{
						Caption = Caption.Insert(I, "&");
						break;
					}
				if (Caption != Item.FCaption)
				{
					Item.FCaption = Caption;
					Result = true;
				}
			}
			return Result;
		}

		private static string StripHotkey(string Text)
		{
			for (int I = 0; I < Text.Length - 1; I++)
				if (Text[I] == '&')
				{
					if (Text[I + 1] != '&')
						return Text.Remove(I, 1);
					I++;
				}
			return Text;
		}

		/// <summary>
		/// Hides separators that lead, trail or follow another visible separator, and shows one
		/// that stands between visible items again.
		/// </summary>
		internal bool InternalRethinkLines(bool ForceRethink)
		{
			bool Result = false;
			if (!ForceRethink && !IsAutomatic(true))
				return Result;
			TMenuItem Pending = null;
			bool AfterItem = false;
			foreach (TMenuItem Item in FItems)
				if (Item.FCaption == cLineCaption)
				{
					if (AfterItem)
						Pending = Item;
					else Result |= SetLineVisible(Item, false);
					AfterItem = false;
				}
				else if (Item.FVisible)
				{
					if (Pending != null)
						Result |= SetLineVisible(Pending, true);
					Pending = null;
					AfterItem = true;
				}
			if (Pending != null)
				Result |= SetLineVisible(Pending, false);
			return Result;
		}

		private static bool SetLineVisible(TMenuItem Line, bool Value)
		{
			bool Result = Line.FVisible != Value;
			Line.FVisible = Value;
			return Result;
		}

		public void GetChildren(TGetChildProc Proc, Component Root)
		{
			foreach (TMenuItem Item in FItems.ToArray())
				if (TComponentHelper.GetOwner(Item) == Root)
					Proc(Item);
		}

		public void SetChildOrder(Component Child, int Order)
		{
			if (FItems.Remove((TMenuItem) Child))
			{
				FItems.Insert(Order, (TMenuItem) Child);
				ChildrenChanged();
			}
		}

		/// <summary>
		/// Leaves the parent, frees the children, clears the item from the shortcut dispatch under
		/// way and destroys the native menu. Safe to call more than once.
		/// </summary>
		public new void Dispose()
		{
			if (Disposed_)
				return;
			Disposed_ = true;
			TComponentHelper.Destroying(this);
			if (FParent != null)
			{
				FParent.FItems.Remove(this);
				FParent.ChildrenChanged();
				FParent = null;
			}
			while (FItems.Count > 0)
				FItems[FItems.Count - 1].Free();
			foreach (ci Entry in ShortCutItems)
				if (Entry.Value == this)
					Entry.Value = null;
			if (FHandle != 0)
				Windows.DestroyMenu(FHandle);
			FHandle = 0;
			base.Dispose();
		}
	}
}
