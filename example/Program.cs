/*
 * Demonstrates the value holders on the console. It covers signed integer arithmetic, the unsigned
 * path selected by tag 0x10 on the right operand, the overflow tag from Multiply, widening
 * conversions, an enum view over a number, and a write made through a synchronized wrapper.
 */
using System;

public partial class DynamicCallEmitter
{
	public static void Main()
	{
		DynamicValue left = new Int32Value(-8);
		DynamicValue right = new Int32Value(2);
		Console.WriteLine("-8 + 2 = " + Int32Value.Add(left, right).ToInt32());
		Console.WriteLine("-8 >> 2 signed = " + Int32Value.ShiftRight(left, right).ToInt32());
		// The tag stays on right, so the next shift reads -8 as 0xFFFFFFF8 and prints 0x3FFFFFFE
		// rather than -2.
		right.SetTag(0x10);
		Console.WriteLine("-8 >> 2 unsigned = " + Int32Value.ShiftRight(left, right).ToInt32());
		DynamicValue big = new Int32Value(0x10000);
		DynamicValue product = Int32Value.Multiply(big, big);
		Console.WriteLine("0x10000 * 0x10000 = " + product.ToInt32() + ", overflow tag " + product.GetTag());
		Console.WriteLine("-8 as ulong = " + left.ToUInt64() + ", as long = " + left.ToInt64());
		Console.WriteLine("ulong.MaxValue as long = " + new UInt64Value(ulong.MaxValue).AsNumeric().ToInt64());
		DynamicValue day = new EnumValue(typeof(DayOfWeek), new Int32Value(5));
		Console.WriteLine("enum 5 = " + day.GetObject() + " (" + day.GetValueType() + ")");
		DynamicValue guarded = new SynchronizedValue(day);
		// The wrapper does not copy day, so the write shows up when day itself is read.
		guarded.SetObject(DayOfWeek.Sunday);
		Console.WriteLine("synchronized write = " + day.GetObject());
	}
}
