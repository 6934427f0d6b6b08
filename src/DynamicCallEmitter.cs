/*
 * Wraps single values for a dynamic evaluator: primitives, a method reference, or another value.
 * Each one is exposed through conversion overrides and GetObject/SetObject. Int32Value also has
 * static arithmetic helpers that read both operands through those conversions and return a new
 * Int32Value. Bit 0x10 in the right operand's tag selects unsigned semantics, and Multiply records
 * overflow in the result's tag. NullHolder and SynchronizedValue forward to an inner value;
 * SynchronizedValue adds a full memory barrier after reads and before writes.
 */
using System;
using System.Threading;
using System.Reflection;

public partial class DynamicCallEmitter
{
	private sealed partial class EnumValue : NumericValue
	{
		public override nuint ToUIntPtr()
		{
			// A 32-bit process narrows through ToUInt32 so the UIntPtr constructor gets a value
			// that fits the pointer size; otherwise all 64 bits are kept.
			if (IntPtr.Size == 4)
			{
				return new UIntPtr(ToUInt32());
			}
			return new UIntPtr(ToUInt64());
		}

		public override int ToInt32()
		{
			// Defers to the wrapped inner value's own Int32 conversion.
			return inner.ToInt32();
		}
	}

	private sealed class Int32Value : NumericValue
	{
		private int _value;

		public override char ToChar()
		{
			return (char)_value;
		}

		public static DynamicValue Nand(DynamicValue left, DynamicValue right)
		{
			// Uses De Morgan's rule (~a | ~b equals ~(a & b)), so 0xF0 and 0x3C give ~0x30, which
			// is 0xFFFFFFCF.
			return new Int32Value((int)(~left.ToUInt32() | ~right.ToUInt32()));
		}

		public override short ToInt16()
		{
			return (short)_value;
		}

		public static DynamicValue Modulo(DynamicValue left, DynamicValue right)
		{
			// Tag bit 0x10 on the right operand switches to unsigned remainder: for -1 % 3, the
			// signed result is -1 but the unsigned one is 4294967295 % 3 = 0. A zero divisor
			// throws DivideByZeroException on either path.
			if ((right.GetTag() & 0x10) > 0)
			{
				return new Int32Value((int)(left.ToUInt32() % right.ToUInt32()));
			}
			return new Int32Value(left.ToInt32() % right.ToInt32());
		}

		public override void SetObject(object value)
		{
			_value = Convert.ToInt32(value);
		}

		public override int ToInt32()
		{
			return _value;
		}

		public static DynamicValue Add(DynamicValue left, DynamicValue right)
		{
			// Two's-complement addition gives the same bits whether the operands are signed or
			// unsigned, so no tag check is needed and overflow just wraps.
			return new Int32Value((int)(left.ToUInt32() + right.ToUInt32()));
		}

		public override float ToSingle()
		{
			return _value;
		}

		public override uint ToUInt32()
		{
			return (uint)_value;
		}

		public static DynamicValue ShiftLeft(DynamicValue left, DynamicValue right)
		{
			// Only the low five bits of the count are used, so a count of 33 shifts by 1.
			return new Int32Value(left.ToInt32() << (right.ToInt32() & 31));
		}

		public override byte ToByte()
		{
			return (byte)_value;
		}

		public static DynamicValue Divide(DynamicValue left, DynamicValue right)
		{
			// Same unsigned/signed split as Modulo: -8 / 2 gives -4 signed, but 0xFFFFFFF8 / 2 is
			// 0x7FFFFFFC unsigned.
			if ((right.GetTag() & 0x10) > 0)
			{
				return new Int32Value((int)(left.ToUInt32() / right.ToUInt32()));
			}
			return new Int32Value(left.ToInt32() / right.ToInt32());
		}

		public override double ToDouble()
		{
			return _value;
		}

		public static DynamicValue Wrap(DynamicValue left)
		{
			return new Int32Value(left.ToInt32());
		}

		public static DynamicValue ShiftRight(DynamicValue left, DynamicValue right)
		{
			if ((right.GetTag() & 0x10) > 0)
			{
				// The unsigned path shifts in zeros while the signed path copies the sign bit: -8
				// >> 1 gives 0x7FFFFFFC here but -4 below.
				return new Int32Value((int)(left.ToUInt32() >> (right.ToInt32() & 31)));
			}
			return new Int32Value(left.ToInt32() >> (right.ToInt32() & 31));
		}

		public override bool ToBoolean()
		{
			return _value != 0;
		}

		public override ulong ToUInt64()
		{
			// Casting to uint first zero-extends, so -1 becomes 4294967295, unlike ToInt64, which
			// sign-extends to -1.
			return (uint)_value;
		}

		public static DynamicValue Compare(DynamicValue left, DynamicValue right)
		{
			// The result encodes 8 for equal, 64 for left below right, and 0 for left above right.
			// For 3 and 5 it gives 64. With the unsigned tag, -1 against 5 gives 0, because
			// 0xFFFFFFFF is the larger value.
			int flags = 0;
			if ((right.GetTag() & 0x10) > 0)
			{
				uint leftValue = left.ToUInt32();
				uint rightValue = right.ToUInt32();
				if (leftValue == rightValue)
				{
					flags |= 8;
				}
				else if (leftValue < rightValue)
				{
					flags |= 64;
				}
			}
			else
			{
				int leftValue = left.ToInt32();
				int rightValue = right.ToInt32();
				if (leftValue == rightValue)
				{
					flags |= 8;
				}
				else if (leftValue < rightValue)
				{
					flags |= 64;
				}
			}
			return new Int32Value(flags);
		}

		public static DynamicValue Nor(DynamicValue left, DynamicValue right)
		{
			// Equals ~(a | b); it is nonzero only where both operands have a clear bit.
			return new Int32Value((int)(~left.ToUInt32() & ~right.ToUInt32()));
		}

		public override Type GetValueType()
		{
			return typeof(int);
		}

		public static DynamicValue Multiply(DynamicValue left, DynamicValue right)
		{
			if ((right.GetTag() & 0x10) > 0)
			{
				// The product is formed in 64 bits so overflow is visible: 65536 * 65536 =
				// 0x100000000 truncates to 0, and the result is tagged 32.
				ulong product = (ulong)left.ToUInt32() * right.ToUInt32();
				Int32Value result = new Int32Value((int)product);
				if (product != (uint)product)
				{
					result.SetTag(32);
				}
				return result;
			}
			// Signed overflow gets tag 2 instead: 50000 * 50000 = 2500000000 exceeds int range,
			// truncates to -1794967296, and is tagged 2.
			long product2 = (long)left.ToInt32() * right.ToInt32();
			Int32Value result2 = new Int32Value((int)product2);
			if (product2 != (int)product2)
			{
				result2.SetTag(2);
			}
			return result2;
		}

		public override nint ToIntPtr()
		{
			return new IntPtr(_value);
		}

		public override long ToInt64()
		{
			return _value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)_value;
		}

		public override nuint ToUIntPtr()
		{
			// Zero-extends like ToUInt64, so -1 gives 0xFFFFFFFF even on 64-bit.
			return new UIntPtr((uint)_value);
		}

		public override DynamicValue Clone()
		{
			// The tag is copied along with the value so unsigned and overflow markers survive
			// cloning.
			Int32Value result = new Int32Value(_value);
			result.SetTag(GetTag());
			return result;
		}

		public override object GetObject()
		{
			return _value;
		}

		public override ushort ToUInt16()
		{
			return (ushort)_value;
		}

		public Int32Value(int value)
		{
			_value = value;
		}
	}

	/// <summary>
	/// Holds a 64-bit unsigned value; the narrowing conversions keep only the low bits, so
	/// 0x1_0000_0005 converts to 5 as an Int32.
	/// </summary>
	private sealed class UInt64Value : DynamicValue
	{
		private ulong value;

		public override void SetObject(object newValue)
		{
			this.value = Convert.ToUInt64(newValue);
		}

		public override ushort ToUInt16()
		{
			return (ushort)value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public override DynamicValue Clone()
		{
			return new UInt64Value(value);
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public override int ToInt32()
		{
			return (int)value;
		}

		public override ulong ToUInt64()
		{
			return value;
		}

		public override NumericValue AsNumeric()
		{
			// Reinterprets the bits as signed, so ulong.MaxValue becomes an Int64Value of -1.
			return new Int64Value(ToInt64());
		}

		public override uint ToUInt32()
		{
			return (uint)value;
		}

		public override object GetObject()
		{
			return value;
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public static DynamicValue WrapAsInt64(DynamicValue source)
		{
			// Any source is read as ulong and its bits kept as long, so values above long.MaxValue
			// turn negative.
			return new Int64Value((long)source.ToUInt64());
		}

		public override long ToInt64()
		{
			return (long)value;
		}

		public UInt64Value(ulong value)
		{
			this.value = value;
		}
	}

	private sealed class BoolValue : DynamicValue
	{
		private bool value;

		/// <summary>
		/// Maps true to 1 and false to 0; AsNumeric relies on this to turn booleans into
		/// Int32Value.
		/// </summary>
		public override int ToInt32()
		{
			if (!value)
			{
				return 0;
			}
			return 1;
		}

		public override NumericValue AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override DynamicValue Clone()
		{
			return new BoolValue(value);
		}

		public override void SetObject(object newValue)
		{
			value = Convert.ToBoolean(newValue);
		}

		public override object GetObject()
		{
			return value;
		}

		public override Type GetValueType()
		{
			return typeof(bool);
		}

		public BoolValue(bool value)
		{
			this.value = value;
		}
	}

	private sealed class MethodCall : NumericValue
	{
		private MethodBase method;

		public override nint ToIntPtr()
		{
			// Resolves the native entry point through the method's runtime handle, so method must
			// be non-null here.
			return method.MethodHandle.GetFunctionPointer();
		}

		public override void SetObject(object value)
		{
			this.method = (MethodBase)value;
		}

		public override DynamicValue Clone()
		{
			return new MethodCall(method);
		}

		public override object GetObject()
		{
			return method;
		}

		public MethodCall(MethodBase method)
		{
			this.method = method;
		}
	}

	private sealed partial class MethodSignature
	{
		private Type ResolvedType;

		private Type[] ParameterTypes;

		private uint Token;

		private ElementKind ElementType;

		public MethodSignature()
		{
		}
	}

	private sealed class UInt16Value : DynamicValue
	{
		/// <summary>
		/// Narrower conversions keep the low bits: 0xFF80 converts to 128 as a byte and -128 as an
		/// sbyte, while Int32 and UInt32 zero-extend.
		/// </summary>
		private ushort value;

		public override ushort ToUInt16()
		{
			return value;
		}

		public override uint ToUInt32()
		{
			return value;
		}

		public override object GetObject()
		{
			return value;
		}

		public override void SetObject(object newValue)
		{
			this.value = Convert.ToUInt16(newValue);
		}

		public override DynamicValue Clone()
		{
			return new UInt16Value(value);
		}

		public override int ToInt32()
		{
			return value;
		}

		public override sbyte ToSByte()
		{
			return (sbyte)value;
		}

		public override NumericValue AsNumeric()
		{
			return new Int32Value(ToInt32());
		}

		public override byte ToByte()
		{
			return (byte)value;
		}

		public override short ToInt16()
		{
			return (short)value;
		}

		public UInt16Value(ushort value)
		{
			this.value = value;
		}
	}

	private sealed class NullHolder : MemberAccessor
	{
		/// <summary>
		/// Every shown override forwards to this value, so it must be set before any of them is
		/// called.
		/// </summary>
		private DynamicValue innerValue;

		public override DynamicValue Clone()
		{
			return new NullHolder(innerValue);
		}

		public override Type GetValueType()
		{
			return innerValue.GetValueType();
		}

		public override void SetObject(object value)
		{
			innerValue.SetObject(value);
		}

		public override void WriteField(FieldInfo field, object value)
		{
			innerValue.WriteField(field, value);
		}

		public override object GetObject()
		{
			return innerValue.GetObject();
		}

		public override object ReadField(FieldInfo field)
		{
			return innerValue.ReadField(field);
		}

		public NullHolder(DynamicValue innerValue)
		{
			this.innerValue = innerValue;
		}
	}

	/// <summary>
	/// Reads take the inner value first and then issue a full fence, so later memory accesses
	/// cannot move ahead of the read. Writes fence first so earlier accesses cannot move past them.
	/// GetValueType reads only type information and has no barrier.
	/// </summary>
	private sealed class SynchronizedValue : NumericValue
	{
		private DynamicValue innerValue;

		public override int ToInt32()
		{
			int result = innerValue.ToInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override uint ToUInt32()
		{
			uint result = innerValue.ToUInt32();
			Thread.MemoryBarrier();
			return result;
		}

		public override object ReadField(FieldInfo field)
		{
			object result = innerValue.ReadField(field);
			Thread.MemoryBarrier();
			return result;
		}

		public override bool IsNotNull()
		{
			bool result = innerValue.IsNotNull();
			Thread.MemoryBarrier();
			return result;
		}

		public override byte ToByte()
		{
			byte result = innerValue.ToByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override long ToInt64()
		{
			long result = innerValue.ToInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override float ToSingle()
		{
			float result = innerValue.ToSingle();
			Thread.MemoryBarrier();
			return result;
		}

		public override double ToDouble()
		{
			double result = innerValue.ToDouble();
			Thread.MemoryBarrier();
			return result;
		}

		public override bool ToBoolean()
		{
			bool result = innerValue.ToBoolean();
			Thread.MemoryBarrier();
			return result;
		}

		public override void WriteField(FieldInfo field, object value)
		{
			// The barrier comes before the write here, mirroring the reads, so prior loads and
			// stores complete before the field changes.
			Thread.MemoryBarrier();
			innerValue.WriteField(field, value);
		}

		public override void SetObject(object value)
		{
			Thread.MemoryBarrier();
			innerValue.SetObject(value);
		}

		public override short ToInt16()
		{
			short result = innerValue.ToInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public override object GetObject()
		{
			object result = innerValue.GetObject();
			Thread.MemoryBarrier();
			return result;
		}

		public override Type GetValueType()
		{
			return innerValue.GetValueType();
		}

		public override DynamicValue Clone()
		{
			// Cloning is refused with InvalidOperationException rather than producing a copy of
			// the wrapper.
			throw new InvalidOperationException();
		}

		public override sbyte ToSByte()
		{
			sbyte result = innerValue.ToSByte();
			Thread.MemoryBarrier();
			return result;
		}

		public override ulong ToUInt64()
		{
			ulong result = innerValue.ToUInt64();
			Thread.MemoryBarrier();
			return result;
		}

		public override ushort ToUInt16()
		{
			ushort result = innerValue.ToUInt16();
			Thread.MemoryBarrier();
			return result;
		}

		public SynchronizedValue(DynamicValue innerValue)
		{
			this.innerValue = innerValue;
		}
	}
}
