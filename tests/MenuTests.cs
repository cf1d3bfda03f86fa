/*
 * Tests for the VCL menu classes (TMenu, TMenuItem, TPopupMenu) that build item trees and check
 * the native menu they produce, command and popup dispatch, shortcuts, menu-char handling, bidi
 * mode, owner-draw, change notification and component lifetime. Each test uses the fresh TMenu
 * from the constructor and builds items through Add, so every item is owned by that menu and
 * records its clicks. Keyboard state, the main form and the MiddleEast locale flag are
 * process-wide, so the constructor resets them and the assembly attribute turns off parallel test
 * runs.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Text;
using Borland.Delphi;
using Borland.Vcl;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class MenuTests
{
	/// <summary>
	/// Each test gets a new instance, so this menu and both logs start empty.
	/// </summary>
	private readonly TMenu Menu = new TMenu(null);
	/// <summary>
	/// Captions of clicked items, in click order; parents appear before the item when a shortcut
	/// walks down the tree.
	/// </summary>
	private readonly List<string> Clicks = new List<string>();
	/// <summary>
	/// One "caption:rebuild" entry per OnChange, with "none" when the source item is null.
	/// </summary>
	private readonly List<string> Changes = new List<string>();

	public MenuTests()
	{
		// An all-zero array means no key is down, so a previous test's modifiers cannot leak into
		// shortcut matching.
		Windows.SetKeyboardState(new byte[256]);
		Forms.Application.MainForm = null;
		SysUtils.SysLocale.MiddleEast = false;
		Menu.OnChange += (Sender, Source, Rebuild) => Changes.Add((Source == null ? "none" : Source.Caption) + ":" + Rebuild);
	}

	/// <summary>
	/// Creating items through the menu makes the menu their owner, which GetChildren relies on; a
	/// null parent adds at top level.
	/// </summary>
	private TMenuItem Add(TMenuItem Parent, string Caption, int ShortCut = 0)
	{
		TMenuItem Item = Menu.CreateMenuItem();
		Item.Caption = Caption;
		Item.ShortCut = (ushort) ShortCut;
		Item.OnClick = Sender => Clicks.Add(((TMenuItem) Sender).Caption);
		(Parent ?? Menu.Items).Add(Item);
		return Item;
	}

	/// <summary>The native menu as text: '-' a separator, '#' disabled, '>' a submenu, '*' owner-drawn.</summary>
	private static string Native(nint Handle)
	{
		List<string> Result = new List<string>();
		// Walks items by position, so hidden items, which are not in the native menu, never appear
		// and positions shift when an item is hidden.
		for (uint I = 0; I < Windows.GetMenuItemCount(Handle); I++)
		{
			StringBuilder Text = new StringBuilder(1024);
			Windows.GetMenuString(Handle, I, Text, Text.Capacity, 0x400);
			uint State = Windows.GetMenuState(Handle, I, 0x400);
			Result.Add(((State & 0x800) != 0 ? "-" : Text.ToString()) + ((State & 3) == 3 ? "#" : "") +
				((State & 0x10) != 0 ? ">" : "") + ((State & 0x100) != 0 ? "*" : ""));
		}
		return string.Join("|", Result);
	}

	/// <summary>
	/// Wraps a key message for IsShortCut; KeyData carries message flags that the modifier check
	/// also reads.
	/// </summary>
	private bool ShortCut(char Key, int KeyData = 0)
	{
		TWMKey Message = new TWMKey { CharCode = Key, KeyData = KeyData };
		return Menu.IsShortCut(ref Message);
	}

	/// <summary>
	/// Marks each listed virtual key as down (high bit set) and every other key as up.
	/// </summary>
	private static void Keys(params int[] Down)
	{
		byte[] State = new byte[256];
		foreach (int Key in Down)
			State[Key] = 0x80;
		Windows.SetKeyboardState(State);
	}

	[Fact]
	public void HandleHoldsTheVisibleItems()
	{
		TMenuItem File = Add(null, "File");
		Add(File, "Open");
		Add(File, "-");
		Add(File, "Print").Enabled = false;
		Add(null, "Hidden").Visible = false;
		Add(null, "Help");
		// Hidden is left out of the native bar, and File shows '>' because it has children.
		Assert.Equal("File>|Help", Native(Menu.Handle));
		Assert.Equal(File.Handle, Windows.GetSubMenu(Menu.Handle, 0));
		Assert.Equal("Open|-|Print#", Native(File.Handle));
		Assert.Equal(File[0].Command, (ushort) Windows.GetMenuItemID(File.Handle, 0));
		Add(File, "Close");
		Assert.Equal("Open|-|Print#|Close", Native(File.Handle));
	}

	[Fact]
	public void DispatchCommandClicksTheEnabledItemWithThatId()
	{
		TMenuItem Open = Add(Add(null, "File"), "Open");
		TMenuItem Print = Add(null, "Print");
		Print.Enabled = false;
		Assert.True(Menu.DispatchCommand(Open.Command));
		Assert.True(Menu.DispatchCommand(Print.Command));
		// An unknown id returns false; the disabled Print still counts as handled but is not
		// clicked.
		Assert.False(Menu.DispatchCommand(0xFFFF));
		Assert.Equal(new[] { "Open" }, Clicks);
	}

	[Fact]
	public void DispatchPopupUpdatesActionsAndRethinksHotkeysAndLines()
	{
		TMenuItem File = Add(null, "File");
		TMenuItem Open = Add(File, "&Open");
		Add(File, "-");
		Add(File, "-");
		Add(File, "Other");
		Add(File, "&open again");
		Add(File, "-");
		int Updates = 0;
		Open.Action = new TBasicAction { OnUpdate = Sender => Updates++ };
		nint Handle = File.Handle;
		// The popup click reaches File itself, runs the action update, then re-assigns hotkeys and
		// reduces lines: the repeated separator and the trailing one are dropped, "Other" takes T
		// because O is used, and "&open again" moves to p.
		Assert.True(Menu.DispatchPopup(Handle));
		Assert.Equal(1, Updates);
		Assert.Equal(new[] { "File" }, Clicks);
		Assert.Equal("&Open|-|O&ther|o&pen again", Native(Handle));
		// The rethink edits the existing native menu rather than replacing its handle.
		Assert.Equal(Handle, File.Handle);

		Assert.True(Menu.DispatchPopup(Handle));
		Assert.Equal("&Open|-|O&ther|o&pen again", Native(Handle));
		// A handle that belongs to no item is not handled.
		Assert.False(Menu.DispatchPopup(12345));
	}

	[Fact]
	public void DispatchPopupRedrawsTheMdiWindowMenuBar()
	{
		TMenuItem Window = Add(null, "Window");
		Add(Window, "Cascade");
		TForm Form = new TForm { FormStyle = TFormStyle.fsMDIForm, WindowMenu = Window };
		Forms.Application.MainForm = Form;
		int Redraws = Windows.MenuBarRedraws(Form.Handle);
		Assert.True(Menu.DispatchPopup(Window.Handle));
		Assert.Equal(Redraws + 1, Windows.MenuBarRedraws(Form.Handle));
		// With the form no longer MDI, the popup no longer redraws its menu bar, so the count
		// stays at one redraw.
		Form.FormStyle = TFormStyle.fsNormal;
		Assert.True(Menu.DispatchPopup(Window.Handle));
		Assert.Equal(Redraws + 1, Windows.MenuBarRedraws(Form.Handle));
	}

	[Fact]
	public void PopupMenuOwnHandleUpdatesRootActionsAndGivesItsHelpContext()
	{
		TPopupMenu Popup = new TPopupMenu(null) { HelpContext = 7 };
		TMenuItem Cut = Popup.CreateMenuItem();
		Popup.Items.Add(Cut);
		int Updates = 0;
		Cut.Action = new TBasicAction { OnUpdate = Sender => Updates++ };
		// The popup's own handle returns false, yet its root item actions are still updated.
		Assert.False(Popup.DispatchPopup(Popup.Handle));
		Assert.Equal(1, Updates);
		Assert.Equal(7, Popup.GetHelpContext((int) Popup.Handle, false));
		Assert.Equal(7, Popup.GetHelpContext(Cut.Command, true));
	}

	[Fact]
	public void FindItemByCommandHandleAndShortCut()
	{
		TMenuItem Edit = Add(null, "Edit");
		TMenuItem Find = Add(Edit, "Find");
		// 0x2072 is a full shortcut value; lookup by fkShortCut must match it exactly, so 0x2073
		// finds nothing.
		TMenuItem Next = Add(Find, "Next", 0x2072);
		Assert.Same(Next, Menu.FindItem(Next.Command, TFindItemKind.fkCommand));
		Assert.Same(Find, Menu.FindItem((int) Find.Handle, TFindItemKind.fkHandle));
		Assert.Same(Next, Menu.FindItem(0x2072, TFindItemKind.fkShortCut));
		Assert.Null(Menu.FindItem(0x2073, TFindItemKind.fkShortCut));
	}

	[Fact]
	public void GetHelpContextTakesTheNearestParentContext()
	{
		TMenuItem Edit = Add(null, "Edit");
		Edit.HelpContext = 5;
		TMenuItem Find = Add(Edit, "Find");
		TMenuItem Next = Add(Find, "Next");
		Next.HelpContext = 9;
		// Find has no context of its own, so the walk goes up to Edit's 5; Next's own 9 wins over
		// its parent's.
		Assert.Equal(5, Menu.GetHelpContext(Find.Command, true));
		Assert.Equal(9, Menu.GetHelpContext(Next.Command, true));
		Assert.Equal(5, Menu.GetHelpContext((int) Find.Handle, false));
		Assert.Equal(0, Menu.GetHelpContext(0xFFFF, true));
	}

	[Fact]
	public void IsShortCutClicksParentsThenTheItem()
	{
		TMenuItem File = Add(null, "File");
		// 0x404F is 'O' (0x4F) plus modifier bits that must match the state set by Keys(0x11).
		Add(File, "Open", 0x404F);
		Add(File, "Save", 0xA053);
		Keys(0x11);
		Assert.True(ShortCut('O'));
		Assert.Equal(new[] { "File", "Open" }, Clicks);
		Keys(0x10);
		// The Save shortcut's modifiers come partly from the Shift key state and partly from this
		// KeyData bit; Clicks then holds File, Open, File, Save, so Save is at index 3.
		Assert.True(ShortCut('S', 0x20000000));
		Assert.Equal("Save", Clicks[3]);
		Assert.False(ShortCut('X'));
	}

	[Fact]
	public void IsShortCutStopsAtDisabledAndSurvivesHandlers()
	{
		TMenuItem File = Add(null, "File");
		TMenuItem Open = Add(File, "Open", 'O');
		File.Enabled = false;
		// A disabled parent still consumes the key but stops the walk, so nothing is clicked.
		Assert.True(ShortCut('O'));
		Assert.Empty(Clicks);

		File.Enabled = true;
		Open.OnClick = Sender => throw new InvalidOperationException("open failed");
		TextWriter Saved = Console.Error;
		StringWriter Error = new StringWriter();
		Console.SetError(Error);
		try
		{
			// The handler's exception is written to Console.Error instead of escaping, and the key
			// still counts as handled.
			Assert.True(ShortCut('O'));
		}
		finally
		{
			Console.SetError(Saved);
		}
		Assert.Contains("open failed", Error.ToString());
		Assert.Null(Borland.Delphi.Units.System.atj);

		Open.OnClick = Sender => ((TMenuItem) Sender).Free();
		// Freeing the item inside its own click makes the call report false and leaves no stale
		// item in ShortCutItems.
		Assert.False(ShortCut('O'));
		Assert.Equal(0, File.Count);
		Assert.Empty(Borland.Vcl.Units.Menus.ShortCutItems);
	}

	[Fact]
	public void IsShortCutFollowsAShortCutMovedByAParentHandler()
	{
		TMenuItem File = Add(null, "File");
		TMenuItem Old = Add(File, "Old", 'N');
		TMenuItem New = Add(File, "New");
		// The parent's click moves the shortcut, and the match is found again afterwards, so New
		// is clicked instead of Old.
		File.OnClick = Sender => { Old.ShortCut = 0; New.ShortCut = 'N'; };
		Assert.True(ShortCut('N'));
		Assert.Equal(new[] { "New" }, Clicks);
	}

	[Fact]
	public void ProcessMenuCharExecutesSelectsOrCloses()
	{
		TMenuItem Edit = Add(null, "Edit");
		foreach (string Caption in new[] { "&Copy", "C&ut", "&Cancel", "&Disabled", "Paste", "Tom && &Jerry", "&Close", "&&Bold" })
			Add(Edit, Caption);
		Edit[3].Enabled = false;
		nint Handle = Edit.Handle;
		nint Char(char C)
		{
			TWMMenuChar Message = new TWMMenuChar { User = C, Menu = Handle };
			Menu.ProcessMenuChar(Message);
			return Message.Result;
		}
		// The high word is the menu-char action (2 execute, 3 select, 1 close) and the low word
		// the item position; 'U' matches only C&ut at position 1.
		Assert.Equal(2 << 16 | 1, Char('U'));
		// "&&" is a literal ampersand, so J is the accelerator of position 5, and matching ignores
		// case.
		Assert.Equal(2 << 16 | 5, Char('j'));
		// Three items use C, so the result selects instead of executing, starting at the first
		// match when nothing is highlighted.
		Assert.Equal(3 << 16 | 0, Char('c'));
		Windows.HiliteMenuItem(0, Handle, 0, 0x480);
		// With position 0 highlighted, selection moves to the next match, &Cancel at 2; with
		// &Close at 6 highlighted it wraps back to 0.
		Assert.Equal(3 << 16 | 2, Char('c'));
		Windows.HiliteMenuItem(0, Handle, 0, 0x400);
		Windows.HiliteMenuItem(0, Handle, 6, 0x480);
		Assert.Equal(3 << 16 | 0, Char('c'));
		// The only D item is disabled, so the menu is closed.
		Assert.Equal(1 << 16, Char('d'));
		// Paste has no accelerator, so it is matched by its first letter; "&&Bold" has none
		// either, giving 0.
		Assert.Equal(2 << 16 | 4, Char('p'));
		Assert.Equal(0, Char('b'));
		Edit[0].Visible = false;
		// Hiding &Copy removes it from the native menu, so Paste moves to position 3.
		Assert.Equal(2 << 16 | 3, Char('p'));
	}

	[Fact]
	public void RightToLeftFollowsTheParentControl()
	{
		Add(null, "File");
		TForm Form = new TForm { BiDiMode = TBiDiMode.bdRightToLeft };
		Menu.WindowHandle = Form.Handle;
		// Without the MiddleEast locale flag the form's right-to-left mode is not taken over.
		Assert.Equal(TBiDiMode.bdLeftToRight, Menu.BiDiMode);

		SysUtils.SysLocale.MiddleEast = true;
		Menu.WindowHandle = Form.Handle;
		Assert.Equal(TBiDiMode.bdRightToLeft, Menu.BiDiMode);
		Assert.True(Menu.ParentBiDiMode);
		Assert.True(Menu.IsRightToLeft());
		tagMENUITEMINFO Info = new tagMENUITEMINFO { fMask = 0x10 };
		Assert.True(Windows.GetMenuItemInfo(Menu.Handle, 0, true, ref Info));
		// Item 0 must have both right-to-left type bits set.
		Assert.Equal(0x6000u, Info.fType & 0x6000);

		Menu.BiDiMode = TBiDiMode.bdLeftToRight;
		// Setting BiDiMode directly clears ParentBiDiMode and removes the bits from the items.
		Assert.False(Menu.ParentBiDiMode);
		Windows.GetMenuItemInfo(Menu.Handle, 0, true, ref Info);
		Assert.Equal(0u, Info.fType & 0x6000);
		Menu.ParentBiDiMode = true;
		Menu.ParentBiDiModeChanged(new TControl { BiDiMode = TBiDiMode.bdRightToLeftNoAlign });
		Assert.Equal(TBiDiMode.bdRightToLeftNoAlign, Menu.BiDiMode);
	}

	[Fact]
	public void WindowHandleTakesTheSnapshotOfTheTopLevelItems()
	{
		TMenuItem File = Add(null, "File");
		Add(null, "Edit").Enabled = false;
		Menu.WindowHandle = new TForm().Handle;
		// The image is each top-level caption followed by ';', with "$#" added for a disabled
		// item; UpdateImage returns true only when the captions or states differ from it.
		Assert.Equal("File;Edit$#;", Encoding.UTF8.GetString(Menu.FMenuImage));
		Assert.False(Menu.UpdateImage());
		File.Caption = "Files";
		Assert.True(Menu.UpdateImage());

		string Long1 = new string('a', 500), Long2 = new string('b', 600);
		File.Caption = Long1;
		Menu.Items[1].Caption = Long2;
		Menu.WindowHandle = new TForm().Handle;
		// Captions of 500 and 600 characters are kept whole in the image.
		Assert.Equal(Long1 + ";" + Long2 + "$#;", Encoding.UTF8.GetString(Menu.FMenuImage));
	}

	[Fact]
	public void OwnerDrawAndImagesUpdateEveryItem()
	{
		TMenuItem File = Add(null, "File");
		Add(File, "Open");
		Menu.WindowHandle = new TForm().Handle;
		Changes.Clear();
		Menu.OwnerDraw = true;
		// Owner-drawn items report no text; File keeps '>' for its submenu.
		Assert.Equal(">*", Native(Menu.Handle));
		Assert.Equal("*", Native(File.Handle));
		// Each item raises a rebuild change, child before parent.
		Assert.Equal(new[] { "Open:True", "File:True" }, Changes);
		Assert.False(Menu.UpdateImage());
		Assert.Equal("File;", Encoding.UTF8.GetString(Menu.FMenuImage));

		Menu.OwnerDraw = false;
		TCustomImageList Images = new TCustomImageList(null);
		Menu.Images = Images;
		// Assigning an image list makes items owner-drawn again; each Images.Change raises one
		// change per item, and freeing the list clears Menu.Images and returns text.
		Assert.Equal("*", Native(File.Handle));
		Changes.Clear();
		Images.Change();
		Assert.Equal(2, Changes.Count);
		Images.Free();
		Assert.Null(Menu.Images);
		Assert.Equal("Open", Native(File.Handle));
	}

	[Fact]
	public void AutoSwitchesAreStoredOnItems()
	{
		TMenuItem File = Add(null, "File");
		Add(File, "Open");
		Add(File, "-");
		Menu.AutoHotkeys = TMenuAutoFlag.maManual;
		Menu.AutoLineReduction = TMenuAutoFlag.maManual;
		// The menu-level switch is stored on the root item, which the items then consult.
		Assert.Equal(TMenuItemAutoFlag.maManual, Menu.Items.FAutoHotkeys);
		Assert.Equal(TMenuAutoFlag.maManual, Menu.AutoLineReduction);
		Menu.DispatchPopup(File.Handle);
		// Manual hotkeys leave "Open" without an ampersand, and manual line reduction keeps the
		// trailing separator.
		Assert.Equal("Open|-", Native(File.Handle));
		File.FAutoHotkeys = TMenuItemAutoFlag.maAutomatic;
		Menu.DispatchPopup(File.Handle);
		// A submenu's own automatic setting overrides the manual root.
		Assert.Equal("&Open|-", Native(File.Handle));
	}

	[Fact]
	public void OnChangeIsHeldBackWhileLoadingAndDestroying()
	{
		TMenuItem File = Add(null, "File");
		Changes.Clear();
		File.Caption = "Files";
		// ReadState starts loading and suppresses changes; Loaded then sends one "none:False"
		// change.
		Assert.Equal(new[] { "Files:True" }, Changes);
		((n) Menu).ReadState(null);
		File.Caption = "File";
		Assert.Single(Changes);
		((n) Menu).Loaded();
		Assert.Equal("none:False", Changes[1]);
		// After Destroying, neither the caption change nor Dispose adds an entry.
		Menu.Destroying();
		File.Caption = "Files";
		Menu.Dispose();
		Assert.Equal(2, Changes.Count);
	}

	[Fact]
	public void ComponentLifeNamesOwnersAndClasses()
	{
		TMenu Owner = new TMenu(null);
		TMenu Main = new TMenu(Owner) { Name = "Main", Tag = 3 };
		TMenu Other = (TMenu) TMenu.ml.aol.ahh(Owner);
		// FindComponent ignores case, and a second owned component may not take the same name in
		// another case.
		Assert.Same(Main, Owner.FindComponent("MAIN"));
		Assert.Throws<InvalidOperationException>(() => Other.Name = "main");
		Other.Name = "Other";
		List<Component> Owned = new List<Component>();
		foreach (Component Component in Owner)
			Owned.Add(Component);
		// The owner enumerates its own Items before the menus it owns, and Other is among them.
		Assert.Equal(new Component[] { Owner.Items, Main, Other }, Owned);
		Assert.Equal("TMenu", TMenu.ClassName(TMenu.ml.aol));
		Assert.True(TMenu.InheritsFrom(TMenu.ml.aol, Main.ClassType()));
		Assert.Throws<InvalidCastException>(() => Main.Assign(Other));

		TMenuItem File = Main.CreateMenuItem();
		Main.Items.Add(File);
		Main.Dispose();
		// A second Dispose is tolerated; disposing the menu disposes its items and removes its
		// name from the owner.
		Main.Dispose();
		Assert.True(File.Disposed_);
		Assert.Null(Owner.FindComponent("Main"));
	}

	[Fact]
	public void StreamingListsOwnedChildrenAndReordersThem()
	{
		TMenuItem File = Add(null, "File");
		TMenuItem Edit = Add(null, "Edit");
		Menu.Items.Add(new TMenuItem(null) { Caption = "Foreign" });
		List<Component> Children = new List<Component>();
		Menu.GetChildren(Child => Children.Add(Child), Menu);
		// Foreign was created with no owner, so it is not listed as a streamed child though it is
		// in the menu.
		Assert.Equal(new Component[] { File, Edit }, Children);
		Menu.SetChildOrder(Edit, 0);
		Assert.Same(Edit, Menu.Items[0]);
		// SetChildOrder moves Edit to the front in both the item list and the native menu, and
		// Foreign follows.
		Assert.Equal("Edit|File|Foreign", Native(Menu.Handle));
	}
}
