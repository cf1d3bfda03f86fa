using System.Collections.Generic;
using Borland.Vcl.Units;

namespace Borland.Vcl
{
	public delegate void TMenuChangeEvent(object Sender, TMenuItem Source, bool Rebuild);

	public delegate bool TIterator(TMenuItem MenuItem);

	public enum TFindItemKind { fkCommand, fkHandle, fkShortCut }

	public enum TMenuItemAutoFlag { maAutomatic, maManual, maParent }

	public enum TMenuAutoFlag { maAutomatic, maManual }

	/// <summary>FindItem's frame: what is looked for, and what was found.</summary>
	public class ca
	{
		public int Value;
		public TFindItemKind Kind;
		public TMenuItem FoundItem;

		public bool Find(TMenuItem Item)
		{
			bool Result = false;
			switch (Kind)
			{
				case TFindItemKind.fkCommand: Result = Item.Command == Value; break;
				case TFindItemKind.fkHandle: Result = Item.FHandle == Value; break;
				case TFindItemKind.fkShortCut: Result = Item.ShortCut == Value; break;
			}
			if (Result)
				FoundItem = Item;
			else Result = Menus.IterateMenus(new TIterator(Find), Item.FMerged, Item);
			return Result;
		}
	}

	/// <summary>A box for one item, cleared when the item is freed.</summary>
	public class ci
	{
		public TMenuItem Value;

		public ci(TMenuItem Value)
		{
			this.Value = Value;
		}
	}

	/// <summary>IsShortCut's frame: the shortcut and the item that has it.</summary>
	public class cj
	{
		public ushort ShortCut;
		public ci ShortCutItem;
	}
}

namespace Borland.Vcl.Units
{
	public static class Menus
	{
		/// <summary>The boxes of the shortcut dispatch under way.</summary>
		public static readonly Stack<ci> ShortCutItems = new Stack<ci>();

		public static readonly TMenuAutoFlag[] cItemAutoFlagToMenu =
			{ TMenuAutoFlag.maAutomatic, TMenuAutoFlag.maManual, TMenuAutoFlag.maAutomatic };

		public static readonly TMenuItemAutoFlag[] cMenuAutoFlagToItem =
			{ TMenuItemAutoFlag.maAutomatic, TMenuItemAutoFlag.maManual };

		/// <summary>Calls Func on each child of Menu1, then of Menu2, until one returns true.</summary>
		public static bool IterateMenus(TIterator Func, TMenuItem Menu1, TMenuItem Menu2)
		{
			foreach (TMenuItem Menu in new[] { Menu1, Menu2 })
				if (Menu != null)
					for (int I = 0; I < Menu.Count; I++)
						if (Func(Menu[I]))
							return true;
			return false;
		}

		public static bool UpdateItem(TMenuItem MenuItem)
		{
			IterateMenus(new TIterator(UpdateItem), MenuItem.FMerged, MenuItem);
			MenuItem.MenuChanged(true);
			return false;
		}

		/// <summary>A snapshot that was never built equals nothing.</summary>
		public static bool ImageEqual(byte[] Image1, byte[] Image2)
		{
			if ((Image1 == null) || (Image2 == null) || (Image1.Length != Image2.Length))
				return false;
			for (int I = 0; I < Image1.Length; I++)
				if (Image1[I] != Image2[I])
					return false;
			return true;
		}

		/// <summary>The key plus 0x2000 for Shift, 0x4000 for Ctrl and 0x8000 for Alt.</summary>
		public static ushort ShortCutFromMessage(TWMKey Message)
		{
			int Result = Message.CharCode;
			if (Windows.GetKeyState(0x10) < 0)
				Result += 0x2000;
			if (Windows.GetKeyState(0x11) < 0)
				Result += 0x4000;
			if ((Message.KeyData & 0x20000000) != 0)
				Result += 0x8000;
			return (ushort) Result;
		}

		/// <summary>The character after a single '&amp;'; "&amp;&amp;" stands for a plain ampersand.</summary>
		public static string GetHotkey(string Text)
		{
			for (int I = 0; I < Text.Length - 1; I++)
				if (Text[I] == '&')
				{
					if (Text[I + 1] != '&')
						return Text[I + 1].ToString();
					I++;
				}
			return "";
		}
	}
}
