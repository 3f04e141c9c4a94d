abstract class TypedValue {
    System.Type valueType;
    public abstract object GetValue();
    public abstract void SetValue(object value);
    public abstract ValueKind GetKind();
    public abstract TypedValue CopyFrom(TypedValue value);
    public abstract TypedValue Clone();
    public virtual bool IsEmpty() {
        return false;
    }
    public System.Type GetValueType() {
        return this.valueType;
    }
    public void SetValueType(System.Type value) {
        valueType = value;
    }
}
sealed class ArrayValue : TypedValue {
    System.Array array;
    public System.Array GetArray() {
        return this.array;
    }
    public void SetArray(System.Array value) {
        array = value;
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override object GetValue() {
        return this.GetArray();
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override void SetValue(object value) {
        this.SetArray(((System.Array)(value)));
    }
    /// <summary>
    /// The clone shares the same array instance, so later element writes through either holder are
    /// seen by both.
    /// </summary>
    public override TypedValue Clone() {
        ArrayValue result;
        result = new ArrayValue();
        result.SetArray(this.array);
        result.SetValueType(this.GetValueType());
        return result;
    }
    [System.Runtime.CompilerServices.SpecialName]
    public override ValueKind GetKind() {
        return ValueKind.Array;
    }
    /// <summary>
    /// CopyFrom sets the value type before checking the kind, so an unsupported kind throws after
    /// the type has already been overwritten.
    /// </summary>
    public override TypedValue CopyFrom(TypedValue value) {
        this.SetValueType(value.GetValueType());
        switch (value.GetKind()) {
        case ValueKind.Array:
            this.SetArray(((ArrayValue)(value)).GetArray());
            break;
        case ValueKind.Object:
            // An Object holder must wrap an array; a non-null object of any other type makes this
            // cast throw InvalidCastException.
            this.SetArray(((System.Array)(((ObjectValue)(value)).GetObject())));
            break;
        case ValueKind.Invalid:
        default:
            throw new System.ArgumentOutOfRangeException();
        }
        return this;
    }
}
