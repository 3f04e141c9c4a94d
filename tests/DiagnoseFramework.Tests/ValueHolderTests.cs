using System;
using Xunit;

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// The conversion rules of the virtual machine's value holders, and the holders CreateValue
    /// gives its callers.
    /// </summary>
    public class ValueHolderTests
    {
        private static Int32Value Int(int number)
        {
            var value = new Int32Value();
            value.SetInt32(number);
            return value;
        }

        private static ObjectValue Object(object content)
        {
            var value = new ObjectValue();
            value.SetObject(content);
            return value;
        }

        [Fact]
        public void NarrowingKeepsLowBitsWhileConvertPathsThrow()
        {
            // Only the low 16 bits survive: 65601 is 0x10041, leaving 0x41, which is 'A'.
            Assert.Equal('A', new CharValue().CopyFrom(Int(65601)).GetValue());
            Assert.Equal(uint.MaxValue, new UIntValue().CopyFrom(Int(-1)).GetValue());
            var unsigned = new UIntValue();
            unsigned.SetValue(-1);
            Assert.Equal(uint.MaxValue, unsigned.GetNumber());
            Assert.Equal(6u, new UIntValue().CopyFrom(ValueFactory.CreateValue(DayOfWeek.Saturday, null)).GetValue());
            // Boxed values take the checked conversion path, so -1 overflows instead of wrapping.
            Assert.Throws<OverflowException>(() => new UIntValue().CopyFrom(Object(-1L)));
            // Only the low 8 bits survive: 300 - 256 = 44.
            Assert.Equal((byte)44, new ByteValue().CopyFrom(Int(300)).GetValue());
        }

        [Fact]
        public void NativeUIntWidensNegativeInt32To64Bits()
        {
            // The value is sign-extended rather than zero-extended. UIntPtr only holds
            // ulong.MaxValue in a 64-bit process.
            Assert.Equal(new UIntPtr(ulong.MaxValue), new NativeUIntValue().CopyFrom(Int(-1)).GetValue());
        }

        [Fact]
        public void TextRefusesNonString()
        {
            Assert.Throws<InvalidCastException>(() => new TextValue().SetValue(5));
            Assert.Throws<InvalidCastException>(() => new TextValue().CopyFrom(Object(5)));
            Assert.Equal("five", new TextValue().CopyFrom(Object("five")).GetValue());
        }

        [Fact]
        public void ValueTypeIsOverwrittenBeforeUnsupportedKindThrows()
        {
            var source = ValueFactory.CreateValue("text", null);
            var target = ValueFactory.CreateValue(1, typeof(int));

            // The failed copy still leaves the target changed, because the type is replaced before
            // the kind check throws.
            Assert.Throws<ArgumentOutOfRangeException>(() => target.CopyFrom(source));
            Assert.Equal(typeof(string), target.GetValueType());
            Assert.Throws<ArgumentOutOfRangeException>(() => new ArrayValue().CopyFrom(Int(1)));
        }

        [Fact]
        public void BooleansConvertAsNumbers()
        {
            var flag = new BoolValue();
            flag.SetBool(true);
            Assert.Equal(1u, new UIntValue().CopyFrom(flag).GetValue());
            // Any nonzero number becomes true.
            Assert.Equal(true, new BoolItem().CopyFrom(Int(2)).GetValue());
            Assert.Equal(false, new BoolValue().CopyFrom(Int(0)).GetValue());
        }

        [Fact]
        public void EnumHolderTurnsNumbersIntoMembersOfItsType()
        {
            var day = ValueFactory.CreateValue(null, typeof(DayOfWeek));
            Assert.Equal(DayOfWeek.Friday, day.CopyFrom(Int(5)).GetValue());
            Assert.Equal(DayOfWeek.Monday, ValueFactory.CreateValue(1, typeof(DayOfWeek)).GetValue());
        }

        [Fact]
        public void ByRefEntriesAreEmptyAndShareTheirTarget()
        {
            var local = new LocalValue();
            local.SetReferencedValue(Int(3));
            var copy = (LocalValue)local.Clone();
            copy.SetValue(9);

            // A by-ref entry reports empty even while it points at a value. Its clone shares the
            // target, so writing 9 through the copy shows through the original.
            Assert.True(local.IsEmpty());
            Assert.True(new ArrayIndexValue().IsEmpty());
            Assert.Equal(9, local.GetValue());
            Assert.Throws<ArgumentOutOfRangeException>(() => new Int32Value().CopyFrom(local));
        }

        [Fact]
        public void CreateValueGivesTheHolderEachCallerExpects()
        {
            Assert.Equal(ulong.MaxValue, (ulong)ValueFactory.CreateValue(-1L, typeof(ulong)).GetValue());
            Assert.Equal(-1L, (long)ValueFactory.CreateValue(-1L, typeof(long)).GetValue());
            Assert.Equal(uint.MaxValue, (uint)ValueFactory.CreateValue(-1, typeof(uint)).GetValue());
            Assert.Equal(7, (int)ValueFactory.CreateValue((short)7, typeof(int)).GetValue());
            Assert.IsType<Int32Value>(ValueFactory.CreateValue(7, null));
            Assert.IsType<TextValue>(ValueFactory.CreateValue("a", null));
            Assert.IsType<ArrayValue>(ValueFactory.CreateValue(new int[1], null));
            Assert.IsType<IntPtrValue>(ValueFactory.CreateValue(null, typeof(IntPtr)));
            Assert.Equal(ValueKind.NativeInt, ValueFactory.CreateValue(IntPtr.Zero, null).GetKind());
            var other = ValueFactory.CreateValue(new Version(1, 2), null);
            Assert.IsType<ObjectValue>(other);
            Assert.Equal(typeof(Version), other.GetValueType());
            Assert.Null(ValueFactory.CreateValue(null, typeof(string)).GetValue());
        }
    }
}
