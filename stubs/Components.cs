// Stand-in for the runtime's component model: owner and owned components, names, tags, states,
// free notifications, assigning, actions and image lists, kept for System.ComponentModel
// components in a side table. No registry serves it; only the members that the menu unit calls
// are here, and the streaming system and the designer are empty markers.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Borland.Delphi;

namespace Borland.Vcl
{
	/// <summary>A component's overridables that the helpers call when the component has its own.</summary>
	public interface n
	{
		void Loaded();
		void Notification(Component AComponent, TOperation Operation);
		void SetChildOrder(Component Child, int Order);
		void SetName(string NewName);
		Component GetChildOwner();
		Component GetChildParent();
		void PaletteCreated();
		void ReadState(TReader Reader);
		void Updating();
		void Updated();
		void ValidateRename(Component AComponent, string CurName, string NewName);
		void ValidateContainer(Component AComponent);
		void ValidateInsert(Component AComponent);
		void WriteState(TWriter Writer);
	}

	public interface z
	{
		void DefineProperties(TFiler Filer);
		MarshalByRefObject GetOwner();
		void AssignTo(MarshalByRefObject Dest);
	}

	[Flags]
	public enum TComponentState
	{
		csLoading = 1, csDestroying = 2, csDesigning = 4, csAncestor = 8, csUpdating = 16,
		csInline = 32, csDesignInstance = 64, csSubComponent = 128,
	}

	public enum TOperation { opInsert, opRemove }

	public delegate void TNotifyEvent(object Sender);

	public delegate void TGetChildProc(Component Child);

	public class TFiler { }

	public class TReader : TFiler { }

	public class TWriter : TFiler { }

	public class TComponentSite { }

	public interface IDesignerNotify { }

	public class TComponentEnumerator
	{
		private readonly List<Component> FList;
		private int FIndex = -1;

		public TComponentEnumerator(List<Component> List)
		{
			FList = List;
		}

		public Component Current { get { return FList[FIndex]; } }

		public bool MoveNext()
		{
			return ++FIndex < FList.Count;
		}
	}

	public static class TComponentHelper
	{
		private class TData
		{
			public Component Owner;
			public readonly List<Component> Components = new List<Component>();
			public readonly List<Component> FreeNotifies = new List<Component>();
			public string Name = "";
			public object Tag;
			public TComponentState State;
		}

		private static readonly ConditionalWeakTable<Component, TData> FData =
			new ConditionalWeakTable<Component, TData>();

		private static TData Data(Component c)
		{
			return FData.GetValue(c, Key => new TData());
		}

		private static void SetState(Component c, TComponentState Flag, bool Value)
		{
			if (Value)
				Data(c).State |= Flag;
			else Data(c).State &= ~Flag;
		}

		private static void DoNotification(Component c, Component AComponent, TOperation Operation)
		{
			if (c is n Overrides)
				Overrides.Notification(AComponent, Operation);
			else Notification(c, AComponent, Operation);
		}

		public static void Create(Component c, Component AOwner)
		{
			Data(c);
			if (AOwner != null)
				InsertComponent(AOwner, c);
			c.Disposed += (Sender, Args) => HandleDisposed(c, Sender, Args);
		}

		public static void HandleDisposed(Component c, object Sender, EventArgs Args)
		{
			Destroying(c);
			// Owned components are freed before free-notification partners hear of the removal,
			// while Delphi's TComponent destructor notifies the partners first.
			DestroyComponents(c);
			foreach (Component Partner in Data(c).FreeNotifies.ToArray())
				DoNotification(Partner, c, TOperation.opRemove);
			if (Data(c).Owner != null)
				RemoveComponent(Data(c).Owner, c);
		}

		public static void InsertComponent(Component c, Component AComponent)
		{
			// ValidateContainer and ValidateRename are not called, and csDesigning is not passed
			// on to the new component, as Delphi's InsertComponent does.
			Data(c).Components.Add(AComponent);
			Data(AComponent).Owner = c;
			DoNotification(c, AComponent, TOperation.opInsert);
		}

		public static void RemoveComponent(Component c, Component AComponent)
		{
			Data(c).Components.Remove(AComponent);
			Data(AComponent).Owner = null;
			DoNotification(c, AComponent, TOperation.opRemove);
		}

		public static void Notification(Component c, Component AComponent, TOperation Operation)
		{
			if (Operation == TOperation.opRemove && AComponent != null)
				RemoveFreeNotification(c, AComponent);
			// Owned components are told from first to last, while Delphi's TComponent.Notification
			// goes from the last to the first.
			foreach (Component Owned in Data(c).Components.ToArray())
				DoNotification(Owned, AComponent, Operation);
		}

		public static void FreeNotification(this Component c, Component AComponent)
		{
			if (!Data(c).FreeNotifies.Contains(AComponent))
			{
				Data(c).FreeNotifies.Add(AComponent);
				Data(AComponent).FreeNotifies.Add(c);
			}
		}

		public static void RemoveFreeNotification(Component c, Component AComponent)
		{
			Data(c).FreeNotifies.Remove(AComponent);
			Data(AComponent).FreeNotifies.Remove(c);
		}

		public static TComponentState get_ComponentState(Component c)
		{
			return Data(c).State;
		}

		public static void Loaded(Component c)
		{
			SetState(c, TComponentState.csLoading, false);
		}

		/// <summary>The streaming system is not here: no data is read, the component is only marked loading.</summary>
		public static void ReadState(Component c, TReader Reader)
		{
			SetState(c, TComponentState.csLoading, true);
		}

		public static void Destroying(Component c)
		{
			if ((Data(c).State & TComponentState.csDestroying) == 0)
			{
				SetState(c, TComponentState.csDestroying, true);
				foreach (Component Owned in Data(c).Components.ToArray())
					Destroying(Owned);
			}
		}

		public static void DestroyComponents(Component c)
		{
			List<Component> Owned = Data(c).Components;
			while (Owned.Count > 0)
			{
				Component Instance = Owned[Owned.Count - 1];
				Owned.RemoveAt(Owned.Count - 1);
				Data(Instance).Owner = null;
				Instance.Free();
			}
		}

		public static void Updating(Component c)
		{
			SetState(c, TComponentState.csUpdating, true);
		}

		public static void Updated(Component c)
		{
			SetState(c, TComponentState.csUpdating, false);
		}

		public static void SetDesigning(Component c, bool Value, bool SetChildren)
		{
			SetState(c, TComponentState.csDesigning, Value);
			if (SetChildren)
				foreach (Component Owned in Data(c).Components)
					SetDesigning(Owned, Value, true);
		}

		public static void SetAncestor(Component c, bool Value)
		{
			// Only this component is marked, while Delphi's SetAncestor also marks each owned
			// component.
			SetState(c, TComponentState.csAncestor, Value);
		}

		public static void SetInline(Component c, bool Value)
		{
			SetState(c, TComponentState.csInline, Value);
		}

		public static void SetDesignInstance(Component c, bool Value)
		{
			SetState(c, TComponentState.csDesignInstance, Value);
		}

		public static void SetSubComponent(Component c, bool Value)
		{
			SetState(c, TComponentState.csSubComponent, Value);
		}

		public static string GetName(Component c)
		{
			return Data(c).Name;
		}

		public static void SetName(Component c, string NewName)
		{
			// A nonempty NewName is not checked to be a valid identifier, unlike Delphi's SetName,
			// which raises for one that is not.
			Component Owner = Data(c).Owner;
			if (Owner is n Overrides)
				Overrides.ValidateRename(c, GetName(c), NewName);
			else if (Owner != null)
				ValidateRename(Owner, c, GetName(c), NewName);
			ChangeName(c, NewName);
		}

		public static void ChangeName(Component c, string NewName)
		{
			Data(c).Name = NewName ?? "";
		}

		public static void ChangeComponentName(Component Instance, string NewName)
		{
			if (Instance is n Overrides)
				Overrides.SetName(NewName);
			else SetName(Instance, NewName);
		}

		public static bool stored_Name(Component c)
		{
			return true;
		}

		public static string GetNamePath(Component c)
		{
			return GetName(c);
		}

		public static void ValidateRename(Component c, Component AComponent, string CurName, string NewName)
		{
			if (!string.IsNullOrEmpty(NewName) &&
				!string.Equals(CurName, NewName, StringComparison.OrdinalIgnoreCase) &&
				FindComponent(c, NewName) != null)
				throw new InvalidOperationException("A component named " + NewName + " already exists");
		}

		public static Component FindComponent(Component c, string AName)
		{
			if (!string.IsNullOrEmpty(AName))
				foreach (Component Owned in Data(c).Components)
					if (string.Equals(GetName(Owned), AName, StringComparison.OrdinalIgnoreCase))
						return Owned;
			return null;
		}

		public static TComponentEnumerator GetEnumerator(Component c)
		{
			return new TComponentEnumerator(Data(c).Components);
		}

		public static object GetTag(Component c)
		{
			return Data(c).Tag;
		}

		public static void SetTag(Component c, object Value)
		{
			Data(c).Tag = Value;
		}

		public static MarshalByRefObject GetOwner(Component c)
		{
			return Data(c).Owner;
		}

		public static Component GetChildOwner(Component c) { return null; }

		/// <summary>
		/// Gives null, unlike Delphi's TComponent.GetChildParent, which returns the component
		/// itself.
		/// </summary>
		public static Component GetChildParent(Component c) { return null; }

		public static Component GetParentComponent(Component c) { return null; }

		public static bool HasParent(Component c) { return false; }

		public static void SetParentComponent(Component c, Component Value) { }

		public static void SetComponentParent(Component Instance, Component Parent) { }

		public static void ValidateInsert(Component c, Component AComponent) { }

		public static void PaletteCreated(Component c) { }

		public static void DefineProperties(Component c, TFiler Filer) { }

		public static void WriteState(Component c, TWriter Writer) { }

		public static void UpdateRegistry(d Self, bool Register, string ClassID, string ProgID) { }

		public static void ValidateContainer(Component c, Component AComponent)
		{
			if (AComponent is n Overrides)
				Overrides.ValidateInsert(c);
			else ValidateInsert(AComponent, c);
		}

		public static bool ExecuteAction(Component c, TBasicAction Action)
		{
			if (!Action.HandlesTarget(c))
				return false;
			Action.ExecuteTarget(c);
			return true;
		}

		public static bool UpdateAction(Component c, TBasicAction Action)
		{
			if (!Action.HandlesTarget(c))
				return false;
			Action.UpdateTarget(c);
			return true;
		}

		public static bool IsImplementorOf(Component c, object I)
		{
			return I == c;
		}

		public static bool ReferenceInterface(Component c, object I, TOperation Operation)
		{
			if (I is Component Other)
			{
				if (Operation == TOperation.opInsert)
					FreeNotification(c, Other);
				else RemoveFreeNotification(c, Other);
			}
			// Always true, even for null or a non-component, while Delphi's ReferenceInterface
			// returns false when the interface does not lead to a component.
			return true;
		}

		public static TComponentSite GetSiteObject(Component c)
		{
			return c.Site as TComponentSite;
		}
	}

	public static class TPersistentHelper
	{
		public static void Assign(MarshalByRefObject Dest, MarshalByRefObject Source)
		{
			if (Source is z Overrides)
				Overrides.AssignTo(Dest);
			else if (Source != null)
				AssignTo(Source, Dest);
			else throw AssignError(null, Dest);
		}

		public static void AssignTo(MarshalByRefObject Source, MarshalByRefObject Dest)
		{
			throw AssignError(Source, Dest);
		}

		private static InvalidCastException AssignError(object Source, object Dest)
		{
			return new InvalidCastException("Cannot assign a " + (Source == null ? "nil" : Source.GetType().Name) +
				" to a " + Dest.GetType().Name);
		}

		public static IDesignerNotify GetRootDesigner(MarshalByRefObject c)
		{
			return null;
		}
	}

	public class TBasicAction
	{
		public TNotifyEvent OnExecute;
		public TNotifyEvent OnUpdate;

		public bool Execute()
		{
			if (OnExecute == null)
				return false;
			OnExecute(this);
			return true;
		}

		public bool Update()
		{
			if (OnUpdate == null)
				return false;
			OnUpdate(this);
			return true;
		}

		public virtual bool HandlesTarget(object Target) { return false; }

		public virtual void ExecuteTarget(object Target) { }

		public virtual void UpdateTarget(object Target) { }
	}

	public class TChangeLink
	{
		internal TCustomImageList FSender;
		private TNotifyEvent FOnChange;

		public void set_OnChange(TNotifyEvent Value)
		{
			FOnChange = Value;
		}

		public void Change()
		{
			if (FOnChange != null)
				FOnChange(FSender);
		}

		public void Free()
		{
			if (FSender != null)
				FSender.UnRegisterChanges(this);
		}
	}

	public class TCustomImageList : Component
	{
		private readonly List<TChangeLink> FClients = new List<TChangeLink>();

		public TCustomImageList(Component AOwner)
		{
			TComponentHelper.Create(this, AOwner);
		}

		public void RegisterChanges(TChangeLink Value)
		{
			Value.FSender = this;
			FClients.Add(Value);
		}

		public void UnRegisterChanges(TChangeLink Value)
		{
			Value.FSender = null;
			FClients.Remove(Value);
		}

		public void Change()
		{
			foreach (TChangeLink Link in FClients.ToArray())
				Link.Change();
		}
	}
}
