/*
 * Control surface for opening, joining and stopping a network channel and reading its state, with
 * fallback defaults for round-trip time and client disconnection.
 */
namespace LanriZo.Modules
{
    public interface ITransportControlPort
    {
        bool StartHostServer(int port, out string reason);
        bool ConnectTo(string host, int port, out string reason);
        void StopChannel();
        void StopChannelWithBye(string reason);
        bool IsChannelRunning { get; }
        bool IsHosting { get; }
        int ConnectedPlayerCount { get; }
        string ChannelStateText { get; }

        public int LastRoundTripMs => -1;

        /// <summary>
        /// Transports that cannot disconnect a client inherit this default, which always fails with
        /// a fixed reason.
        /// </summary>
        public bool DisconnectClient(int clientId, out string reason)
        {
            reason = "此传输不支持踢人";
            return false;
        }
    }
}
