// Builds a menu, places it on a form's window and drives it as the window system would.
using System;
using System.Text;
using Borland.Vcl;

TForm Form = new TForm();
TMenu Menu = new TMenu(null);
TMenuItem File = Item("File", 0);
// Ctrl is 0x4000 in the shortcut encoding, so Open's shortcut is 0x4000 + 0x4F = 0x404F.
TMenuItem Open = Item("Open", 0x4000 | 'O');
TMenuItem Options = Item("Options", 0);
TMenuItem Print = Item("Print", 0);
// A "-" caption is appended as a separator, whose text reads back empty, so Native prints "----"
// for it.
TMenuItem Line = Item("-", 0);
// A disabled item is appended with MF_GRAYED and MF_DISABLED, so Native marks it, and its Click
// runs no OnClick.
Print.Enabled = false;
Menu.Items.Add(File);
File.Add(Open);
File.Add(Options);
File.Add(Print);
File.Add(Line);
Menu.WindowHandle = Form.Handle;

Console.WriteLine("menu bar: " + Native(Menu.Handle));
Console.WriteLine("File menu: " + Native(File.Handle));
Console.WriteLine("DispatchCommand(Options) = " + Menu.DispatchCommand(Options.Command));
Console.WriteLine("DispatchCommand(Print) = " + Menu.DispatchCommand(Print.Command));
Console.WriteLine("DispatchPopup(File) = " + Menu.DispatchPopup(File.Handle));
Console.WriteLine("File menu: " + Native(File.Handle));
byte[] Keys = new byte[256];
// Index 0x11 is the key that ShortCutFromMessage reads as Ctrl; with it down, the character code
// 'O' yields 0x404F, Open's shortcut.
Keys[0x11] = 0x80;
Windows.SetKeyboardState(Keys);
TWMKey Key = new TWMKey { CharCode = (ushort) 'O' };
Console.WriteLine("IsShortCut(Ctrl+O) = " + Menu.IsShortCut(ref Key));
TWMMenuChar Char = new TWMMenuChar { User = 'p', Menu = File.Handle };
Menu.ProcessMenuChar(Char);
Console.WriteLine("ProcessMenuChar('p') = 0x" + Char.Result.ToString("X") + " (0x2xxxx runs, 0x3xxxx selects, 0x10000 closes)");

TMenuItem Item(string Caption, int ShortCut)
{
	TMenuItem Result = Menu.CreateMenuItem();
	Result.Caption = Caption;
	Result.ShortCut = (ushort) ShortCut;
	Result.OnClick = Sender => Console.WriteLine("  OnClick ran: " + ((TMenuItem) Sender).Caption);
	return Result;
}

static string Native(nint Handle)
{
	StringBuilder Result = new StringBuilder();
	// An unknown handle gives a count of -1, and the unsigned index is compared with it as long,
	// so the loop then runs zero times.
	for (uint I = 0; I < Windows.GetMenuItemCount(Handle); I++)
	{
		StringBuilder Text = new StringBuilder(1024);
		Windows.GetMenuString(Handle, I, Text, Text.Capacity, 0x400);
		bool Disabled = (Windows.GetMenuState(Handle, I, 0x400) & (uint) MenuFlag.MF_DISABLED) != 0;
		Result.Append((Text.Length == 0 ? "----" : Text.ToString()) + (Disabled ? " (disabled)" : "") + " | ");
	}
	return Result.ToString();
}
