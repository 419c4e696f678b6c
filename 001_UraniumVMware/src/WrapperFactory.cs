/*
 * Picks the MemberBase2 wrapper that matches a value's declared type, or its runtime type when no
 * type is given. A value that is already a wrapper is returned unchanged. The element type is
 * stripped, then the type is tested against a fixed sequence of checks, and the first match
 * decides the wrapper. The enum and value-type branches build the wrapper around the value and
 * return at once. Every other branch stores a non-null value through the call at the end.
 */
using System;
using System.Runtime.Serialization;

internal static class WrapperFactory
{
	/// <summary>
	/// This matches the exact type or a derived class; interfaces never match, and sealed types
	/// such as string match only exactly.
	/// </summary>
	private static bool IsTypeOrSubclass<T>(Type type)
	{
		Type target = typeof(T);
		return type == target || type.IsSubclassOf(target);
	}

	public static MemberBase2 CreateWrapper(object value, Type type)
	{
		MemberBase2 result = value as MemberBase2;
		if (result != null)
		{
			return result;
		}
		// A declared type takes precedence, so the runtime type is used only when none is given.
		if (type == null)
		{
			if (value != null)
			{
				type = value.GetType();
			}
			else
			{
				return new ObjectValue();
			}
		}
		type = TypeInfoHelper.StripElementType(type);
		if (type == TypeHelpers.ManagedObjectRefType)
		{
			result = new ObjectValue();
			// The value's own type is recorded only when it differs from the reference type
			// itself.
			if (value != null && value.GetType() != TypeHelpers.ManagedObjectRefType)
			{
				result.adv(value.GetType());
			}
		}
		else if (IsTypeOrSubclass<Array>(type))
		{
			result = new ArrayWrapper();
		}
		else if (IsTypeOrSubclass<string>(type))
		{
			result = new StringWrapper();
		}
		else if (IsTypeOrSubclass<IntPtr>(type))
		{
			result = new IntPtrValue();
		}
		else if (IsTypeOrSubclass<UIntPtr>(type))
		{
			result = new UIntPtrValue();
		}
		else if (IsTypeOrSubclass<ulong>(type))
		{
			result = new DateValue();
		}
		else if (IsTypeOrSubclass<uint>(type))
		{
			result = new UnsignedIntValue();
		}
		else if (IsTypeOrSubclass<ushort>(type))
		{
			result = new UShortValue();
		}
		else if (IsTypeOrSubclass<long>(type))
		{
			result = new SingleValue2();
		}
		else if (IsTypeOrSubclass<int>(type))
		{
			result = new LongValue();
		}
		else if (IsTypeOrSubclass<short>(type))
		{
			result = new Int32Value();
		}
		else if (IsTypeOrSubclass<byte>(type))
		{
			result = new DecimalValue();
		}
		else if (IsTypeOrSubclass<sbyte>(type))
		{
			result = new Int16Value();
		}
		else if (IsTypeOrSubclass<double>(type))
		{
			result = new DoubleValue();
		}
		else if (IsTypeOrSubclass<float>(type))
		{
			result = new SingleValue();
		}
		else if (IsTypeOrSubclass<bool>(type))
		{
			result = new ByteValue();
		}
		else if (IsTypeOrSubclass<char>(type))
		{
			result = new CharWrapper();
		}
		else if (TypeHelpers.IsGenericOf(type))
		{
			ObjectValue objectValue = new ObjectValue();
			objectValue.adv(type);
			result = objectValue;
		}
		else
		{
			// Enums are tested before ValueType because every enum derives from it and would
			// otherwise get a ValueTypeWrapper.
			if (IsTypeOrSubclass<Enum>(type))
			{
				Enum enumValue;
				if (value == null)
				{
					// With no value, the enum's default instance, whose underlying value is zero,
					// is used.
					enumValue = (Enum)Activator.CreateInstance(type);
				}
				else if (type == TypeHelpers.ArrayType && value is Enum)
				{
					enumValue = (Enum)value;
				}
				else
				{
					// Enum.ToObject turns an integral value into the enum type; for example, 2
					// becomes the member whose value is 2.
					enumValue = (Enum)Enum.ToObject(type, value);
				}
				result = new ArrayValue(enumValue);
				return result;
			}
			if (IsTypeOrSubclass<ValueType>(type))
			{
				if (value == null)
				{
					object instance;
					// This type is created without running a constructor.
					if (type == TypeHelpers.DictionaryGenericType)
					{
						instance = FormatterServices.GetSafeUninitializedObject(TypeHelpers.DictionaryGenericType);
					}
					else
					{
						instance = Activator.CreateInstance(type);
					}
					result = new ValueTypeWrapper(instance);
				}
				else
				{
					// A mismatched value is converted when possible, for example int 5 to 5.0 for
					// double; if the conversion throws, the original value is wrapped as it is.
					if (value.GetType() != type)
					{
						try
						{
							value = Convert.ChangeType(value, type);
						}
						catch
						{
						}
					}
					result = new ValueTypeWrapper(value);
				}
				return result;
			}
			result = new ObjectValue();
		}
		// Only the branches that fall through reach here; a null value leaves the wrapper empty.
		if (value != null)
		{
			result.__nac0169d51c961bdbe0f803bc(value);
		}
		return result;
	}
}
