/*
 * Declares what a protocol implementation must provide: two initialization forms, keep-alive,
 * simulation setup, disconnection, and sending, reading or both using byte arrays.
 */
using System.Collections.Generic;

namespace DiagnoseFramework
{
    public interface IProtocol
    {
        /// <summary>
        /// Returns a success flag and passes the results of the byte-array commands back through
        /// the out list.
        /// </summary>
        bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults);
        bool Initialize(CommandContainer[] initialCommand);

        void KeepAlive(CommandContainer[] keepAliveCommand);

        void ConfigureInterfaceForSimulation();

        void Disconnect();

        List<byte[]> SendRead(List<byte[]> dataToSend);

        byte[] SendRead(byte[] dataToSend);

        byte[] Read();

        void Send(byte[] dataToSend);
    }
}
