/*
 * Tests the wrapping holders. The synchronized wrapper and the null holder must pass reads,
 * conversions and field access through to an enum value so that writes reach the shared number,
 * and a method-call value must expose its method and native entry point.
 */
using System;
using System.Reflection;
using Xunit;

public partial class DynamicCallEmitter
{
	public class HolderTests
	{
		/// <summary>
		/// value__ is the instance field that holds an enum's underlying number, so writing it
		/// changes the number the enum shows.
		/// </summary>
		private static readonly FieldInfo EnumNumber = typeof(DayOfWeek).GetField("value__");

		[Fact]
		public void SynchronizedValueReadsAndWritesTheGuardedValue()
		{
			DynamicValue number = new Int32Value(1);
			DynamicValue guarded = new SynchronizedValue(new EnumValue(typeof(DayOfWeek), number));
			Assert.Equal(1L, guarded.ToInt64());
			Assert.Equal(1d, guarded.ToDouble());
			Assert.Equal(DayOfWeek.Monday, guarded.GetObject());
			Assert.Equal(1, guarded.ReadField(EnumNumber));
			// The write goes through the wrapper and the enum holder down to number, so number
			// reads 3 afterwards.
			guarded.WriteField(EnumNumber, 3);
			Assert.Equal(3, number.ToInt32());
			guarded.SetObject(DayOfWeek.Friday);
			Assert.Equal(5, guarded.ToInt32());
			Assert.Throws<InvalidOperationException>(() => guarded.Clone());
		}

		[Fact]
		public void NullHolderForwardsFieldAccessToTheWrappedValue()
		{
			DynamicValue number = new Int32Value(1);
			DynamicValue holder = new NullHolder(new EnumValue(typeof(DayOfWeek), number));
			Assert.Equal(1, holder.ReadField(EnumNumber));
			holder.WriteField(EnumNumber, 4);
			Assert.Equal(4, number.ToInt32());
			Assert.Equal(DayOfWeek.Thursday, holder.GetObject());
			Assert.Equal(typeof(DayOfWeek), holder.GetValueType());
			// The clone is expected to share number, so writing Tuesday through it changes the
			// original to 2.
			holder.Clone().SetObject(DayOfWeek.Tuesday);
			Assert.Equal(2, number.ToInt32());
		}

		[Fact]
		public void MethodCallGivesTheEntryPoint()
		{
			MethodBase method = typeof(Math).GetMethod("Abs", new[] { typeof(int) });
			DynamicValue call = new MethodCall(method);
			Assert.Equal(method.MethodHandle.GetFunctionPointer(), call.ToIntPtr());
			Assert.Same(method, call.GetObject());
			Assert.Throws<InvalidCastException>(() => call.SetObject("Abs"));
		}
	}
}
