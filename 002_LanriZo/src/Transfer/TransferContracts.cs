using Engine;
using LanriZo.Protocol;

namespace LanriZo.Transfer
{
    /// <summary>Sends world transfer messages to the peer.</summary>
    public interface ITransferChannel
    {
        /// <summary>
        /// False means the message was not sent; callers can read StateText to find out why.
        /// </summary>
        bool TrySend(MessageType type, byte[] payload);

        bool IsConnected { get; }

        string StateText { get; }
    }

    /// <summary>Exports the host world as a pak.</summary>
    public interface IWorldExportSource
    {
        /// <summary>
        /// On success the pak carries the world, and the names tell the client which world it is
        /// and where to put it.
        /// </summary>
        bool TryExport(out byte[] pak, out string worldName, out string directoryName, out string reason);
    }

    /// <summary>Installs a received world pak and reports the directory it was installed to.</summary>
    public interface IWorldImporter
    {
        /// <summary>
        /// Reports the directory the pak was actually installed to, which may differ from the name
        /// the host sent.
        /// </summary>
        bool TryImport(byte[] pak, out string installedDirectory, out string reason);
    }
}
