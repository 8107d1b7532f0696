/*
 * Drives FurnitureSyncModule over a FakeNet transport against HostTable, an in-memory design
 * table, and checks what reaches clients. Each host test attaches the module and ticks it once
 * with a controllable clock, so the module takes its first look at the table. It then feeds client
 * messages through net.Receive and advances the clock before the next tick. Assertions parse the
 * recorded outgoing payloads back into protocol messages, so they check what went on the wire
 * rather than module internals. The last test flips roles and runs the module as a client replica
 * receiving host state.
 */
using System.Collections.Generic;
using System.Linq;
using LanriZo.Modules;
using LanriZo.Net;
using LanriZo.Protocol;
using Xunit;
using FurnitureDesignRecord = LanriZo.Furniture.FurnitureDesignRecord;
using FurnitureSetRecord = LanriZo.Furniture.FurnitureSetRecord;

namespace Tests.Modules;

/// <summary>The host's furniture design table reaching a synced client.</summary>
public sealed class FurnitureSyncModuleTests
{
    /// <summary>The host's design table: a client's request adds the next index.</summary>
    private sealed class HostTable : IFurniturePort
    {
        /// <summary>
        /// Sorted by index, so Values, and with them the fingerprint and the captured list, come
        /// out in index order.
        /// </summary>
        public readonly SortedDictionary<int, FurnitureDesignRecord> Designs = new();
        /// <summary>
        /// Returned by IsClientReplica; the client-side test sets it so the module runs as a
        /// replica.
        /// </summary>
        public bool Client;

        /// <summary>
        /// The new index equals Count, which is the next free key only while no entry has been
        /// removed; a table holding 0 and 1 gets 2.
        /// </summary>
        public void Add(string name) { int i = Designs.Count; Designs[i] = new FurnitureDesignRecord(i, 2, name, 0, -1, "", new int[8]); }
        public bool TryCaptureHostFingerprint(out long fingerprint, out int count, out string reason)
        {
            // Folds each record's ContentHash into a running value seeded with 17 and multiplied
            // by 31, in index order, so adding or changing any design changes the result; an empty
            // table yields 17.
            fingerprint = 17; count = Designs.Count; reason = null!;
            foreach (FurnitureDesignRecord r in Designs.Values) fingerprint = fingerprint * 31 + r.ContentHash;
            return true;
        }
        public int CaptureHostDesigns(List<FurnitureDesignRecord> target, int max, out long fingerprint, out string reason)
        {
            // Ignores max and copies the whole table; the fingerprint is then taken from the same
            // dictionary, so the list and the fingerprint agree.
            target.Clear(); target.AddRange(Designs.Values);
            TryCaptureHostFingerprint(out fingerprint, out _, out reason);
            return target.Count;
        }
        public bool TryApplyHostDesignRequest(int clientId, in FurnitureDesignRequestData request, out FurnitureDesignResultData result, out FurnitureDesignRecord installed, out string reason)
        {
            // Every request is accepted and appended as a new design, whatever its Op or
            // BaseDesignIndex, so even a rename grows the table by one.
            Add(request.Name);
            // The design just added sits at Count - 1 because Add keyed it by the old count.
            installed = Designs[Designs.Count - 1];
            result = new FurnitureDesignResultData(request.Sequence, true, "", installed.Index, installed.ContentHash, false, 0, true);
            reason = null!;
            return true;
        }
        public void SetRequestSink(IFurnitureDesignRequestSink sink) { }
        public void Pump() { }
        public int BlockCount => 1024;
        public bool IsClientReplica => Client;
        public bool IsWorldReady => true;
        public int SessionSerial => 1;
        /// <summary>
        /// The remaining port members accept everything and report no work, so only design capture
        /// and request handling shape these tests.
        /// </summary>
        public bool TryApplyClientLibrary(int clientId, IReadOnlyList<FurnitureDesignRecord> designs, IReadOnlyList<FurnitureSetRecord> sets, bool replaceSets, IReadOnlyList<int> deletedDesignCandidates, bool allowClientDelete, List<FurnitureDesignRecord> installed, List<int> removedDesigns, out string reason) { reason = null!; return true; }
        public bool CaptureHostSets(List<FurnitureSetRecord> target, out string reason) { reason = null!; return true; }
        public bool TryAdoptClientLibrary(List<FurnitureDesignRecord> target, out string reason) { reason = null!; return true; }
        public bool TryCaptureClientLibrary(List<FurnitureDesignRecord> designs, List<FurnitureSetRecord> sets, out string reason) { reason = null!; return true; }
        public bool ApplyHostSets(IReadOnlyList<FurnitureSetRecord> sets, out string reason) { reason = null!; return true; }
        public void SetFurniturePolicy(bool allowImport, bool allowExport) { }
        public bool TryInstallReplica(FurnitureDesignRecord record, out string reason) { reason = null!; return true; }
        public bool TryRemoveReplica(int index, out string reason) { reason = null!; return true; }
        public int EnsureReplicaIntegrity(IReadOnlyList<FurnitureDesignRecord> records, List<int> reinstalled) => 0;
        public int SweepClientLibraryLeaks(IReadOnlyCollection<int> allowedIndices, List<int> removed) => 0;
        public bool TryRefreshFurnitureInventory(out int slotCount, out string reason) { slotCount = 0; reason = null!; return true; }
        public bool TryCaptureFurnitureInventory(List<int> indices, out string reason) { reason = null!; return true; }
        public bool TryShowClientMessage(string text) => true;
        public void Shutdown() { }
        public string Describe() => "test";
    }

    [Fact]
    public void HostsOwnDesignMadeJustBeforeAClientRequestStillReachesTheClient()
    {
        var net = new FakeNet();
        net.Ports.Remove(typeof(IPeerBroadcastPort)); // the synced client is reached without a player list
        var table = new HostTable();
        double now = 1.0;
        // The clock lambda captures now, so a later now += 1.0 moves the module's time without
        // waiting.
        var module = new FurnitureSyncModule(table, clock: () => now);
        module.Attach(net);
        // This first tick reads the still-empty table, so anything added afterwards is a change
        // the module has to notice.
        module.Tick(new ModuleTickContext(1, now, 0.016f, true, true));
        // Client 1 joins here and becomes a synced client that later updates must reach.
        net.Receive(1, MessageType.FurnitureDesignSyncRequest, new FurnitureDesignSyncRequest { Reason = "join" });

        // The host's hammer makes a design; the client's own request lands before the next poll.
        table.Add("HostChair");
        // Arrives after HostChair was added but before any tick, so when the module handles it the
        // table already holds a design added since the last poll; the request's own design becomes
        // index 1.
        net.Receive(1, MessageType.FurnitureDesignRequest, new FurnitureDesignRequest { Sequence = 1, Op = FurnitureDesignOp.Rename, StartY = 70, BaseDesignIndex = 0, Name = "BobTable" });
        // Advancing the clock before the tick gives the module elapsed time in which to poll the
        // table again.
        now += 1.0;
        module.Tick(new ModuleTickContext(2, now, 0.016f, true, true));

        // Gathers design names from every FurnitureDesignState sent to client 1, across all
        // messages, so the test passes whether both designs arrive together or in separate
        // updates.
        var sentNames = net.Sent.Where(s => s.ClientId == 1 && s.Type == MessageType.FurnitureDesignState)
            .SelectMany(s => FurnitureDesignState.Parser.ParseFrom(s.Payload).Designs.Select(d => d.Name)).ToList();
        Assert.Contains("BobTable", sentNames);
        // Fails if only the requested design reached the client and the host-made one, added in
        // the same gap between polls, was skipped.
        Assert.Contains("HostChair", sentNames);
    }

    [Fact]
    public void NewDesignUploadedAsNonImportIsRefusedWhileTheHostDisallowsImport()
    {
        var net = new FakeNet();
        var table = new HostTable();
        table.Add("HostChair");
        double now = 1.0;
        // allowFurnitureImport returns false for the whole test, so any upload that brings a
        // design the host never sent must be refused.
        var module = new FurnitureSyncModule(table, allowFurnitureImport: () => false, clock: () => now);
        module.Attach(net);
        module.Tick(new ModuleTickContext(1, now, 0.016f, true, true));

        // Moving the host's design into a set is no import; a design the host never sent is one, whatever the flag says.
        var regroup = new FurnitureLibraryRequest { Sequence = 1, ReplaceSets = true, IsImport = false };
        // Same index, name and content as the host's record, with only the set name changed to
        // Chairs, so it is a known design being regrouped.
        regroup.Designs.Add(FurnitureDesignCodec.ToProto(new FurnitureDesignRecord(0, 2, "HostChair", 0, -1, "Chairs", new int[8])));
        net.Receive(1, MessageType.FurnitureLibraryRequest, regroup);
        var smuggled = new FurnitureLibraryRequest { Sequence = 2, ReplaceSets = true, IsImport = false };
        // Index 5 does not exist in the host table, which holds only index 0, so this upload
        // brings a new design even though IsImport is false.
        smuggled.Designs.Add(FurnitureDesignCodec.ToProto(new FurnitureDesignRecord(5, 2, "PackSofa", 0, -1, "", new int[8])));
        net.Receive(1, MessageType.FurnitureLibraryRequest, smuggled);

        var results = net.Sent.Where(s => s.ClientId == 1 && s.Type == MessageType.FurnitureLibraryResult)
            .Select(s => FurnitureLibraryResult.Parser.ParseFrom(s.Payload)).ToList();
        // Results are compared in arrival order: sequence 1 accepted with an empty reason,
        // sequence 2 refused with import-disabled.
        Assert.Equal(new[] { (1L, true, ""), (2L, false, "import-disabled") }, results.Select(r => (r.Sequence, r.Accepted, r.Reason)));
    }

    [Fact]
    public void HostDesignMadeJustBeforeAnotherClientsFullSyncStillReachesTheSyncedClient()
    {
        var net = new FakeNet();
        net.Ports.Remove(typeof(IPeerBroadcastPort)); // the synced client is reached without a player list
        var table = new HostTable();
        double now = 1.0;
        var module = new FurnitureSyncModule(table, clock: () => now);
        module.Attach(net);
        module.Tick(new ModuleTickContext(1, now, 0.016f, true, true));
        net.Receive(1, MessageType.FurnitureDesignSyncRequest, new FurnitureDesignSyncRequest { Reason = "join" });

        // The host's hammer makes a design; a second client joins before the next poll.
        table.Add("HostChair");
        // Client 2's full sync request lands in the same gap between polls, after HostChair was
        // added.
        net.Receive(2, MessageType.FurnitureDesignSyncRequest, new FurnitureDesignSyncRequest { Reason = "join" });
        now += 1.0;
        module.Tick(new ModuleTickContext(2, now, 0.016f, true, true));

        // Only messages to client 1 are collected; client 2's full sync would carry HostChair
        // anyway, so the check is on the client that synced earlier.
        var sentNames = net.Sent.Where(s => s.ClientId == 1 && s.Type == MessageType.FurnitureDesignState)
            .SelectMany(s => FurnitureDesignState.Parser.ParseFrom(s.Payload).Designs.Select(d => d.Name)).ToList();
        Assert.Contains("HostChair", sentNames);
    }

    [Fact]
    public void SyncedClientAsksForAFullSyncWhenTheHostsContentTableNamesADesignItLacks()
    {
        // Hosting = false makes the module act as a client; LocalClientId 3 is this peer's own id.
        var net = new FakeNet { Hosting = false, LocalClientId = 3 };
        // The table reports itself as a client replica, and the clock is fixed at 1.0 because
        // timing plays no part here.
        var module = new FurnitureSyncModule(new HostTable { Client = true }, clock: () => 1.0);
        module.Attach(net);
        module.Tick(new ModuleTickContext(1, 1.0, 0.016f, true, true));
        // Sender 0 is the host. A full, empty design state followed by a full content state at
        // revision 1 completes the initial sync.
        net.Receive(0, MessageType.FurnitureDesignState, new FurnitureDesignState { Revision = 1, Full = true });
        net.Receive(0, MessageType.FurnitureContentState, new FurnitureContentState { Revision = 1, Full = true });
        Assert.True(module.IsSynced);

        // A later content table lists a design whose state never reached this client.
        var content = new FurnitureContentState { Revision = 2 };
        content.DesignIndices.Add(0);
        // The hash comes from a record built exactly as HostTable.Add builds one, so it names a
        // design at index 0 that this client never received.
        content.DesignHashes.Add(new FurnitureDesignRecord(0, 2, "HostChair", 0, -1, "", new int[8]).ContentHash);
        net.Receive(0, MessageType.FurnitureContentState, content);
        // The tick lets the module act on the gap between the content table and its empty design
        // list.
        module.Tick(new ModuleTickContext(2, 1.1, 0.016f, true, true));

        // Two requests in all: one from the initial sync and one triggered by the unknown design
        // in the later content table.
        Assert.Equal(2, net.Sent.Count(s => s.Type == MessageType.FurnitureDesignSyncRequest));
    }
}
