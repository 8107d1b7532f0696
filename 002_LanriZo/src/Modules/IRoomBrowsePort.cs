/*
 * Contract between the Play screen and the room session: the room list, status texts, and calls to
 * host, close, join, cancel and leave. Three members carry default bodies, so implementers may
 * leave them out.
 */
using System.Collections.Generic;
using LanriZo.Session;

namespace LanriZo.Modules
{
    // What the Play screen needs from the room session: the world list,
    // hosting and joining.
    public interface IRoomBrowsePort
    {
        IReadOnlyList<RoomEntry> Rooms { get; }

        bool IsHostingRoom { get; }

        bool IsClientInRoom { get; }

        string RoomSummary { get; }

        string JoinStageText { get; }

        string JoinStatusText { get; }

        void CancelJoin();

        bool CreateRoom(string worldName, string gameMode, out string reason);

        void CloseRoom();

        bool TryBeginJoin(RoomEntry entry, out string reason);

        void LeaveRoom();

        bool ConsumePreserveJoinOnNextPlayEnter();

        /// <summary>
        /// Default body ignores the visibility change.
        /// </summary>
        public void SetListVisible(bool visible)
        {
        }

        /// <summary>
        /// Default drops requestedPort and hosts through the two-argument overload.
        /// </summary>
        public bool CreateRoom(string worldName, string gameMode, int requestedPort, out string reason)
        {
            return CreateRoom(worldName, gameMode, out reason);
        }

        /// <summary>
        /// Default removes nothing and reports false.
        /// </summary>
        public bool RemovePersonalServer(RoomEntry entry)
        {
            return false;
        }
    }
}
