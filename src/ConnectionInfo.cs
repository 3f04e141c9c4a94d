/// <summary>
/// Value type that pairs an adapter device with a port number; assignment copies both fields.
/// </summary>
internal struct ConnectionInfo
{
    public AdapterDevice Adapter;
    public int PortNumber;
}
