using System.ComponentModel;

namespace Borland.Vcl
{
	/// <summary>Represents a menu that pops up on its own</summary>
	public class TPopupMenu : TMenu
	{
		public TPopupMenu(Component AOwner)
			: base(AOwner)
		{
		}

		public THelpContext HelpContext { get { return Items.HelpContext; } set { Items.HelpContext = value; } }
	}
}
