using System;
using System.Collections.Generic;

namespace DiagnoseFramework.K2CP {
    /// <summary>
    /// Wrapper protocol that tries TP16 over CAN first and falls back to K-line KWP2000. All later
    /// calls go to whichever one is chosen, so Initialize must run before any other method.
    /// </summary>
    public class TP16 : IProtocol {
        /// <summary>
        /// instance of MicroCAN2
        /// When/if impelmenting pure CAN-Bus TP16 will need to create provider in the same fashion as the DS2 and TP2.0
        /// </summary>
        private readonly ProtocolConfig _configuration;
        private readonly MicroCAN2 _controller;

        /// <summary>
        /// Stores the last sent request so the response can be matched against it
        /// </summary>
        private byte[] _lastSentDataKWP;

        private int receivedBytesRemain;

        /// <summary>
        ///     Implementation for TP16
        /// </summary>
        private IProtocol _impl;

        /// <summary>
        /// Constructor for the protocol
        /// </summary>
        /// <param name="protocolConfig">Configuration for the Protocol</param>
        /// <param name="microCAN2">The micro CAN2 instance</param>
        public TP16(ProtocolConfig protocolConfig, MicroCAN2 microCAN2) {
            _configuration = protocolConfig;
            _controller = microCAN2;
        }

        /// <summary>
        /// Method of Initialisation. Try CAN first, then K-line KWP
        /// </summary>
        public bool Initialize(List<byte[]> initialCommands, out List<byte[]> initResults) {
            _impl = new TP16CAN(_configuration, _controller);
            if (_impl.Initialize(initialCommands, out initResults)) {
                return true;
            }
            // When CAN fails, a fresh KWP2000 object replaces it. This is the only fallback, and
            // its result is final.
            _impl = new KWP2000(_configuration, _controller);
            return _impl.Initialize(initialCommands, out initResults);
        }

        //Perform CAN/K Initialization
        public bool Initialize(CommandContainer[] initialCommand) {
            _impl = new TP16CAN(_configuration, _controller);
            if (_impl.Initialize(initialCommand)) {
                return true;
            }
            _impl = new KWP2000(_configuration,_controller);
            return _impl.Initialize(initialCommand);
        }

 
        public void KeepAlive(CommandContainer[] keepAliveCommand) {
            SendRead(keepAliveCommand[0].command);
        }

        public void ConfigureInterfaceForSimulation() {
        }

        public void Disconnect() {
            // Exceptions during disconnect are swallowed, including the one thrown when Initialize
            // never ran.
            try {
                _impl.Disconnect();
                return;
            } catch (Exception) {
                return;
            }
        }

        /// <summary>
        /// KWP commands can be sent together. As an example, some VAG cars can respond to 2 "read data" commands together
        /// </summary>
        public List<byte[]> SendRead(List<byte[]> dataToSend) {
            return _impl.SendRead(dataToSend);
        }

        public byte[] SendRead(byte[] dataToSend) {
            // A null result from the chosen protocol is turned into an empty array.
            return _impl.SendRead(dataToSend) ?? new byte[0];
        }

        /// <summary>
        /// Read the CAN/KWP result from the KWP2000CAN or 8E1 KWP1281
        /// </summary>
        public byte[] Read() {
            return _impl.Read();
        }

        public void Send(byte[] dataToSend) {
            _impl.Send(dataToSend);
        }
    }
}
