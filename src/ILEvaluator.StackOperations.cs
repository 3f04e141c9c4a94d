using System;

internal sealed partial class ILEvaluator
{
    /// <summary>
    /// Add two values
    /// </summary>
    /// <param name="a">Left-side value</param>
    /// <param name="b">Right-side value</param>
    /// <param name="check">True perform overflow check, otherwise false</param>
    /// <param name="unsigned">True treat integer values as unsigned, otherwise false</param>
    /// <returns>The sum of a and b as a basic value</returns>
    private TypedValue Add(TypedValue a, TypedValue b, bool check, bool unsigned)
    {
        if (a.GetKind() == ValueKind.Int32)
        {
            // int + int = int
            if (b.GetKind() == ValueKind.Int32)
            {
                // Add and check for overflow
                if (unsigned)
                {
                    // With unsigned set, the int bits are read as uint, so -1 counts as 4294967295
                    // and the check flags unsigned wraparound, e.g. 4294967295 + 1.
                    uint result = (uint)((Int32Value)a).GetInt32();
                    uint add = (uint)((Int32Value)b).GetInt32();

                    // With check, an overflowing sum throws OverflowException; without it, the sum
                    // wraps, e.g. 4294967295 + 1 gives 0.
                    if (check)
                        result = checked(result + add);
                    else
                        result += add;

                    Int32Value sum = new Int32Value();
                    sum.SetInt32((int)result);
                    return sum;
                }
                else
                {
                    int result = ((Int32Value)a).GetInt32();
                    int add = ((Int32Value)b).GetInt32();

                    // Signed overflow follows the same rule, e.g. int.MaxValue + 1 throws when
                    // checked and gives int.MinValue otherwise.
                    if (check)
                        result = checked(result + add);
                    else
                        result += add;

                    Int32Value sum = new Int32Value();
                    sum.SetInt32(result);
                    return sum;
                }
            }

            // int + long = long
            if (b.GetKind() == ValueKind.Int64)
            {
                Int64Value left = new Int64Value();
                // The int is sign-extended even when unsigned is set, so -1 becomes -1L and not
                // 4294967295.
                left.SetLongValue(((Int32Value)a).GetInt32());
                return AddInt64(left, b, check, unsigned);
            }

            // int + enum
            if (b.GetKind() == ValueKind.Enum)
            {
                // Enums whose underlying type is long or ulong are added as 64-bit values, and all
                // smaller underlying types are added as int.
                Type eType = Enum.GetUnderlyingType(b.GetValue().GetType());

                // Use long for 64-bit values
                if (eType == typeof(long) || eType == typeof(ulong))
                {
                    Int64Value left = new Int64Value();
                    left.SetLongValue(((Int32Value)a).GetInt32());
                    Int64Value right = new Int64Value();
                    // Convert.ToInt64 throws OverflowException for a ulong enum value above
                    // long.MaxValue.
                    right.SetLongValue(Convert.ToInt64(b.GetValue()));
                    return AddInt64(left, right, check, unsigned);
                }
                else
                {
                    Int32Value right = new Int32Value();
                    right.SetInt32(Convert.ToInt32(b.GetValue()));
                    // The call recurses with an int on both sides, so it lands in the int + int
                    // branch with the same check and unsigned flags.
                    return Add(a, right, check, unsigned);
                }
            }
        }

        if (a.GetKind() == ValueKind.Int64)
        {
            // long + long = long
            if (b.GetKind() == ValueKind.Int64)
                return AddInt64(a, b, check, unsigned);

            // long + int = long
            if (b.GetKind() == ValueKind.Int32)
            {
                Int64Value right = new Int64Value();
                right.SetLongValue(((Int32Value)b).GetInt32());
                return AddInt64(a, right, check, unsigned);
            }

            // long + enum
            if (b.GetKind() == ValueKind.Enum)
            {
                Type eType = Enum.GetUnderlyingType(b.GetValue().GetType());

                // Use long for 64-bit values
                if (eType == typeof(long) || eType == typeof(ulong))
                {
                    Int64Value right = new Int64Value();
                    right.SetLongValue(Convert.ToInt64(b.GetValue()));
                    return AddInt64(a, right, check, unsigned);
                }
                else
                {
                    Int32Value right = new Int32Value();
                    right.SetInt32(Convert.ToInt32(b.GetValue()));
                    // The call recurses with an int on the right, so it lands in the long + int
                    // branch, which widens it.
                    return Add(a, right, check, unsigned);
                }
            }
        }

        // double + double = double
        if (a.GetKind() == ValueKind.Double && b.GetKind() == ValueKind.Double)
        {
            // Floating addition ignores check and unsigned and never throws; overflow gives
            // infinity.
            DoubleValue sum = new DoubleValue();
            sum.SetDouble(((DoubleValue)a).GetDouble() + ((DoubleValue)b).GetDouble());
            return sum;
        }

        // enum + ...
        if (a.GetKind() == ValueKind.Enum)
        {
            Type eType = Enum.GetUnderlyingType(a.GetValue().GetType());

            // Use long for 64-bit values
            if (eType == typeof(long) || eType == typeof(ulong))
            {
                Int64Value left = new Int64Value();
                left.SetLongValue(Convert.ToInt64(a.GetValue()));
                // The enum is converted first, and the recursive call then dispatches on the kind
                // of b.
                return Add(left, b, check, unsigned);
            }
            else
            {
                Int32Value left = new Int32Value();
                left.SetInt32(Convert.ToInt32(a.GetValue()));
                return Add(left, b, check, unsigned);
            }
        }

        // Any other pairing throws, e.g. int + double, double + int, or an enum with a double.
        throw new InvalidOperationException();
    }

    /// <summary>
    /// Resolve the type token of the operand and load a value of that type
    /// </summary>
    private void LoadType(TypedValue operand)
    {
        // The operand must be an Int32Value holding the token; any other kind fails at this cast
        // with InvalidCastException.
        int token = ((Int32Value)operand).GetInt32();
        Type type = ResolveType(token);
        ConvertTopToType(type);
    }

    /// <summary>
    /// Store a value from the evaluation stack into an array element
    /// </summary>
    private void StoreInt32Element(TypedValue operand)
    {
        // Get the new values from the evaluation stack
        object obj = PopValue().GetValue();
        // Pops run in reverse push order: value, then index, then array. The index may be any kind
        // that PopInt64 accepts.
        long addr = PopInt64();

        Array array = (Array)PopValue().GetValue();
        Type elType = array.GetType().GetElementType();

        // The popped value is converted to the element type before it is stored, so int and uint
        // arrays get values of the exact element type.
        if (elType == typeof(int))
        {
            TypedValue res = ValueFactory.CreateValue(obj, typeof(int));
            ((int[])array)[addr] = (int)res.GetValue();
        }
        else if (elType == typeof(uint))
        {
            TypedValue res = ValueFactory.CreateValue(obj, typeof(uint));
            ((uint[])array)[addr] = (uint)res.GetValue();
        }
        else if (elType.IsEnum)
        {
            SetArrayElement(elType, obj, addr, array);
        }
        else
        {
            SetArrayElement(typeof(int), obj, addr, array);
        }
    }

    /// <summary>
    /// Swap the two topmost values of the evaluation stack
    /// </summary>
    private void SwapTopValues(TypedValue operand)
    {
        SwapTopTwo();
    }

    private void ExecuteEndFinally(TypedValue operand)
    {
        EndFinally(true);
    }

    /// <summary>
    /// Bitwise complement of a value
    /// </summary>
    private TypedValue BitwiseNot(TypedValue a)
    {
        if (a.GetKind() == ValueKind.Int32)
        {
            int i = ((Int32Value)a).GetInt32();
            Int32Value result = new Int32Value();
            result.SetInt32(~i);
            return result;
        }

        if (a.GetKind() == ValueKind.Int64)
        {
            long l = ((Int64Value)a).GetLongValue();
            Int64Value result = new Int64Value();
            result.SetLongValue(~l);
            return result;
        }

        if (a.GetKind() == ValueKind.Enum)
        {
            // An enum is complemented through its underlying width, and the result is a plain
            // integer value, not an enum, e.g. ~0 gives -1.
            Type eType = Enum.GetUnderlyingType(a.GetValue().GetType());

            if (eType == typeof(long) || eType == typeof(ulong))
            {
                long l = Convert.ToInt64(a.GetValue());
                Int64Value result = new Int64Value();
                result.SetLongValue(~l);
                return result;
            }
            else
            {
                int i = Convert.ToInt32(a.GetValue());
                Int32Value result = new Int32Value();
                result.SetInt32(~i);
                return result;
            }
        }

        throw new InvalidOperationException();
    }

    /// <summary>
    /// Pop the value on the top of the stack as a 64-bit integer
    /// </summary>
    private long PopInt64()
    {
        TypedValue addr = PopValue();
        ValueKind type = addr.GetKind();

        long laddr;
        // An Int64 value is not accepted here and falls through to the default case, which throws.
        switch (type)
        {
            case ValueKind.Int32:
                laddr = ((Int32Value)addr).GetInt32();
                break;

            case ValueKind.NativeInt:
                laddr = ((IntPtrValue)addr).GetPointerValue().ToInt64();
                break;

            case ValueKind.NativeUInt:
                laddr = (long)((NativeUIntValue)addr).GetMagnitude().ToUInt64();
                break;

            case ValueKind.Enum:
                laddr = Convert.ToInt64(((EnumValue)addr).GetEnumValue());
                break;

            default:
                throw new Exception(ResourceStrings.ResolveString(-2051012971));
        }

        return laddr;
    }

    /// <summary>
    /// Store the value on the top of the stack into a slot
    /// </summary>
    private void StoreSlot(TypedValue operand)
    {
        // The operand must be a CharItem; its char value picks the slot, so the index range is 0
        // to 65535.
        CharItem index = (CharItem)operand;
        TypedValue value = PopValue();
        // The popped value is copied into the existing slot object, so the slot keeps its own
        // instance.
        slots[index.GetChar()].CopyFrom(value);
    }
}
