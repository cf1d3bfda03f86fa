// Stand-in for the language runtime library that the menu unit is compiled against: its marker
// attributes, class information (d, TObjectHelper) and the System unit's BytesOf and current
// exception. No registry serves it; only the members that the menu unit calls are here.
global using THelpContext = System.Int32;

using System;
using System.Reflection;

namespace Borland.Delphi
{
	public class TUnitName : Attribute
	{
		public TUnitName(string Name) { }
	}

	public class TMethodAttribute : Attribute
	{
		public TMethodAttribute(uint Flags) { }
	}

	public class TAliasType : Attribute
	{
		public TAliasType(Type AliasType) { }
	}

	public class IInterface : Attribute
	{
	}

	/// <summary>Class information: the type that a class reference stands for.</summary>
	public class d
	{
		public RuntimeTypeHandle FInstanceTypeHandle;
	}

	public static class TObjectHelper
	{
		private const BindingFlags AllMembers = BindingFlags.Public | BindingFlags.NonPublic |
			BindingFlags.Instance | BindingFlags.Static;

		public static void Free(this object Obj)
		{
			if (Obj is IDisposable Disposable)
				Disposable.Dispose();
		}

		public static d ClassType(object Obj)
		{
			return new d { FInstanceTypeHandle = Obj.GetType().TypeHandle };
		}

		public static Type ClassInfo(d Self)
		{
			return Type.GetTypeFromHandle(Self.FInstanceTypeHandle);
		}

		public static string ClassName(d Self)
		{
			return ClassInfo(Self).Name;
		}

		public static bool ClassNameIs(d Self, string Name)
		{
			return string.Equals(ClassName(Self), Name, StringComparison.OrdinalIgnoreCase);
		}

		public static d ClassParent(d Self)
		{
			Type Parent = ClassInfo(Self).BaseType;
			return Parent == null ? null : new d { FInstanceTypeHandle = Parent.TypeHandle };
		}

		public static bool InheritsFrom(d Self, d AClass)
		{
			return ClassInfo(AClass).IsAssignableFrom(ClassInfo(Self));
		}

		public static MemberInfo MethodAddress(d Self, string AName)
		{
			MemberInfo[] Found = ClassInfo(Self).GetMember(AName, MemberTypes.Method, AllMembers);
			return Found.Length > 0 ? Found[0] : null;
		}

		public static string MethodName(d Self, MemberInfo ACode)
		{
			return ACode == null ? "" : ACode.Name;
		}

		public static object FieldAddress(object Obj, string AName)
		{
			FieldInfo Field = Obj.GetType().GetField(AName, AllMembers);
			return Field == null ? null : Field.GetValue(Obj);
		}

		/// <summary>No class here declares message methods, so no message is answered.</summary>
		public static void Dispatch(object Obj, ref object Message)
		{
		}
	}
}

namespace Borland.Delphi.Units
{
	public static class System
	{
		/// <summary>The exception being handled, set around an application exception handler.</summary>
		public static object atj;

		public static byte[] BytesOf(string Value)
		{
			return global::System.Text.Encoding.UTF8.GetBytes(Value ?? "");
		}
	}
}

namespace Borland.Vcl
{
	public class THandle : Attribute
	{
	}

	public class Variant : Attribute
	{
	}

	public class TComponentName : Attribute
	{
	}
}
