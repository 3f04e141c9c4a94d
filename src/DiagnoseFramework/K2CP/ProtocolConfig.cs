namespace DiagnoseFramework.K2CP
{
    /// <summary>
    /// Addresses, line and timing settings of one vehicle unit, shared by the protocol and the
    /// caller.
    /// </summary>
    public class ProtocolConfig
    {
        public byte MessageAddress { get; set; }
        public byte InitAddress { get; set; }
        public byte ToolAddress { get; set; }
        public byte KLine { get; set; }
        public string InitType { get; set; }
        public int BaudRate { get; set; }
        public int InterByteTime { get; set; }
        public int InterPacketTime { get; set; }
        public uint SourceCanId { get; set; }
        public uint RouteCanId { get; set; }
        public uint DeviceCanId { get; set; }
        public uint FilterCAN { get; set; }
        public byte[] RouteConfig { get; set; }
        public KWPFastStatus CurrentKWPFastStatus { get; set; }
    }
}
