/// <summary>
/// What a TypedValue holds. NativeInt and IntPtr both stand for IntPtrValue. By-ref entries
/// (LocalValue, ArrayIndexValue) are Invalid: they have no value kind of their own.
/// </summary>
internal enum ValueKind
{
    Invalid,
    Text,
    Object,
    Array,
    Bool,
    BoolItem,
    Byte,
    Char,
    CharItem,
    Double,
    Double2,
    Enum,
    Int16,
    Int32,
    Int64,
    IntPtr,
    NativeInt = IntPtr,
    NativeUInt,
    Single,
    UInt
}
