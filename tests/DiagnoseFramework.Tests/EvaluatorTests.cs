using System;
using System.Collections.Generic;
using Xunit;

namespace DiagnoseFramework.Tests
{
    /// <summary>
    /// ILEvaluator.Execute runs encoded methods: arithmetic and branches, calls, by-ref
    /// arguments, exception clauses and checked operations.
    /// </summary>
    public class EvaluatorTests
    {
        /// <summary>
        /// Shared by every test that calls Record through an encoded method, and each such test
        /// clears it first. xUnit runs the tests of one class one at a time, so the clears do not
        /// race.
        /// </summary>
        private static readonly List<int> Steps = new List<int>();

        /// <summary>
        /// Public and static so that a field entry naming it with isStatic true can load it.
        /// LoadsStaticFieldByName expects 5.
        /// </summary>
        public static int Seed = 5;

        /// <summary>
        /// Friday is 5 as an int, so AddsIntEnumToLong expects 10 + 5 = 15 as a long.
        /// </summary>
        public static DayOfWeek Day = DayOfWeek.Friday;

        /// <summary>
        /// Reached through an encoded by-ref argument with 21, after which the caller's array must
        /// hold 42.
        /// </summary>
        public static void Twice(ref int value)
        {
            value *= 2;
        }

        public static void Record(int step)
        {
            Steps.Add(step);
        }

        /// <summary>
        /// 0 throws ArgumentException, 1 its subclass ArgumentNullException, 2 an
        /// InvalidOperationException; any other kind returns.
        /// </summary>
        public static void Fail(int kind)
        {
            switch (kind)
            {
                case 0:
                    throw new ArgumentException();
                case 1:
                    throw new ArgumentNullException();
                case 2:
                    throw new InvalidOperationException();
            }
        }

        private static object Run(MethodStream stream, string name, params object[] arguments)
        {
            return new ILEvaluator().Execute(stream.Source, name, arguments, null, null);
        }

        [Fact]
        public void ShiftsNegatesComparesAndReturnsDeclaredType()
        {
            var stream = new MethodStream();
            // For 3: 3 << 2 = 12, negated to -12, kept by Duplicate, and less than 0, so -12 is
            // returned. For -3 the result is 12, which is not less, so Pop drops it and 99 is
            // returned. Both come back as long, the declared return type.
            var code = new Code()
                .Op(Op.LoadFirstArgument).Op(Op.LoadTwo).Op(Op.ShiftLeft).Op(Op.Negate)
                .Op(Op.Duplicate).Op(Op.Push, 0).Jump(Op.BranchIfLess, "negative")
                .Op(Op.Pop).Op(Op.Push, 99).Op(Op.Stop)
                .Label("negative").Op(Op.Stop);
            var name = stream.Define(typeof(long), new[] { typeof(int) }, code);

            Assert.Equal(-12L, Run(stream, name, 3));
            Assert.Equal(99L, Run(stream, name, -3));
        }

        [Fact]
        public void CallReachesConstructor()
        {
            var stream = new MethodStream();
            var constructor = stream.Method(typeof(Version), ".ctor", false, typeof(int), typeof(int));
            // Calling a non-static constructor entry leaves the new Version(1, 2) on the stack as
            // the result.
            var code = new Code().Op(Op.Push, 1).Op(Op.Push, 2).Op(Op.Call, constructor).Op(Op.Stop);
            var name = stream.Define(typeof(Version), Type.EmptyTypes, code);

            Assert.Equal(new Version(1, 2), Run(stream, name));
        }

        [Fact]
        public void CallPushesResultOfReturnTypeAndNothingForVoid()
        {
            var stream = new MethodStream();
            var record = stream.Method(typeof(EvaluatorTests), nameof(Record), true, typeof(int));
            var abs = stream.Method(typeof(Math), nameof(Math.Abs), true, typeof(int));
            // Record is void and pushes nothing, so 2 stays under Math.Abs(-3) = 3 and Add gives
            // 5.
            var code = new Code().Op(Op.Push, 2).Op(Op.Push, 7).Op(Op.Call, record).Op(Op.Push, -3).Op(Op.Call, abs).Op(Op.Add).Op(Op.Stop);
            var name = stream.Define(typeof(int), Type.EmptyTypes, code);

            Steps.Clear();
            Assert.Equal(5, Run(stream, name));
            Assert.Equal(new[] { 7 }, Steps);
        }

        [Fact]
        public void LoadsStaticFieldByName()
        {
            var stream = new MethodStream();
            var seed = stream.Field(typeof(EvaluatorTests), nameof(Seed), true);
            var name = stream.Define(typeof(int), Type.EmptyTypes, new Code().Op(Op.LoadField, seed).Op(Op.Stop));

            Assert.Equal(5, Run(stream, name));
        }

        [Fact]
        public void AddsIntEnumToLong()
        {
            var stream = new MethodStream();
            var day = stream.Field(typeof(EvaluatorTests), nameof(Day), true);
            var name = stream.Define(typeof(long), new[] { typeof(long) }, new Code().Op(Op.LoadFirstArgument).Op(Op.LoadField, day).Op(Op.Add).Op(Op.Stop));

            Assert.Equal(15L, Run(stream, name, 10L));
        }

        [Fact]
        public void ByRefArgumentIsCopiedBackIntoCallersArray()
        {
            var stream = new MethodStream();
            var twice = stream.Method(typeof(EvaluatorTests), nameof(Twice), true, typeof(int).MakeByRefType());
            var code = new Code().Op(Op.LoadFirstArgument).Op(Op.Call, twice).Op(Op.Stop);
            var name = stream.Define(typeof(void), new[] { typeof(int).MakeByRefType() }, code);
            var arguments = new object[] { 21 };

            // A void method gives null, and the doubled value must land in arguments[0].
            Assert.Null(new ILEvaluator().Execute(stream.Source, name, arguments, null, null));
            Assert.Equal(42, arguments[0]);
        }

        [Fact]
        public void CatchTakesMatchingExceptionAndSubclassOnly()
        {
            var stream = new MethodStream();
            var fail = stream.Method(typeof(EvaluatorTests), nameof(Fail), true, typeof(int));
            // The handler starts with the caught exception on the stack, hence the Pop. Kind 0 and
            // its subclass kind 1 give 7. Kind 2 is not an ArgumentException and escapes. Kind 3
            // returns, so Leave goes on to push 0.
            var code = new Code()
                .Label("try").Op(Op.LoadFirstArgument).Op(Op.Call, fail).Jump(Op.Leave, "end")
                .Label("catch").Op(Op.Pop).Op(Op.Push, 7).Op(Op.Stop)
                .Label("end").Op(Op.Push, 0).Op(Op.Stop);
            var name = stream.Define(typeof(int), new[] { typeof(int) }, code, (Endpoint.Catch, "try", "catch", "catch", stream.Type(typeof(ArgumentException))));

            Assert.Equal(7, Run(stream, name, 0));
            Assert.Equal(7, Run(stream, name, 1));
            Assert.Throws<InvalidOperationException>(() => Run(stream, name, 2));
            Assert.Equal(0, Run(stream, name, 3));
        }

        [Fact]
        public void FinallyRunsOnLeaveAndFaultOnlyOnException()
        {
            var stream = new MethodStream();
            var fail = stream.Method(typeof(EvaluatorTests), nameof(Fail), true, typeof(int));
            var record = stream.Method(typeof(EvaluatorTests), nameof(Record), true, typeof(int));
            // Both clauses guard the same range. A normal leave runs only the finally and records
            // 1. An exception runs the fault before the finally and records 2 then 1, even though
            // the finally clause is listed first.
            var code = new Code()
                .Label("try").Op(Op.LoadFirstArgument).Op(Op.Call, fail).Jump(Op.Leave, "end")
                .Label("finally").Op(Op.Push, 1).Op(Op.Call, record).Op(Op.EndFinally)
                .Label("fault").Op(Op.Push, 2).Op(Op.Call, record).Op(Op.EndFinally)
                .Label("end").Op(Op.Push, 5).Op(Op.Stop);
            var name = stream.Define(typeof(int), new[] { typeof(int) }, code,
                (Endpoint.Finally, "try", "finally", "finally", 0), (Endpoint.Fault, "try", "finally", "fault", 0));

            Steps.Clear();
            Assert.Equal(5, Run(stream, name, 3));
            Assert.Equal(new[] { 1 }, Steps);

            Steps.Clear();
            Assert.Throws<ArgumentException>(() => Run(stream, name, 0));
            Assert.Equal(new[] { 2, 1 }, Steps);
        }

        [Fact]
        public void CheckedSubtractionAndConversionThrowOverflow()
        {
            var stream = new MethodStream();
            // 0 - 1 underflows as unsigned and must throw, while 5 - 1 = 4 does not. A checked
            // conversion of -1 to uint throws, but the unsigned IntPtr conversion reads -1 as
            // 4294967295 with no check.
            var subtract = stream.Define(typeof(int), new[] { typeof(int) }, new Code().Op(Op.LoadFirstArgument).Op(Op.Push, 1).Op(Op.SubtractUnsignedChecked).Op(Op.Stop));
            var convert = stream.Define(typeof(uint), new[] { typeof(int) }, new Code().Op(Op.LoadFirstArgument).Op(Op.ConvertToUInt32Checked).Op(Op.Stop));
            var pointer = stream.Define(typeof(IntPtr), new[] { typeof(int) }, new Code().Op(Op.LoadFirstArgument).Op(Op.ConvertToIntPtrUnsigned).Op(Op.Stop));

            Assert.Equal(4, Run(stream, subtract, 5));
            Assert.Throws<OverflowException>(() => Run(stream, subtract, 0));
            Assert.Equal(7u, Run(stream, convert, 7));
            Assert.Throws<OverflowException>(() => Run(stream, convert, -1));
            Assert.Equal(new IntPtr(4294967295L), Run(stream, pointer, -1));
        }

        [Fact]
        public void Ascii85NamesDecodeOrFail()
        {
            // Assert.Throws matches the exact type, so the fourth and sixth cases demand a plain
            // Exception. "z" is four zero bytes and "s8W-!" is the largest group. 'v' lies past
            // 'u', the last Ascii85 digit. "s8W-\"" exceeds 2^32 - 1. A trailing group of one
            // character cannot form a byte.
            Assert.Equal(new byte[4], Ascii85Decoder.Decode("z"));
            Assert.Equal(new byte[] { 0x41 }, Ascii85Decoder.Decode("5l"));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0xFF, 0xFF }, Ascii85Decoder.Decode("s8W-!"));
            Assert.Throws<Exception>(() => Ascii85Decoder.Decode("!!v!!"));
            Assert.Throws<OverflowException>(() => Ascii85Decoder.Decode("s8W-\""));
            Assert.Throws<Exception>(() => Ascii85Decoder.Decode("!!!!!!"));
        }
    }
}
