/// <summary>
/// Where unwinding goes next: a handler or leave target, with the exception for a catch or filter
/// block to take, or none.
/// </summary>
internal sealed class PendingHandle
{
    private uint _target;

    private object _exception;

    public uint GetTarget()
    {
        return _target;
    }

    public void SetTarget(uint value)
    {
        _target = value;
    }

    public object GetException()
    {
        return _exception;
    }

    public void SetException(object value)
    {
        _exception = value;
    }
}
