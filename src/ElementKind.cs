/// <summary>
/// The operand that follows an instruction's code, and how ReadOperand reads it.
/// </summary>
internal enum ElementKind
{
    None,
    Target,
    Int32,
    Type,
    Method,
    Field,
    String,
    Token,
    Local,
    Int64,
    Double,
    Switch,
    Char,
    SByte,
    Boolean,
    Byte
}
