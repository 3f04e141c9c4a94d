/// <summary>
/// Where unwinding goes next: a handler or leave target, with the exception for a catch or filter
/// block to take, or none.
/// </summary>
internal sealed class PendingHandle
{
    private uint _index;

    private object _slotValue;

    public uint GetIndex()
    {
        return _index;
    }

    public void SetIndex(uint value)
    {
        _index = value;
    }

    public object GetSlotValue()
    {
        return _slotValue;
    }

    public void SetSlotValue(object value)
    {
        _slotValue = value;
    }
}
