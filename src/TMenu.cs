/*
 * Wraps a native Win32 menu as a VCL component whose item tree is rooted at Items, and keeps the
 * native handle, images, owner-draw flag and right-to-left layout in step with that tree. Changes
 * raised by items arrive through MenuChanged and are passed to the single OnChange handler unless
 * the component is loading or being destroyed. Command ids, popup handles, shortcuts and menu
 * characters from window messages are resolved by FindItem, which walks Items and any merged menu.
 * The matching item is then clicked, or its position is reported back to Windows. The remaining
 * members forward component, persistence and class-reference services to shared helper classes.
 */
using System;
using System.Text;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Permissions;
using System.ComponentModel;
using System.ComponentModel.Design.Serialization;
using Borland.Delphi;
using Borland.Vcl.Units;
using static Borland.Vcl.Units.Menus;

namespace Borland.Vcl
{
	/// <summary>Represents a menu</summary>
	[System.ComponentModel.Design.Serialization.RootDesignerSerializer("", "", false)]
	[Borland.Delphi.TUnitName("Borland.Vcl.Menus")]
	public class TMenu
		: Component, IDisposable, n, z
	{
		internal TBiDiMode FBiDiMode;
		internal TMenuItem FItems;
		internal nint FWindowHandle;
		internal bool FOwnerDraw;
		internal bool FParentBiDiMode;
		internal TChangeLink FImageChangeLink;
		internal TCustomImageList FImages;
		internal TMenuChangeEvent FOnChange;
		/// <summary>
		/// Snapshot of the native menu's item texts and state markers, built by BuildMenuImage and
		/// compared in UpdateImage to detect a visible change.
		/// </summary>
		internal byte[] FMenuImage;
		protected internal bool Disposed_;

		internal void SetBiDiMode(TBiDiMode Value)
		{
			if (FBiDiMode != Value)
			{
				FBiDiMode = Value;
				// An explicit mode stops inheriting from the parent, so stored_BiDiMode reports it
				// as a value to save.
				FParentBiDiMode = false;
				DoBiDiModeChanged();
			}
		}

		internal void SetOwnerDraw(bool Value)
		{
			if (Value != FOwnerDraw)
			{
				FOwnerDraw = Value;
				// Every item is revisited because owner-draw changes how each one is drawn and how
				// its caption is read back in DoGetMenuString.
				UpdateItems();
			}
		}

		internal void SetImages(TCustomImageList Value)
		{
			// The change link is removed from the old list before the swap, so that list stops
			// calling ImageListChange for this menu.
			if (FImages != null)
				FImages.UnRegisterChanges(FImageChangeLink);
			FImages = Value;
			if (FImages != null)
			{
				FImages.RegisterChanges(FImageChangeLink);
				// With free notification, Notification clears Images when the list is destroyed
				// and no stale reference is left behind.
				FImages.FreeNotification(this);
			}
			// This runs even when the same list is assigned again, so it also serves as a forced
			// refresh of all items.
			UpdateItems();
		}

		internal void SetParentBiDiMode(bool Value)
		{
			if (Value != FParentBiDiMode)
			{
				FParentBiDiMode = Value;
				ParentBiDiModeChanged();
			}
		}

		internal void SetWindowHandle([THandle] nint Value)
		{
			FWindowHandle = Value;
			// The snapshot is rebuilt first; with a zero handle it becomes an empty image.
			UpdateImage();
			if ((SysUtils.SysLocale.MiddleEast) && (Value != 0))
			{
				// Only with a real handle in a Middle East locale: an inherited mode is fetched
				// again from the owning control, while an explicit mode is pushed again to the
				// native menu.
				if (FParentBiDiMode)
					ParentBiDiModeChanged();
				else
					AdjustBiDiBehavior();
			}
		}

		internal void ImageListChange(object Sender)
		{
			// The link can fire for any registered list, so only changes from the current list
			// refresh the items.
			if (Sender == Images)
				UpdateItems();
		}

		internal bool IsBiDiModeStored()
		{
			bool Result = !FParentBiDiMode;
			return Result;
		}

		internal bool UpdateImage()
		{
			bool Result = false;
			byte[] NewImage = new byte[0];
			if (FWindowHandle != 0)
				NewImage = BuildMenuImage(Handle);
			// Returns true only when the text or state of some item differs from the last
			// snapshot.
			if (!ImageEqual(FMenuImage, NewImage))
			{
				Result = true;
				FMenuImage = NewImage;
			}
			return Result;
		}

		internal TMenuAutoFlag GetAutoHotkeys()
		{
			TMenuAutoFlag Result =
				cItemAutoFlagToMenu[(int) Items.FAutoHotkeys];
			return Result;
		}

		internal void SetAutoHotkeys([In] TMenuAutoFlag Value)
		{
			Items.FAutoHotkeys = cMenuAutoFlagToItem[(int) Value];
		}

		internal TMenuAutoFlag GetAutoLineReduction()
		{
			TMenuAutoFlag Result =
				cItemAutoFlagToMenu[(int) Items.FAutoLineReduction];
			return Result;
		}

		internal void SetAutoLineReduction([In] TMenuAutoFlag Value)
		{
			Items.FAutoLineReduction = cMenuAutoFlagToItem[(int) Value];
		}

		internal byte[] BuildMenuImage([THandle] nint Menu)
		{
			int ImageLen;
			int Count;
			int I;
			ushort State;
			int ImageSize = 512;
			// Starts at 512 bytes and grows by doubling; the result is trimmed to the bytes
			// actually used.
			byte[] Result = new byte[ImageSize];
			string MenuItemText; 
			byte[] MenuItem; int MenuItemLen;

			ImageLen = 0;
			Count = Windows.GetMenuItemCount(Menu);
			if (Count > 0)
				for (I = 0; I <= Count-1; I++)
				{
					MenuItemText = DoGetMenuString(Menu, (uint) I, (uint) MenuFlag.MF_BYPOSITION);
					MenuItem = Borland.Delphi.Units.System.BytesOf(MenuItemText);
					MenuItemLen = MenuItem.Length;
					// The buffer doubles until the item and its markers fit.
					while ((ImageLen + MenuItemLen + 4) > ImageSize)
					{
						// For example, with 500 bytes used and a 20-byte caption, 524 exceeds 512,
						// so the buffer grows to 1024. The extra 4 covers up to three markers plus
						// the terminator.
						ImageSize += ImageSize;
						Array.Resize(ref Result, ImageSize);
					}
					Array.Copy(MenuItem, 0, Result, ImageLen, MenuItemLen);
					ImageLen += MenuItemLen;
					State = (ushort) Windows.GetMenuState(Menu, (uint) I, (uint) MenuFlag.MF_BYPOSITION);
					if ((State & ((ushort) (MenuFlag.MF_DISABLED))) != 0) 
						Result[ImageLen++] = (byte) '$';
					if ((State & ((ushort) (MenuFlag.MF_MENUBREAK))) != 0)
						Result[ImageLen++] = (byte) '@';
					if ((State & ((ushort) (MenuFlag.MF_GRAYED))) != 0)
						Result[ImageLen++] = (byte) '#';
					Result[ImageLen++] = (byte) ';';
				}

			Array.Resize(ref Result, ImageLen);
			return Result;
		}

		protected internal void AdjustBiDiBehavior()
		{
			if (SysUtils.SysLocale.MiddleEast)
			{
				// Both values are saved because SetBiDiMode clears FParentBiDiMode as a side
				// effect.
				TBiDiMode SaveBiDiMode = FBiDiMode;
				bool SaveParentBiDiMode = FParentBiDiMode;
				try
				{
					// Setting the opposite mode and then the saved one makes SetBiDiMode see a
					// real change twice, so DoBiDiModeChanged runs and pushes the current layout
					// to the native menu again.
					if (BiDiMode == TBiDiMode.bdLeftToRight)
						BiDiMode = TBiDiMode.bdRightToLeft;
					else BiDiMode = TBiDiMode.bdLeftToRight;
				}
				finally
				{
					BiDiMode = SaveBiDiMode;
					// Restoring the flag afterwards keeps an inherited mode inherited, even though
					// the temporary sets marked it explicit.
					FParentBiDiMode = SaveParentBiDiMode;
				}
			}
		}

		protected internal virtual void DoChange(TMenuItem Source, bool Rebuild)
		{
			if (FOnChange != null)
				FOnChange(this, Source, Rebuild);
		}

		protected internal void DoBiDiModeChanged()
		{
			// Only the first item, at position 0, is inspected and changed. Its right-order and
			// right-justify bits stand for the whole menu bar here.
			if ((SysUtils.SysLocale.MiddleEast) && (WindowHandle != 0))
			{
				nint Menu = GetHandle();
				tagMENUITEMINFO MenuInfo = default(tagMENUITEMINFO);
				MenuInfo.fMask = Windows.MIIM_TYPE; MenuInfo.cch = 80;
				MenuInfo.cbSize = (uint) Marshal.SizeOf (typeof(tagMENUITEMINFO));
				// The 80-byte text buffer matches cch and is always freed in the finally block,
				// whether or not the Win32 calls succeed.
				MenuInfo.dwTypeData = Marshal.AllocHGlobal(80);
				try
				{
					if (Windows.GetMenuItemInfo(Menu, 0, true, ref MenuInfo))
					{
						// Both sides are reduced to 0 or 1, so the item is rewritten only when the
						// native layout and IsRightToLeft disagree.
						if (((((MenuInfo.fType & ((uint) (MenuType.MFT_RIGHTORDER | MenuType.MFT_RIGHTJUSTIFY)))) != 0) ? 1 : 0) != ((IsRightToLeft()) ? 1 : 0))
						{
							// The mask clears the right-order and right-justify bits.
							// Multiplying by 0 or 1 then sets them only for right-to-left.
							MenuInfo.fType = (MenuInfo.fType & ~(uint) (MenuType.MFT_RIGHTORDER | MenuType.MFT_RIGHTJUSTIFY)) | ((uint) (MenuType.MFT_RIGHTORDER | MenuType.MFT_RIGHTJUSTIFY) * (uint) ((IsRightToLeft()) ? 1 : 0));
							MenuInfo.fMask = Windows.MIIM_TYPE;
							if (Windows.SetMenuItemInfo(Menu, 0, true, ref MenuInfo))
								Windows.DrawMenuBar(WindowHandle);
						}
					}
				}
				finally
				{
					Marshal.FreeHGlobal(MenuInfo.dwTypeData);
				}
			}
		}

		[return: THandle]
		protected internal virtual nint GetHandle()
		{
			nint Result;
			// With no root item there is no native menu, and 0 is returned.
			if (FItems == null)
				Result = default(nint);
			else Result = FItems.GetHandle();
			return Result;
		}

		protected internal bool IsOwnerDraw()
		{
			// Assigning an image list is enough to make the menu owner-drawn, even with OwnerDraw
			// false.
			bool Result = (OwnerDraw) || (Images != null);
			return Result;
		}

		protected internal virtual void Loaded()
		{
			TComponentHelper.Loaded(this);
			// MenuChanged drops changes while csLoading is set, so a single change with no source
			// item is raised once loading ends.
			DoChange(null, false);
		}

		void n.Loaded()
		{
			// The explicit interface member forwards to the virtual method, so subclass overrides
			// also run when called through the interface.
			this.Loaded();
		}

		protected internal virtual void MenuChanged(
			object Sender,
			TMenuItem Source,
			bool Rebuild)
		{
			// Change events are dropped while the component is loading or being destroyed; Loaded
			// makes up for the loading case.
			if ((TComponentHelper.get_ComponentState(this) & (TComponentState.csLoading |
				TComponentState.csDestroying)) == 0)
				DoChange(Source, Rebuild);
		}

		protected internal virtual void Notification(
			Component AComponent,
			TOperation Operation)
		{
			TComponentHelper.Notification(this, AComponent, Operation);
			// Clearing through the Images setter also unregisters the change link and refreshes
			// the items.
			if ((AComponent == Images) && (Operation == TOperation.opRemove))
				Images = null;
		}

		void n.Notification(Component AComponent, TOperation Operation)
		{
			this.Notification(AComponent, Operation);
		}

		protected internal virtual void SetChildOrder(Component Child, int Order)
		{
			// FItems is used without a null check, so this relies on the root item created in the
			// constructor.
			FItems.SetChildOrder(Child, Order);
		}

		void n.SetChildOrder(Component Child, int Order)
		{
			this.SetChildOrder(Child, Order);
		}

		protected internal void UpdateItems()
		{
			// UpdateItem is applied across the root item and any menu merged into it.
			IterateMenus(new TIterator(UpdateItem), Items.FMerged, Items);
		}

		protected internal string DoGetMenuString(
			[THandle] nint Menu,
			uint ItemID,
			uint Flag)
		{
			StringBuilder s; 
			TMenuItem MenuItem; ushort State;
			string Result;
			// In owner-draw mode the text comes from the matching TMenuItem's Caption, found by
			// submenu handle for popups or by command id otherwise. An empty string is returned
			// when no item matches.
			if (IsOwnerDraw())
			{
				MenuItem = null;
				State = (ushort) Windows.GetMenuState(Menu, ItemID, Flag);
				if ((State & ((ushort) (MenuFlag.MF_POPUP))) != 0)
				{
					// After this line Menu holds the submenu handle, which FindItem takes as the
					// lookup key.
					Menu = Windows.GetSubMenu(Menu, (int) ItemID);
					MenuItem = FindItem((int) Menu, TFindItemKind.fkHandle);
				}
				else
				{
					ItemID = Windows.GetMenuItemID(Menu, (int) ItemID);
					// GetMenuItemID returns 0xFFFFFFFF when the position has no command id, and
					// such entries are not looked up.
					if (ItemID != 0xFFFFFFFF)
						MenuItem = FindItem((int) ItemID, TFindItemKind.fkCommand);
				}
				if (MenuItem != null)
					Result = MenuItem.Caption;
				else Result = "";
			}
			else
			{
				// Native text longer than the 1024-character buffer comes back truncated.
				s = new StringBuilder(1024);
				Windows.GetMenuString(Menu, ItemID, s, s.Capacity, Flag);
				Result = s.ToString();
			}
			return Result;
		}

		[MethodImpl( MethodImplOptions.Synchronized)]
		protected internal TMenuChangeEvent get_OnChange()
		{
			TMenuChangeEvent Result = FOnChange;
			return Result;
		}

		[MethodImpl( MethodImplOptions.Synchronized)]
		protected internal void set_OnChange(TMenuChangeEvent Value)
		{
			FOnChange = Value;
		}

		[Browsable(false)]
		protected internal event TMenuChangeEvent OnChange {[MethodImpl( MethodImplOptions.Synchronized)] add { set_OnChange(value);} [MethodImpl( MethodImplOptions.Synchronized)] remove { if (FOnChange == value) set_OnChange(null);} }

		public TMenu(Component AOwner)
		{
			TComponentHelper.Create(this, AOwner);
			// The root item gets MenuChanged as its change handler, so changes in the tree reach
			// OnChange through MenuChanged's loading and destroying filter.
			FItems = new TMenuItem(this);
			FItems.FOnChange = new TMenuChangeEvent(MenuChanged);
			FItems.FMenu = this;
			FImageChangeLink = new TChangeLink();
			FImageChangeLink.set_OnChange(new TNotifyEvent(ImageListChange));
			// A new menu inherits its bidirectional mode, and both automatic flags start as
			// automatic on the root item.
			FParentBiDiMode = true;
			FItems.FAutoHotkeys = TMenuItemAutoFlag.maAutomatic;
			FItems.FAutoLineReduction = TMenuItemAutoFlag.maAutomatic;
			ParentBiDiModeChanged();
		}

		public virtual TMenuItem CreateMenuItem()
		{
			TMenuItem Result = new TMenuItem(this);
			return Result;
		}

		public virtual void Dispose()
		{
			// The Disposed_ flag makes repeated calls do nothing once the items and change link
			// are freed.
			if (!Disposed_)
			{
				FItems.Free();
				FImageChangeLink.Free();
				base.Dispose();
				Disposed_ = true;
			}
		}

		public bool DispatchCommand(ushort ACommand)
		{
			TMenuItem MenuItem;
			bool Result = false;
			// Returns true once an item with this command id is found and clicked, and false when
			// none matches.
			MenuItem = FindItem(ACommand, TFindItemKind.fkCommand);
			if (MenuItem != null)
			{
				MenuItem.Click();
				Result = true;
			}
			return Result;
		}

		public bool DispatchPopup([THandle] nint AHandle)
		{
			TMenuItem MenuItem; bool HotkeysChanged; bool LinesChanged;
			bool Result = false;
			// The handle is looked up as a popup submenu handle, which matches an item that owns a
			// submenu.
			MenuItem = FindItem((int) AHandle, TFindItemKind.fkHandle);
			if (MenuItem != null)
			{
				if ((TComponentHelper.get_ComponentState(MenuItem) & TComponentState.csDesigning) == 0)
					MenuItem.InitiateActions();
				MenuItem.Click();
				// Both checks always run. The native menu is rebuilt if the hotkeys or separator
				// lines changed once the click has run.
				HotkeysChanged = MenuItem.InternalRethinkHotkeys(false);
				LinesChanged = MenuItem.InternalRethinkLines(false);
				LinesChanged = LinesChanged | HotkeysChanged;
				if (LinesChanged)
					MenuItem.RebuildHandle();
				if (Forms.Application.MainForm != null)
				{
					TForm MainForm = Forms.Application.MainForm;
					// When the popup is the MDI form's Window menu, a nonzero reply to the refresh
					// message means the list of child windows changed, so the frame's menu bar is
					// redrawn.
					if ((MainForm.FormStyle == TFormStyle.fsMDIForm) &&
						(MainForm.WindowMenu == MenuItem) &&
						(Windows.SendMessage(MainForm.ClientHandle,
						(uint) (MessageId.WM_MDIREFRESHMENU), default(nint), default(nint)) != 0))
					{
						Windows.DrawMenuBar(MainForm.Handle);
					}
				}
				Result = true;
			}	
			else if (((TComponentHelper.get_ComponentState(this) & TComponentState.csDesigning) == 0) &&
				(this is TPopupMenu))
				Items.InitiateActions();
			return Result;
		}

		public TMenuItem FindItem(int Value, TFindItemKind Kind)
		{
			// The frame carries the search key and kind into the iterator callback and collects
			// the match, which stays null when nothing is found.
			ca Frame = new ca(); Frame.Value = Value; Frame.Kind = Kind;
			IterateMenus(new TIterator(Frame.Find), Items.FMerged, Items);
			TMenuItem Result = Frame.FoundItem;
			return Result;
		}

		[UIPermission(SecurityAction.LinkDemand, Window=UIPermissionWindow.AllWindows)]
		public virtual void GetChildren(TGetChildProc Proc, Component Root)
		{
			Items.GetChildren(Proc, Root);
		}

		public THelpContext GetHelpContext(int Value, bool ByCommand)
		{
			THelpContext Result = default(THelpContext);
			TMenuItem Item; TFindItemKind Kind = TFindItemKind.fkHandle;
			if (ByCommand)
				Kind = TFindItemKind.fkCommand;
			// A handle equal to the popup menu's own handle gives the popup's HelpContext
			// directly.
			if ((Kind == TFindItemKind.fkHandle) && (this is TPopupMenu) &&
				((TPopupMenu)this).Handle==Value)
				Result = ((TPopupMenu) this).HelpContext;
			else
			{
				Item = FindItem(Value, Kind);
				// From the matched item the walk climbs parents until it finds a nonzero context.
				// The result is 0 when none is set up to the root.
				while ((Item != null) && (Item.FHelpContext == 0))
					Item = Item.FParent;
				if (Item != null)
					Result = Item.FHelpContext;
			}
			return Result;
		}

		/// <summary>Gets or sets the list of icons to be placed on the menu.</summary>
		[Browsable(false)]
		public TCustomImageList Images { get { return FImages; } set { SetImages(value);} }

		public bool IsRightToLeft()
		{
			// Outside a Middle East locale the menu is never treated as right-to-left, whatever
			// BiDiMode holds.
			bool Result = (SysUtils.SysLocale.MiddleEast) && (BiDiMode != TBiDiMode.bdLeftToRight);
			return Result;
		}

		[UIPermission(SecurityAction.LinkDemand, Window=UIPermissionWindow.AllWindows)]
		public virtual bool IsShortCut(ref TWMKey Message)
		{
			cj Frame = new cj();
			TClickResult Result;
			Frame.ShortCut = ShortCutFromMessage(Message);
			ci ShortCutMenu = new ci(FItems);
			Frame.ShortCutItem = new ci(null);
			// The menu and the found item are pushed onto ShortCutItems for the duration of the
			// dispatch and popped in finally blocks, even if a handler throws.
			ShortCutItems.Push(ShortCutMenu);
			try
			{
				do
				{
					Result = TClickResult.crDisabled;
					// The item is searched again on each pass, because a click handler may have
					// moved the shortcut to another item or freed the old one.
					Frame.ShortCutItem.Value = FindItem((ushort) Frame.ShortCut,
						TFindItemKind.fkShortCut);
					if (Frame.ShortCutItem.Value != null)
					{
						ShortCutItems.Push(Frame.ShortCutItem);
						try
						{
							Result = DispatchShortCutMenuItem(this, ref Frame, ref Frame.ShortCutItem.Value, 0);
						}
						finally
						{
							ShortCutItems.Pop();
						}
					}
				}
				while (ShortCutMenu.Value != null && Result == TClickResult.crShortCutMoved);
			}
			finally
			{
				ShortCutItems.Pop();
			}
			// Returns false only when no item has the shortcut and the menu still exists. A found
			// item, or a menu gone during dispatch, counts as handled.
			bool Result1 = ((Frame.ShortCutItem.Value == null) &&
				(ShortCutMenu.Value != null)) != true;
			return Result1;
		}

		public void ParentBiDiModeChanged()
		{
			if (FParentBiDiMode)
			{
				// With a zero or unknown window handle no control is found, and the mode is left
				// unchanged.
				TWinControl ParentControl = Controls.FindControl(WindowHandle);
				if (ParentControl != null)
				{
					BiDiMode = ParentControl.BiDiMode;
					// The BiDiMode setter clears the inherit flag, so it is set again to keep
					// following the parent.
					FParentBiDiMode = true;
				}
			}
		}

		public void ParentBiDiModeChanged(object AControl)
		{
			if (FParentBiDiMode)
			{
				// The given control is cast to TControl without a check, and any other type raises
				// an invalid cast.
				BiDiMode = ((TControl)AControl).BiDiMode;
				FParentBiDiMode = true;
			}
		}

		public void ProcessMenuChar(TWMMenuChar Message)
		{
			// Result 0 leaves the character to Windows' default handling. 1, 2 and 3 in the high
			// word mean close, execute and select, with the item index in the low word.
			Message.Result = default(nint);
			int I; ushort State; int Count;
			int FoundIndex = -1;
			int Item = -1;
			int SubMenu = -1;
			Count = Windows.GetMenuItemCount(Message.Menu);
			for (I = 0; I <= Count - 1; I++)
				{
				State = (ushort) Windows.GetMenuState(Message.Menu, (uint) I, (uint) MenuFlag.MF_BYPOSITION);
				// First pass: items whose caption accelerator matches the character. A disabled
				// match sets -2 only while no enabled match has been seen.
				if (IsMenuExecute(this, Message.Menu, State, I, Message.User))
				{
					if ((State & ((ushort) (MenuFlag.MF_DISABLED))) != 0)
					{
						if (FoundIndex < 0)
							FoundIndex = -2;
					}
					else
					{
						if (FoundIndex < 0)
						{
							FoundIndex = I;
							// The first enabled match gives execute; any further enabled match
							// switches the reply to select.
							Message.Result = 2;
						}
						else Message.Result = 3;
						// Item tracks the highlighted match, and SubMenu the first match after it.
						// With matches at 1, 4 and 6 and the highlight on 4, SubMenu becomes 6.
						if ((State & ((ushort) (MenuFlag.MF_HILITE))) != 0)
							Item = I;
						else if ((Item >= 0) && (SubMenu < 0))
							SubMenu = I;
					}
				}
			}
			// -2 stays only when every match was disabled, and then the menu is closed.
			if (FoundIndex < -1)
				Message.Result = (nint) 65536;
			else
			{
				if (FoundIndex < 0)
				{	
					// Second pass, only when nothing matched: first letters of captions without a
					// hotkey. Any disabled match closes the menu at once.
					for (I = 0; I <= Count - 1; I++)
					{
						State = (ushort) Windows.GetMenuState(Message.Menu, (uint) I, (uint) MenuFlag.MF_BYPOSITION);
						if (IsMenuReject(this, Message.Menu, State, I, Message.User))
						{
							if ((State & ((ushort) (MenuFlag.MF_DISABLED))) != 0)
							{
								Message.Result = (nint) 65536;
								return;
							}
							if (FoundIndex < 0)
							{
								FoundIndex = I;
								Message.Result = 2;
							}
							else Message.Result = 3;
							if ((State & ((ushort) (MenuFlag.MF_HILITE))) != 0)
								Item = I;
							else if ((Item >= 0) && (SubMenu < 0))
								SubMenu = I;
						}
					}
				}
				if (Message.Result == 2)
					Message.Result = (nint) (Message.Result << 16 | FoundIndex);
				else if (Message.Result == 3)
				{
					if (SubMenu < 0)
						SubMenu = FoundIndex;
					Message.Result = (nint) (Message.Result << 16 | SubMenu);
				}
			}
		}

		[Browsable(false)]
		public TMenuAutoFlag AutoHotkeys { get { return GetAutoHotkeys(); } [param: In]set { SetAutoHotkeys(value);} }

		[Browsable(false)]
		public TMenuAutoFlag AutoLineReduction { get { return GetAutoLineReduction(); } [param: In]set { SetAutoLineReduction(value);} }

		public TBiDiMode BiDiMode
		{
			get
			{
				TBiDiMode Result = FBiDiMode;
				return Result;
			}
			set
			{
				SetBiDiMode(value);
			}
		}

		public bool stored_BiDiMode()
		{
			// BiDiMode is saved only when set explicitly, not when inherited from the parent.
			bool Result = IsBiDiModeStored();
			return Result;
		}

		[THandle]
		[Browsable(false)]
		public nint Handle {[return: THandle]get { return GetHandle(); } }

		[Browsable(false)]
		public bool OwnerDraw { get { return FOwnerDraw; } set { SetOwnerDraw(value);} }

		[Browsable(false)]
		public bool ParentBiDiMode { get { return FParentBiDiMode; } set { SetParentBiDiMode(value);} }

		[THandle]
		[Browsable(false)]
		public nint WindowHandle {[return: THandle]get { return FWindowHandle; } [param: THandle]set { SetWindowHandle(value);} }

		[Browsable(true)]
		public TMenuItem Items { get { return FItems; } }


		[return: TComponentName]
		protected internal string GetName()
		{
			// From here on, most members forward to TComponentHelper, TPersistentHelper or
			// TObjectHelper and pass this menu as the instance.
			return TComponentHelper.GetName(this);
		}

		public string Name
		{
			[return: TComponentName]
			get
			{
				string Result = GetName();
				return Result;
			}
			[param: In] [param: TComponentName]
			set
			{
				SetName(value);
			}
		}

		protected internal virtual void SetName([In] [TComponentName] string NewName)
		{
			TComponentHelper.SetName(this, NewName);
		}

		void n.SetName(string NewName)
		{
			this.SetName(NewName);
		}

		public bool stored_Name()
		{
			return TComponentHelper.stored_Name(this);
		}

		[return: Variant]
		protected internal object GetTag()
		{
			return TComponentHelper.GetTag(this);
		}

		[Browsable(true)]
		[Variant]
		public object Tag {[return: Variant]get { return GetTag(); } [param: Variant]set { SetTag(value);} }

		protected internal void SetTag([Variant] object Value)
		{
			TComponentHelper.SetTag(this, Value);
		}

		protected internal void ChangeName([In] [TComponentName] string NewName)
		{
			TComponentHelper.ChangeName(this, NewName);
		}

		protected internal virtual void DefineProperties(TFiler Filer)
		{
			TComponentHelper.DefineProperties(this, Filer);
		}

		void z.DefineProperties(TFiler Filer)
		{
			this.DefineProperties(Filer);
		}

		protected internal virtual Component GetChildOwner()
		{
			return TComponentHelper.GetChildOwner(this);
		}

		Component n.GetChildOwner()
		{
			return this.GetChildOwner();
		}

		protected internal virtual Component GetChildParent()
		{
			return TComponentHelper.GetChildParent(this);
		}

		Component n.GetChildParent()
		{
			return this.GetChildParent();
		}

		protected internal virtual MarshalByRefObject GetOwner()
		{
			return TComponentHelper.GetOwner(this);
		}

		MarshalByRefObject z.GetOwner()
		{
			return this.GetOwner();
		}

		protected internal TComponentSite GetSiteObject()
		{
			return TComponentHelper.GetSiteObject(this);
		}

		protected internal void HandleDisposed(object Sender, EventArgs Args)
		{
			TComponentHelper.HandleDisposed(this, Sender, Args);
		}

		protected internal virtual void PaletteCreated()
		{
			TComponentHelper.PaletteCreated(this);
		}

		void n.PaletteCreated()
		{
			this.PaletteCreated();
		}

		protected internal virtual void ReadState(TReader Reader)
		{
			TComponentHelper.ReadState(this, Reader);
		}

		void n.ReadState(TReader Reader)
		{
			this.ReadState(Reader);
		}

		protected internal void SetAncestor(bool Value)
		{
			TComponentHelper.SetAncestor(this, Value);
		}

		protected internal void SetDesigning(
			bool Value,
			[DefaultParameterValue(true)]
			bool SetChildren)
		{
			TComponentHelper.SetDesigning(this, Value, SetChildren);
		}

		protected internal void SetInline(bool Value)
		{
			TComponentHelper.SetInline(this, Value);
		}

		protected internal void SetDesignInstance(bool Value)
		{
			TComponentHelper.SetDesignInstance(this, Value);
		}

		protected internal virtual void Updating()
		{
			TComponentHelper.Updating(this);
		}

		void n.Updating()
		{
			this.Updating();
		}

		protected internal virtual void Updated()
		{
			TComponentHelper.Updated(this);
		}

		void n.Updated()
		{
			this.Updated();
		}

		protected internal virtual void ValidateRename(
			Component AComponent,
			[In] string CurName,
			[In] string NewName)
		{
			TComponentHelper.ValidateRename(this, AComponent, CurName, NewName);
		}

		void n.ValidateRename(
			Component AComponent,
			string CurName,
			string NewName)
		{
			this.ValidateRename(AComponent, CurName, NewName);
		}

		protected internal virtual void ValidateContainer(Component AComponent)
		{
			TComponentHelper.ValidateContainer(this, AComponent);
		}

		void n.ValidateContainer(Component AComponent)
		{
			this.ValidateContainer(AComponent);
		}

		protected internal virtual void ValidateInsert(Component AComponent)
		{
			TComponentHelper.ValidateInsert(this, AComponent);
		}

		void n.ValidateInsert(Component AComponent)
		{
			this.ValidateInsert(AComponent);
		}

		protected internal virtual void WriteState(TWriter Writer)
		{
			TComponentHelper.WriteState(this, Writer);
		}

		void n.WriteState(TWriter Writer)
		{
			this.WriteState(Writer);
		}

		public void DestroyComponents()
		{
			TComponentHelper.DestroyComponents(this);
		}

		public void Destroying()
		{
			TComponentHelper.Destroying(this);
		}

		public virtual bool ExecuteAction(TBasicAction Action)
		{
			return TComponentHelper.ExecuteAction(this, Action);
		}

		public Component FindComponent([In] string AName)
		{
			return TComponentHelper.FindComponent(this, AName);
		}

		public void FreeNotification(Component AComponent)
		{
			TComponentHelper.FreeNotification(this, AComponent);
		}

		public void RemoveFreeNotification(Component AComponent)
		{
			TComponentHelper.RemoveFreeNotification(this, AComponent);
		}

		public TComponentEnumerator GetEnumerator()
		{
			return TComponentHelper.GetEnumerator(this);
		}

		public virtual Component GetParentComponent()
		{
			return TComponentHelper.GetParentComponent(this);
		}

		public virtual string GetNamePath()
		{
			return TComponentHelper.GetNamePath(this);
		}

		public virtual bool HasParent()
		{
			return TComponentHelper.HasParent(this);
		}

		public void InsertComponent(Component AComponent)
		{
			TComponentHelper.InsertComponent(this, AComponent);
		}

		public void RemoveComponent(Component AComponent)
		{
			TComponentHelper.RemoveComponent(this, AComponent);
		}

		public virtual void SetParentComponent(Component Value)
		{
			TComponentHelper.SetParentComponent(this, Value);
		}

		public void SetSubComponent(bool IsSubComponent)
		{
			TComponentHelper.SetSubComponent(this, IsSubComponent);
		}

		public virtual bool UpdateAction(TBasicAction Action)
		{
			return TComponentHelper.UpdateAction(this, Action);
		}

		public bool IsImplementorOf([In] [Borland.Delphi.IInterface] object I)
		{
			return TComponentHelper.IsImplementorOf(this, I);
		}

		public bool ReferenceInterface([In] [Borland.Delphi.IInterface] object I, TOperation Operation)
		{
			return TComponentHelper.ReferenceInterface(this, I, Operation);
		}

		public static void ChangeComponentName(Component Instance, [In] string NewName)
		{
			TComponentHelper.ChangeComponentName(Instance, NewName);
		}

		public static void SetComponentParent(Component Instance, Component Parent)
		{
			TComponentHelper.SetComponentParent(Instance, Parent);
		}

		protected internal virtual void AssignTo(MarshalByRefObject Dest)
		{
			TPersistentHelper.AssignTo(this, Dest);
		}

		void z.AssignTo(MarshalByRefObject Dest)
		{
			this.AssignTo(Dest);
		}

		public virtual void Assign(MarshalByRefObject Source)
		{
			TPersistentHelper.Assign(this, Source);
		}

		public virtual IDesignerNotify GetRootDesigner()
		{
			return TPersistentHelper.GetRootDesigner(this);
		}

		public void Free()
		{
			Borland.Delphi.TObjectHelper.Free(this);
		}

		[return: Borland.Delphi.TAliasType(typeof(Borland.Delphi.d))]
		public Borland.Delphi.d ClassType()
		{
			return Borland.Delphi.TObjectHelper.ClassType(this);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static string ClassName(TMenu.ml Self)
		{
			return Borland.Delphi.TObjectHelper.ClassName(Self);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static bool ClassNameIs(TMenu.ml Self, [In] string Name)
		{
			return Borland.Delphi.TObjectHelper.ClassNameIs(Self, Name);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		[return: Borland.Delphi.TAliasType(typeof(Borland.Delphi.d))]
		public static Borland.Delphi.d ClassParent(TMenu.ml Self)
		{
			return Borland.Delphi.TObjectHelper.ClassParent(Self);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static Type ClassInfo(TMenu.ml Self)
		{
			return Borland.Delphi.TObjectHelper.ClassInfo(Self);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static bool InheritsFrom(TMenu.ml Self, Borland.Delphi.d AClass)
		{
			return Borland.Delphi.TObjectHelper.InheritsFrom(Self, AClass);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static System.Reflection.MemberInfo MethodAddress(TMenu.ml Self, [In] string AName)
		{
			return Borland.Delphi.TObjectHelper.MethodAddress(Self, AName);
		}

		[Borland.Delphi.TMethodAttribute(4u)]
		public static string MethodName(TMenu.ml Self, System.Reflection.MemberInfo ACode)
		{
			return Borland.Delphi.TObjectHelper.MethodName(Self, ACode);
		}

		public object FieldAddress([In] string AName)
		{
			return Borland.Delphi.TObjectHelper.FieldAddress(this, AName);
		}

		public void Dispatch(ref object Message)
		{
			Borland.Delphi.TObjectHelper.Dispatch(this, ref Message);
		}

		static TMenu()
		{
			// Runs the Menus unit's static constructor before any TMenu member is used.
			RuntimeHelpers.RunClassConstructor(typeof(Borland.Vcl.Units.Menus).TypeHandle);
		}

		private static TMenuItem ParentAtLevel(TMenuItem Item, int N)
		{
			// Climbs N parents. N = 2 gives the grandparent, and null comes back when the tree is
			// shallower than N.
			TMenuItem Result = Item;
			while ((N > 0) && (Result != null))
			{
				Result = Result.Parent;
				N--;
			}
			return Result;
		}

		private static TClickResult DispatchShortCutMenuItem(
			[In] TMenu Self,
			[In] ref cj Frame,
			ref TMenuItem Item,
			int Level)
		{
			TClickResult Result = TClickResult.crClicked;
			TMenuItem ParentItem = Item.Parent;
			if (ParentItem != null)
				Result = DispatchShortCutMenuItem(Self, ref Frame, ref ParentItem, Level + 1);
			// A disabled ancestor or a freed shortcut stops the whole chain, and no lower item is
			// clicked.
			if ((Result == TClickResult.crDisabled) || (Result == TClickResult.crShortCutFreed))
				return Result;
			if (Result == TClickResult.crShortCutMoved)
			{
				// After a move, the shortcut item is found again if it is gone or its ShortCut now
				// differs.
				if ((Frame.ShortCutItem.Value == null) ||
					(Frame.ShortCutItem.Value.ShortCut != Frame.ShortCut))
				{
					Frame.ShortCutItem.Value = Self.FindItem((ushort) Frame.ShortCut,
						TFindItemKind.fkShortCut);
					if (Frame.ShortCutItem.Value == null)
						return TClickResult.crShortCutFreed;
				}
				// The item at the same height on the new path is used, and only if it still sits
				// under the same parent; otherwise the moved result is passed down.
				Item = ParentAtLevel(Frame.ShortCutItem.Value, Level);
				if ((Item == null) || (Item.Parent != ParentItem))
					return Result;
				// At the shortcut item itself, a move seen above is reset to clicked before this
				// item's own click.
				if (Level == 0)
					Result = TClickResult.crClicked;
			}
			if (Item.Enabled)
			{
				try
				{
					if ((TComponentHelper.get_ComponentState(Self) & TComponentState.csDesigning) == 0)
						Item.InitiateActions();
					Item.Click();
					// If the click freed the shortcut item or gave it another shortcut, the result
					// tells IsShortCut to search again.
					if ((Frame.ShortCutItem.Value == null) ||
						((Item != Frame.ShortCutItem.Value) &&
						(Frame.ShortCutItem.Value.ShortCut != Frame.ShortCut)))
						Result = TClickResult.crShortCutMoved;
				}
				catch (Exception E)
				{
					// Exceptions from a click go to Application.HandleException, so the dispatch
					// returns normally with the result it had.
					object ExceptObject = E is RuntimeWrappedException
						? ((RuntimeWrappedException) E).WrappedException : E;
					Borland.Delphi.Units.System.atj = ExceptObject;
					Forms.Application.HandleException(Self);
					Borland.Delphi.Units.System.atj = null;
				}
			}
			else Result = TClickResult.crDisabled;
			return Result;
		}

		private static bool IsMenuExecute(
			[In] TMenu Self,
			[THandle] nint Menu,
			ushort State,
			int I,
			char C)
		{
			TMenuItem Item = null;
			uint ItemID;
			if ((State & ((ushort) (MenuFlag.MF_POPUP))) != 0)
			{
				Menu = Windows.GetSubMenu(Menu, I);
				Item = Self.FindItem((int) Menu, TFindItemKind.fkHandle);
			}
			else
			{
				ItemID = Windows.GetMenuItemID(Menu, I);
				if (ItemID != 0xFFFFFFFF)
					Item = Self.FindItem((int) ItemID, TFindItemKind.fkCommand);
			}
			bool Result;
			if (Item != null)
				Result = Forms.IsAccel(C, Item.Caption);
			else Result = false;
			return Result;
		}

		/// <summary>
		/// The fallback match: the caption starts with C (case-insensitive) and contains no hotkey
		/// marker. For non-popup entries the item is found by its command id, as hidden items
		/// have no native position.
		/// </summary>
		private static bool IsMenuReject(
			[In] TMenu Self,
			[THandle] nint Menu,
			ushort State,
			int I,
			char C)
		{
			TMenuItem Item = null;
			uint ItemID;
			if ((State & ((ushort) (MenuFlag.MF_POPUP))) != 0)
			{
				Menu = Windows.GetSubMenu(Menu, I);
				Item = Self.FindItem((int) Menu, TFindItemKind.fkHandle);
			}
			else
			{
				ItemID = Windows.GetMenuItemID(Menu, I);
				if (ItemID != 0xFFFFFFFF)
					Item = Self.FindItem((int) ItemID, TFindItemKind.fkCommand);
			}
			bool Result;
			if ((Item != null) && !string.IsNullOrEmpty(Item.Caption))
			{
				if (SysUtils.WideCompareText(Item.Caption[0].ToString(), C.ToString()) == 0)
					Result = string.IsNullOrEmpty(GetHotkey(Item.Caption));
				else Result = false;
			}
			else Result = false;
			return Result;
		}

		/// <exclude />
		[CLSCompliant(false), ComVisible(false)]
		public class ml : d
		{
			/// <exclude />
			public ml()
			{
				// Each class-reference instance records TMenu's type handle.
				this.FInstanceTypeHandle = typeof(TMenu).TypeHandle;
			}

			static ml()
			{
				// The static constructor creates the single instance held in aol and then makes
				// sure TMenu's own static constructor has run.
				aol = new TMenu.ml();
				Type t = typeof(TMenu);
				RuntimeHelpers.RunClassConstructor(t.TypeHandle);
			}

			/// <summary>Holds the single static instance of this class.</summary>
			public static TMenu.ml aol;

			/// <exclude />
			public virtual object ahh(Component AOwner)
			{
				// Creates a new TMenu with the given owner and returns it as object.
				object Result = new TMenu(AOwner);
				return Result;
			}

			protected internal virtual void UpdateRegistry(
				bool Register,
				[In] string ClassID,
				[In] string ProgID)
			{
				TComponentHelper.UpdateRegistry(this, Register, ClassID, ProgID);
			}

		}
		internal enum TClickResult : byte
		{
			/// <summary>
			/// crDisabled stops the chain, crClicked means the click went through, crShortCutMoved
			/// asks for a new search, and crShortCutFreed means the shortcut no longer exists.
			/// </summary>
			crDisabled = 0,
			crClicked = 1,
			crShortCutMoved = 2,
			crShortCutFreed = 3,
		}

	}
}
