/*
 * Defines the value holders. The abstract base stores an integer tag and derives every primitive
 * conversion from its boxed object through Convert. A holder therefore has to supply only
 * GetObject, SetObject and Clone, and can override the conversions it handles more directly. A
 * numeric holder is its own numeric view, while any other holder gets a new Int64Value from
 * AsNumeric. The enum holder keeps its number in another holder and boxes it as the enum type only
 * when it is read.
 */
using System;
using System.Reflection;

public partial class DynamicCallEmitter
{
	/// <summary>
	/// Base of every value. A member that a class does not override works from GetObject(), so a
	/// class that only boxes its value still converts.
	/// </summary>
	private abstract class DynamicValue
	{
		/// <summary>
		/// The base class only stores and returns the tag; the callers and operators give it a
		/// meaning.
		/// </summary>
		private int tag;

		public int GetTag()
		{
			return tag;
		}

		public void SetTag(int tag)
		{
			this.tag = tag;
		}

		public abstract object GetObject();

		public abstract void SetObject(object value);

		public abstract DynamicValue Clone();

		public virtual bool ToBoolean()
		{
			return Convert.ToBoolean(GetObject());
		}

		/// <summary>
		/// The truth test for references: true when there is an object.
		/// </summary>
		public virtual bool IsNotNull()
		{
			return GetObject() != null;
		}

		public virtual char ToChar()
		{
			return Convert.ToChar(GetObject());
		}

		public virtual sbyte ToSByte()
		{
			return Convert.ToSByte(GetObject());
		}

		public virtual byte ToByte()
		{
			return Convert.ToByte(GetObject());
		}

		public virtual short ToInt16()
		{
			return Convert.ToInt16(GetObject());
		}

		public virtual ushort ToUInt16()
		{
			return Convert.ToUInt16(GetObject());
		}

		public virtual int ToInt32()
		{
			return Convert.ToInt32(GetObject());
		}

		public virtual uint ToUInt32()
		{
			return Convert.ToUInt32(GetObject());
		}

		public virtual long ToInt64()
		{
			return Convert.ToInt64(GetObject());
		}

		public virtual ulong ToUInt64()
		{
			return Convert.ToUInt64(GetObject());
		}

		public virtual float ToSingle()
		{
			return Convert.ToSingle(GetObject());
		}

		public virtual double ToDouble()
		{
			return Convert.ToDouble(GetObject());
		}

		public virtual nint ToIntPtr()
		{
			// The long goes through the IntPtr constructor, which throws OverflowException in a
			// 32-bit process when the value is beyond the pointer range.
			return new IntPtr(ToInt64());
		}

		public virtual nuint ToUIntPtr()
		{
			return new UIntPtr(ToUInt64());
		}

		public virtual Type GetValueType()
		{
			return GetObject().GetType();
		}

		public virtual object ReadField(FieldInfo field)
		{
			return field.GetValue(GetObject());
		}

		/// <summary>
		/// A boxed struct is a copy, so after the write it is stored back with SetObject.
		/// </summary>
		public virtual void WriteField(FieldInfo field, object value)
		{
			object target = GetObject();
			// For a reference type, SetValue changes the object itself, so no write-back is
			// needed.
			field.SetValue(target, value);
			if (target.GetType().IsValueType)
			{
				SetObject(target);
			}
		}

		public virtual NumericValue AsNumeric()
		{
			// The result is a fresh copy, so writes made through it do not reach this holder.
			return new Int64Value(ToInt64());
		}
	}

	private abstract class NumericValue : DynamicValue
	{
		public override NumericValue AsNumeric()
		{
			// No copy is made, so writes made through the result change this value.
			return this;
		}
	}

	private abstract class MemberAccessor : DynamicValue
	{
	}

	private sealed class Int64Value : NumericValue
	{
		private long value;

		public override object GetObject()
		{
			return value;
		}

		public override void SetObject(object newValue)
		{
			// Convert.ToInt64 turns null into 0 and throws for a value outside the long range.
			this.value = Convert.ToInt64(newValue);
		}

		public override DynamicValue Clone()
		{
			return new Int64Value(value);
		}

		public Int64Value(long value)
		{
			this.value = value;
		}
	}

	private enum ElementKind
	{
	}

	private sealed partial class EnumValue : NumericValue
	{
		/// <summary>
		/// This must be an enum type, or Enum.ToObject throws ArgumentException.
		/// </summary>
		private Type type;

		private DynamicValue inner;

		public override object GetObject()
		{
			// Enum.ToObject accepts the boxed number of any integral type, so a number 5 under
			// DayOfWeek comes back as DayOfWeek.Friday.
			return Enum.ToObject(type, inner.GetObject());
		}

		public override void SetObject(object value)
		{
			// Writes go straight to inner, so anyone else holding inner sees the change.
			inner.SetObject(value);
		}

		public override DynamicValue Clone()
		{
			// Inner is cloned too, so the copy and the original no longer share a number.
			return new EnumValue(type, inner.Clone());
		}

		public override uint ToUInt32()
		{
			return inner.ToUInt32();
		}

		public override ulong ToUInt64()
		{
			return inner.ToUInt64();
		}

		public EnumValue(Type type, DynamicValue inner)
		{
			this.type = type;
			this.inner = inner;
		}
	}
}
