/// <summary>
/// Plain holder for timing parameters. No setter checks ranges or that the minimum delay does not
/// exceed the maximum.
/// </summary>
internal sealed class TimingSettings
{
    private Endpoint _source;

    private int _count;

    private uint _minDelay;

    private uint _maxDelay;

    private uint _guardTime;

    private uint _wakeDelay;

    private uint _holdTime;

    public Endpoint GetSource()
    {
        return _source;
    }

    public void SetSource(Endpoint value)
    {
        _source = value;
    }

    public int GetCount()
    {
        return _count;
    }

    public void SetCount(int value)
    {
        _count = value;
    }

    public uint GetMinDelay()
    {
        return _minDelay;
    }

    public void SetMinDelay(uint value)
    {
        _minDelay = value;
    }

    public uint GetMaxDelay()
    {
        return _maxDelay;
    }

    public void SetMaxDelay(uint value)
    {
        _maxDelay = value;
    }

    public uint GetGuardTime()
    {
        return _guardTime;
    }

    public void SetGuardTime(uint value)
    {
        _guardTime = value;
    }

    public uint GetWakeDelay()
    {
        return _wakeDelay;
    }

    public void SetWakeDelay(uint value)
    {
        _wakeDelay = value;
    }

    public uint GetHoldTime()
    {
        return _holdTime;
    }

    public void SetHoldTime(uint value)
    {
        _holdTime = value;
    }
}
