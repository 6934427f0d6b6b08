/*
 * Checks the 32-bit operators on the signed path and on the unsigned path chosen by tag 0x10 on
 * the right operand. It also covers Multiply's overflow tags, division errors, width and kind
 * conversions, the unsigned 64-bit holder, boxing and cloning, and the enum holder.
 */
using System;
using Xunit;

public partial class DynamicCallEmitter
{
	public class ValueTests
	{
		/// <summary>
		/// The operators read this tag only from the right operand.
		/// </summary>
		private static DynamicValue Unsigned(int value)
		{
			DynamicValue result = new Int32Value(value);
			result.SetTag(0x10);
			return result;
		}

		[Fact]
		public void Int32OperatorsOnTheSignedPath()
		{
			DynamicValue a = new Int32Value(-7);
			DynamicValue b = new Int32Value(2);
			Assert.Equal(-5, Int32Value.Add(a, b).ToInt32());
			Assert.Equal(-14, Int32Value.Multiply(a, b).ToInt32());
			// Division truncates toward zero, so -7 / 2 is -3 and -7 % 2 is -1, the remainder
			// taking the dividend's sign.
			Assert.Equal(-3, Int32Value.Divide(a, b).ToInt32());
			Assert.Equal(-1, Int32Value.Modulo(a, b).ToInt32());
			Assert.Equal(-7, Int32Value.Wrap(a).ToInt32());
			Assert.Equal(~(-7 & 2), Int32Value.Nand(a, b).ToInt32());
			Assert.Equal(~(-7 | 2), Int32Value.Nor(a, b).ToInt32());
			Assert.Equal(-28, Int32Value.ShiftLeft(a, b).ToInt32());
			// The signed shift keeps the sign bit: 0xFFFFFFF9 >> 2 is 0xFFFFFFFE, which is -2.
			Assert.Equal(-2, Int32Value.ShiftRight(a, b).ToInt32());
			// The expected result is 64 when the left operand is smaller, 8 when the two are equal
			// and 0 when the left is larger.
			Assert.Equal(64, Int32Value.Compare(a, b).ToInt32());
			Assert.Equal(8, Int32Value.Compare(b, b).ToInt32());
			Assert.Equal(0, Int32Value.Compare(b, a).ToInt32());
		}

		[Fact]
		public void UnsignedTagOnTheRightOperandSelectsTheUnsignedPath()
		{
			DynamicValue a = new Int32Value(-8);
			// Read as unsigned, -8 is 0xFFFFFFF8, so shifting by 1 or dividing by 2 gives
			// 0x7FFFFFFC, and 4294967288 % 5 is 3.
			Assert.Equal(0x7FFFFFFC, Int32Value.ShiftRight(a, Unsigned(1)).ToInt32());
			Assert.Equal(0x7FFFFFFC, Int32Value.Divide(a, Unsigned(2)).ToInt32());
			Assert.Equal(3, Int32Value.Modulo(a, Unsigned(5)).ToInt32());
			// Unsigned, 0xFFFFFFF8 is larger than 1, which gives the same 0 as the signed larger
			// case.
			Assert.Equal(0, Int32Value.Compare(a, Unsigned(1)).ToInt32());
			Assert.Equal(64, Int32Value.Compare(Unsigned(1), Unsigned(-8)).ToInt32());
		}

		[Fact]
		public void MultiplyTagsOverflowByPath()
		{
			DynamicValue big = new Int32Value(0x10000);
			// 0x10000 squared is 2^32, which wraps to 0 on both paths; only the tag tells the
			// overflow apart, 2 on the signed path and 32 on the unsigned path.
			DynamicValue signed = Int32Value.Multiply(big, big);
			DynamicValue unsigned = Int32Value.Multiply(big, Unsigned(0x10000));
			Assert.Equal(0, signed.ToInt32());
			Assert.Equal(2, signed.GetTag());
			Assert.Equal(0, unsigned.ToInt32());
			Assert.Equal(32, unsigned.GetTag());
			// 0x10000 * 0xFFFF is 0xFFFF0000 and fits in 32 unsigned bits; -0x10000 * 0x10000 is
			// -2^32, which is outside the signed range.
			Assert.Equal(0, Int32Value.Multiply(big, Unsigned(0xFFFF)).GetTag());
			Assert.Equal(2, Int32Value.Multiply(new Int32Value(-0x10000), big).GetTag());
		}

		[Fact]
		public void DivisionErrors()
		{
			DynamicValue zero = new Int32Value(0);
			DynamicValue min = new Int32Value(int.MinValue);
			Assert.Throws<DivideByZeroException>(() => Int32Value.Divide(min, zero));
			Assert.Throws<DivideByZeroException>(() => Int32Value.Divide(min, Unsigned(0)));
			Assert.Throws<DivideByZeroException>(() => Int32Value.Modulo(min, zero));
			Assert.Throws<DivideByZeroException>(() => Int32Value.Modulo(min, Unsigned(0)));
			Assert.Throws<OverflowException>(() => Int32Value.Divide(min, new Int32Value(-1)));
		}

		[Fact]
		public void ConversionsBetweenWidthsAndKinds()
		{
			DynamicValue v = new Int32Value(-1);
			Assert.Equal(-1L, v.ToInt64());
			// Unsigned widening zero-extends -1 to 0xFFFFFFFF while signed widening keeps -1; the
			// narrower types take the low bits.
			Assert.Equal(0xFFFFFFFFUL, v.ToUInt64());
			Assert.Equal((nint)(-1), v.ToIntPtr());
			Assert.Equal((nuint)0xFFFFFFFFU, v.ToUIntPtr());
			Assert.Equal(uint.MaxValue, v.ToUInt32());
			Assert.Equal((short)-1, v.ToInt16());
			Assert.Equal(ushort.MaxValue, v.ToUInt16());
			Assert.Equal((sbyte)-1, v.ToSByte());
			Assert.Equal(byte.MaxValue, v.ToByte());
			Assert.Equal('\uFFFF', v.ToChar());
			Assert.Equal(-1f, v.ToSingle());
			Assert.Equal(-1d, v.ToDouble());
			Assert.True(v.ToBoolean());
			DynamicValue flag = new BoolValue(true);
			Assert.True(flag.ToBoolean());
			Assert.Equal(1L, flag.ToInt64());
			Assert.Equal(1, Assert.IsType<Int32Value>(flag.AsNumeric()).ToInt32());
			DynamicValue word = new UInt16Value(ushort.MaxValue);
			Assert.Equal(65535L, word.ToInt64());
			Assert.Equal((short)-1, word.ToInt16());
			Assert.Equal(typeof(ushort), word.GetValueType());
			Assert.Equal(65535, Assert.IsType<Int32Value>(word.AsNumeric()).ToInt32());
		}

		[Fact]
		public void UInt64ValuesReinterpretAsSigned()
		{
			DynamicValue v = new UInt64Value(ulong.MaxValue);
			// Converted to double, ulong.MaxValue keeps its magnitude, about 2^64, but the signed
			// 32-bit and 64-bit reads give -1.
			Assert.Equal(1.8446744073709552E19, v.ToDouble());
			Assert.Equal(typeof(ulong), v.GetValueType());
			Assert.Equal(uint.MaxValue, v.ToUInt32());
			Assert.Equal(-1, v.ToInt32());
			Assert.Equal(-1L, Assert.IsType<Int64Value>(v.AsNumeric()).ToInt64());
			DynamicValue wrapped = UInt64Value.WrapAsInt64(v);
			Assert.Equal(-1L, wrapped.GetObject());
			Assert.Equal(typeof(long), wrapped.GetValueType());
		}

		[Fact]
		public void BoxingAndCopying()
		{
			DynamicValue v = new Int32Value(3);
			Assert.Equal(3, v.GetObject());
			// A long in the int range is accepted; later, null reads back as 0 and long.MaxValue
			// throws OverflowException.
			v.SetObject(42L);
			Assert.Equal(42, v.ToInt32());
			v.SetTag(0x10);
			DynamicValue copy = v.Clone();
			v.SetObject(null);
			Assert.Equal(0, v.ToInt32());
			Assert.Equal(42, copy.ToInt32());
			Assert.Equal(0x10, copy.GetTag());
			Assert.Throws<OverflowException>(() => v.SetObject(long.MaxValue));
		}

		[Fact]
		public void EnumValueOfARealMember()
		{
			DynamicValue day = new EnumValue(typeof(DayOfWeek), new Int32Value(5));
			Assert.Equal(5, day.ToInt32());
			Assert.Equal((nuint)5, day.ToUIntPtr());
			Assert.Equal(DayOfWeek.Friday, day.GetObject());
			Assert.Equal(typeof(DayOfWeek), day.GetValueType());
			// The write lands in the inner number and Clone copies that number, so the clone reads
			// Monday.
			day.SetObject(DayOfWeek.Monday);
			Assert.Equal(DayOfWeek.Monday, day.Clone().GetObject());
		}
	}
}
