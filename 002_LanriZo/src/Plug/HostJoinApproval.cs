using System;
using System.Collections.Generic;
using Game;
using LanriZo.Engine;
using LanriZo.Requests;
using LanriZo.Terrain;
using LanriZo.UI;

namespace LanriZo.Plug
{
    /// <summary>
    /// The host's join approval. Each join that is not approved at once waits in the
    /// <see cref="HostRequestQueue"/>; on the game thread a banned identity is refused, auto
    /// approval admits it, and otherwise the host is asked in a <see cref="JoinRequestDialog"/>
    /// (Allow / Later / Reject). Later keeps the request queued (the IF button shows it again).
    /// </summary>
    public sealed class HostJoinApproval : IJoinApprovalDecider
    {
        private readonly HostRequestQueue m_queue;
        private readonly Func<WorldJoinSettings> m_settings;
        private readonly HashSet<long> m_asked = new HashSet<long>();
        private JoinRequestDialog m_dialog;
        private HostRequestEntry m_shown;

        public HostJoinApproval(HostRequestQueue queue, Func<WorldJoinSettings> settings)
        {
            m_queue = queue ?? throw new ArgumentNullException(nameof(queue));
            m_settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>With a ban list every join goes through the queue, so bans are checked.</summary>
        public bool AutoApprove
        {
            get
            {
                WorldJoinSettings settings = m_settings();
                return settings.AutoApproveJoins && settings.BannedIdentities.Count == 0;
            }
        }

        /// <summary>May run off the game thread: it only queues the request.</summary>
        public void RequestDecision(int clientId, string name, string identity, Action<bool, string> decided)
        {
            if (!m_queue.TryEnqueue(HostRequestKind.Join, clientId, name, identity, global::Engine.Time.RealTime, decided, out _))
            {
                ModLog.Warn("[LanriZo][join] 请求队列已满 → 忽略 clientId=" + clientId + " 的加入请求（" + m_queue.Describe() + "）");
            }
        }

        /// <summary>Game thread, each frame: decides what the settings decide, then asks about the newest unasked request.</summary>
        public void Tick()
        {
            WorldJoinSettings settings = m_settings();
            HostRequestEntry next = null;
            foreach (HostRequestEntry entry in m_queue.Snapshot())
            {
                if (entry.Kind != HostRequestKind.Join) continue;
                if (settings.IsBanned(entry.Identity)) m_queue.Reject(entry.Id, "banned");
                else if (settings.AutoApproveJoins) m_queue.Approve(entry.Id, string.Empty);
                else if (next == null && !m_asked.Contains(entry.Id)) next = entry;
            }
            if (next != null && !IsDialogOpen) Show(next);
        }

        /// <summary>The room dialog's "latest request".</summary>
        public void ShowLatest()
        {
            HostRequestEntry latest = m_queue.PeekLatest();
            if (latest != null && !IsDialogOpen) Show(latest);
        }

        /// <summary>The host dropped a pending join (the client left): forget it and close its dialog.</summary>
        public void Abort(int clientId)
        {
            m_queue.RemoveAllFor(clientId);
            if (IsDialogOpen && m_shown.ClientId == clientId) DialogsManager.HideDialog(m_dialog);
        }

        private bool IsDialogOpen => m_dialog != null && DialogsManager.Dialogs.Contains(m_dialog);

        private void Show(HostRequestEntry entry)
        {
            m_asked.Add(entry.Id);
            m_shown = entry;
            m_dialog = new JoinRequestDialog(entry.Name + " (" + entry.Identity + ") wants to join the room.", choice =>
            {
                if (choice == "Allow") m_queue.Approve(entry.Id, string.Empty);
                else if (choice == "Reject") m_queue.Reject(entry.Id, "rejected by the host");
                else if (m_queue.Hold(entry.Id)) entry.Decided(true, "hold");
            });
            DialogsManager.ShowDialog(null, m_dialog);
        }
    }
}
