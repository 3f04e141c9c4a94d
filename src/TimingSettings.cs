/// <summary>
/// An exception clause of an encoded method: its kind, its protected range, where its handler and
/// filter start, and the type a catch takes. No setter checks ranges or that the try start does not
/// exceed the end.
/// </summary>
internal sealed class TimingSettings
{
    private Endpoint _kind;

    private int _catchTypeToken;

    private uint _tryStart;

    private uint _tryEnd;

    private uint _handlerStart;

    private uint _wakeDelay;

    private uint _filterStart;

    public Endpoint GetKind()
    {
        return _kind;
    }

    public void SetKind(Endpoint value)
    {
        _kind = value;
    }

    public int GetCatchTypeToken()
    {
        return _catchTypeToken;
    }

    public void SetCatchTypeToken(int value)
    {
        _catchTypeToken = value;
    }

    public uint GetTryStart()
    {
        return _tryStart;
    }

    public void SetTryStart(uint value)
    {
        _tryStart = value;
    }

    public uint GetTryEnd()
    {
        return _tryEnd;
    }

    public void SetTryEnd(uint value)
    {
        _tryEnd = value;
    }

    public uint GetHandlerStart()
    {
        return _handlerStart;
    }

    public void SetHandlerStart(uint value)
    {
        _handlerStart = value;
    }

    public uint GetWakeDelay()
    {
        return _wakeDelay;
    }

    public void SetWakeDelay(uint value)
    {
        _wakeDelay = value;
    }

    public uint GetFilterStart()
    {
        return _filterStart;
    }

    public void SetFilterStart(uint value)
    {
        _filterStart = value;
    }
}
