/*
 * Predicts circuit interactions (button press, switch toggle, furniture switch, rotate) on the
 * client, and checks them again on the host. When the local interact ray hits a cell with an
 * electric element, TryAcceptInteract consumes the input, sends a CircuitInteractionRequestData
 * through the attached callback and records a pending operation under a cell-and-face key. The
 * visible cell value is the saved authoritative value with every pending operation replayed on
 * top. ResolvePresentation and RejectPresentation remove one operation, ApplyAuthoritativeCell
 * replaces the baseline, and DetachPresentation writes baselines back and drops all pending state.
 * TryBuildHostUseRequest checks a client's request against the host's own raycast, terrain and
 * element before turning it into a BlockUseRequestData.
 */
using System;
using System.Collections.Generic;
using Engine;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Modules;
using LanriZo.Net;

namespace LanriZo.Engine {
    /// <summary>エンティティ実行時に二重適用と presentation overlay 競合を防ぐ。</summary>
    public sealed class CircuitUseInputSink : IEntityUseInputSink, ICircuitPresentationPort, ICircuitInteractionHostPort {
        /// <summary>
        /// Cap on the total number of pending operations across all keys, as counted by
        /// PendingCount. At this limit, new circuit interactions are still consumed but are not
        /// sent.
        /// </summary>
        private const int MaximumPendingOperations = 256;
        /// <summary>
        /// Used only to write the edited PlayerInput back into ComponentInput's m_playerInput
        /// field.
        /// </summary>
        private readonly IModParentField m_parentField;
        /// <summary>
        /// Host-side lookup of client avatars. When it is null, TryBuildHostUseRequest fails every
        /// request with client-player-miner-unavailable.
        /// </summary>
        private readonly NetworkAvatarSpawner? m_spawner;
        /// <summary>
        /// Pending operations per cell and mounting face, in send order. ApplyPresentation replays
        /// each list in that order.
        /// </summary>
        private readonly Dictionary<CircuitCellKey, List<PendingOperation>> m_pending = new();
        /// <summary>
        /// Baseline that pending operations are replayed onto. It is set on the first accepted
        /// request for a key and removed once that key has no pending operations left.
        /// </summary>
        private readonly Dictionary<CircuitCellKey, int> m_authoritativeValues = new();
        /// <summary>
        /// Transport callback. If it returns false or throws, the request leaves no pending state.
        /// </summary>
        private Func<CircuitInteractionRequestData, bool>? m_setCircuitRequest;
        /// <summary>
        /// Project that the pending state belongs to. When GameManager.Project differs from it,
        /// TryAcceptInteract clears both dictionaries.
        /// </summary>
        private Project? m_project;
        private long m_nextRequestId;

        /// <summary>
        /// parentField is required and spawner is optional; without a spawner, host validation
        /// cannot find client players.
        /// </summary>
        public CircuitUseInputSink(IModParentField parentField, NetworkAvatarSpawner? spawner = null) {
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
            m_spawner = spawner;
        }

        /// <summary>
        /// Receives interactions whose target cell has no recognised circuit element.
        /// </summary>
        public IEntityUseInputSink? Fallback { get; set; }
        /// <summary>
        /// Walks every list on each call, so its cost grows with the number of keys.
        /// </summary>
        public int PendingCount { get { int count = 0; foreach (var operations in m_pending.Values) count += operations.Count; return count; } }

        /// <summary>
        /// This setter and the next one assign the same field, so whichever is called last decides
        /// the transport.
        /// </summary>
        public void SetCircuitRequest(Func<CircuitInteractionRequestData, bool>? callback) { m_setCircuitRequest = callback; }
        public void SetCircuitRequestSink(Func<CircuitInteractionRequestData, bool>? callback) { m_setCircuitRequest = callback; }

        /// <summary>
        /// Host-side check of a client request, run in order: ids and face, client miner, target
        /// cell and chunk, finite ray, ray length, host raycast hit, block contents, then element
        /// kind and face. On failure it returns false with a short reason code and a default
        /// useRequest.
        /// </summary>
        public bool TryBuildHostUseRequest(int clientId, in CircuitInteractionRequestData circuitRequest, out BlockUseRequestData useRequest, out string? reason) {
            useRequest = default;
            reason = null;
            // Faces are 0..5 because element lookups scan exactly six faces.
            if (clientId <= 0 || circuitRequest.RequestId <= 0 || circuitRequest.MountingFace is < 0 or > 5) { reason = "invalid-client-request"; return false; }
            if (m_spawner is null || !m_spawner.TryGet(clientId, out var player) || player?.ComponentPlayer?.ComponentMiner is null) { reason = "client-player-miner-unavailable"; return false; }
            var project = GameManager.Project; var terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            if (terrain is null || !terrain.IsCellValid(circuitRequest.X, circuitRequest.Y, circuitRequest.Z) || terrain.GetChunkAtCell(circuitRequest.X, circuitRequest.Z) is null) { reason = "target-cell-or-chunk-unavailable"; return false; }
            if (!IsFinite(circuitRequest.RayX) || !IsFinite(circuitRequest.RayY) || !IsFinite(circuitRequest.RayZ) || !IsFinite(circuitRequest.DirectionX) || !IsFinite(circuitRequest.DirectionY) || !IsFinite(circuitRequest.DirectionZ)) { reason = "non-finite-ray"; return false; }
            var direction = new Vector3(circuitRequest.DirectionX, circuitRequest.DirectionY, circuitRequest.DirectionZ);
            // A squared length under 0.0001 means a length under 0.01, which is rejected here
            // before Vector3.Normalize.
            if (direction.LengthSquared() < 0.0001f) { reason = "zero-ray-direction"; return false; }
            var ray = new Ray3(new Vector3(circuitRequest.RayX, circuitRequest.RayY, circuitRequest.RayZ), Vector3.Normalize(direction));
            TerrainRaycastResult? result;
            // Raycasts from the client's own miner on the host, using the client's ray origin. An
            // exception's type name becomes part of the reason.
            try { result = player.ComponentPlayer.ComponentMiner.Raycast<TerrainRaycastResult>(ray, RaycastMode.Interaction, true, true, true); }
            catch (Exception exception) { reason = "host-raycast-" + exception.GetType().Name; return false; }
            // Only the hit cell coordinates must match; the hit face may differ from the requested
            // mounting face.
            if (!result.HasValue || result.Value.CellFace.X != circuitRequest.X || result.Value.CellFace.Y != circuitRequest.Y || result.Value.CellFace.Z != circuitRequest.Z) { reason = "raycast-target-mismatch"; return false; }
            int value = terrain.GetCellValue(circuitRequest.X, circuitRequest.Y, circuitRequest.Z);
            // Only contents are compared, so data bits such as lever state or rotation may differ.
            // For example, a switch already toggled by another request still passes.
            if (Game.Terrain.ExtractContents(value) != Game.Terrain.ExtractContents(circuitRequest.ExpectedCellValue)) { reason = "target-block-changed"; return false; }
            var electricity = project?.FindSubsystem<SubsystemElectricity>(false);
            ElectricElement? element = null;
            int actualFace = -1;
            // Takes the first face from 0 to 5 that has an element. TryAcceptInteract uses the
            // same scan, so both sides pick the same face.
            if (electricity is not null) for (int face = 0; face < 6; face++) { element = electricity.GetElectricElement(circuitRequest.X, circuitRequest.Y, circuitRequest.Z, face); if (element is not null) { actualFace = face; break; } }
            if (actualFace != circuitRequest.MountingFace || !MatchesOperation(element, circuitRequest.Kind)) { reason = "target-operation-mismatch"; return false; }
            var hitPosition = ray.Position;
            // Uses the face from the host raycast, the block contents without data, and the ray
            // origin as the position. Reach is clamped from below, so a Reach of 0 becomes 0.25.
            useRequest = new BlockUseRequestData(circuitRequest.RequestId, circuitRequest.X, circuitRequest.Y, circuitRequest.Z, result.Value.CellFace.Face, Game.Terrain.ExtractContents(value), 0, hitPosition.X, hitPosition.Y, hitPosition.Z, ray.Direction.X, ray.Direction.Y, ray.Direction.Z, true, Math.Max(0.25f, circuitRequest.Reach));
            return true;
        }

        /// <summary>
        /// True if any of the six face keys for this cell still has an operation in flight.
        /// </summary>
        public bool HasPendingOperationAt(int x, int y, int z) {
            var point = new Point3(x, y, z);
            for (int face = 0; face < 6; face++) if (m_pending.TryGetValue(new CircuitCellKey(point, face), out var operations) && operations.Count > 0) return true;
            return false;
        }

        /// <summary>
        /// Client-side entry. Returns false when there is no input, project, interact ray, hit or
        /// terrain. Once a recognised element is found it returns true even if the request was not
        /// sent, so Fallback is not asked.
        /// </summary>
        public bool TryAcceptInteract(ComponentInput input, ComponentPlayer player) {
            if (input is null || player?.ComponentMiner is null) return false;
            var project = GameManager.Project;
            if (project is null) return false;
            // Pending entries from another project would point at cells in a different world, so
            // they are discarded.
            if (!ReferenceEquals(project, m_project)) { m_project = project; m_pending.Clear(); m_authoritativeValues.Clear(); }
            Ray3? ray = input.PlayerInput.Interact;
            if (!ray.HasValue) return false;
            TerrainRaycastResult? result;
            try { result = player.ComponentMiner.Raycast<TerrainRaycastResult>(ray.Value, RaycastMode.Interaction, true, true, true); }
            catch (Exception exception) { LogProblem("raycast", exception.GetType().Name + ": " + exception.Message); return false; }
            if (!result.HasValue) return false;
            CellFace target = result.Value.CellFace;
            var terrain = project.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            if (terrain is null) return false;
            int targetValue = terrain.GetCellValue(target.X, target.Y, target.Z);
            var electricity = project.FindSubsystem<SubsystemElectricity>(false);
            ElectricElement? element = null;
            int actualFace = -1;
            if (electricity is not null) for (int face = 0; face < 6; face++) { var candidate = electricity.GetElectricElement(target.X, target.Y, target.Z, face); if (candidate is not null) { element = candidate; actualFace = face; break; } }
            CircuitInteractionKind kind;
            // This mapping must agree with MatchesOperation, or the host rejects the request as
            // target-operation-mismatch.
            if (element is ButtonElectricElement or ButtonFurnitureElectricElement) kind = CircuitInteractionKind.ButtonPress;
            else if (element is SwitchElectricElement) kind = CircuitInteractionKind.SwitchToggle;
            else if (element is SwitchFurnitureElectricElement) kind = CircuitInteractionKind.FurnitureSwitch;
            else if (element is RotateableElectricElement) kind = CircuitInteractionKind.Rotate;
            else return Fallback is not null && Fallback.TryAcceptInteract(input, player);
            // If the input cannot be cleared, the interaction is claimed but nothing is sent or
            // predicted.
            if (!TryConsumeInteract(input)) return true;
            if (m_setCircuitRequest is null) { LogProblem("request-sink", "circuit interaction sink is not attached"); return true; }
            if (PendingCount >= MaximumPendingOperations) { LogProblem("pending-limit", "pending operation limit reached"); return true; }
            var key = new CircuitCellKey(target.Point, actualFace);
            // While operations are in flight, the stored authoritative value is used, not the
            // predicted terrain value. A second click therefore stacks on the real base instead of
            // on the first prediction.
            int presentationBase = GetPresentationBase(key, terrain, targetValue);
            long requestId = NextRequestId();
            var direction = ray.Value.Direction;
            // targetValue is the current terrain value, which may already be predicted. The host
            // compares only its contents.
            var circuitRequest = new CircuitInteractionRequestData(requestId, kind, target.X, target.Y, target.Z, actualFace, targetValue, ray.Value.Position.X, ray.Value.Position.Y, ray.Value.Position.Z, direction.X, direction.Y, direction.Z, EngineReach.LocalReach());
            bool queued;
            try { queued = m_setCircuitRequest(circuitRequest); }
            catch (Exception exception) { queued = false; LogProblem("request-send", exception.GetType().Name + ": " + exception.Message); }
            if (!queued) { LogProblem("request-send", "request was not accepted by the circuit transport"); return true; }
            // The baseline is saved only after the transport accepts the request, and never
            // overwrites an existing one.
            if (!m_authoritativeValues.ContainsKey(key)) m_authoritativeValues[key] = presentationBase;
            var operation = new PendingOperation { RequestId = requestId, Kind = kind, Point = target.Point };
            if (!m_pending.TryGetValue(key, out var operations)) { operations = new List<PendingOperation>(); m_pending.Add(key, operations); }
            operations.Add(operation);
            // Example: the baseline shows a switch lever off and two toggles are pending, so the
            // replay goes off, on, off and the cell shows off.
            ApplyPresentation(project, key, m_authoritativeValues[key], operations);
            PlayClick(electricity?.SubsystemAudio, target.Point);
            return true;
        }

        public void ResolvePresentation(long requestId, int authoritativeCellValue) { ResolvePendingPresentation(requestId, authoritativeCellValue); }
        public void RejectPresentation(long requestId, int? authoritativeCellValue) { ResolvePendingPresentation(requestId, authoritativeCellValue); }

        /// <summary>
        /// Unknown or already-resolved ids are ignored. A given value becomes the new baseline.
        /// With no value and no saved baseline, the key is dropped without repainting.
        /// </summary>
        private void ResolvePendingPresentation(long requestId, int? authoritativeCellValue) {
            if (!TryFindPending(requestId, out var key, out var operations, out int index)) return;
            operations.RemoveAt(index);
            if (authoritativeCellValue.HasValue) {
                m_authoritativeValues[key] = authoritativeCellValue.Value;
            } else if (!m_authoritativeValues.TryGetValue(key, out _)) {
                LogProblem("rollback-baseline", "rejected operation has no authoritative cell value or saved presentation baseline at " + key.Point.X + "," + key.Point.Y + "," + key.Point.Z);
                m_pending.Remove(key);
                return;
            }
            ApplyOrForget(GameManager.Project, key, operations, m_authoritativeValues[key]);
        }

        /// <summary>別AOI等の権限値はoverlayがあれば下段値とし、素地は上段値を保つ。</summary>
        public void ApplyAuthoritativeCell(int x, int y, int z, int mountingFace, int authoritativeCellValue) {
            // With pending operations, the new value becomes the base they are replayed onto.
            // Otherwise it is written directly and the key is forgotten.
            var project = GameManager.Project;
            var key = new CircuitCellKey(new Point3(x, y, z), mountingFace);
            m_authoritativeValues[key] = authoritativeCellValue;
            if (m_pending.TryGetValue(key, out var operations)) ApplyPresentation(project, key, authoritativeCellValue, operations);
            else { ApplyCellPresentation(project, key.Point, authoritativeCellValue); m_authoritativeValues.Remove(key); }
        }

        /// <summary>切断/AOI終了後、権限値だけを残す。pendingの所有権も放棄する。</summary>
        public void DetachPresentation() {
            // Writes every saved baseline back over the predicted cells. Clearing m_project makes
            // the next interaction treat the current project as new.
            var project = GameManager.Project;
            foreach (var pair in m_authoritativeValues) ApplyCellPresentation(project, pair.Key.Point, pair.Value);
            m_pending.Clear();
            m_authoritativeValues.Clear();
            m_project = null;
        }

        /// <summary>
        /// Returns the stored baseline for the key if one exists, otherwise the given current
        /// value.
        /// </summary>
        private int GetPresentationBase(CircuitCellKey key, Game.Terrain terrain, int currentValue) {
            return m_authoritativeValues.TryGetValue(key, out int authoritative) ? authoritative : currentValue;
        }

        /// <summary>
        /// When there is no terrain or no operation left, paints the authoritative value and
        /// forgets the key. Otherwise it replays the remaining operations.
        /// </summary>
        private void ApplyOrForget(Project? project, CircuitCellKey key, List<PendingOperation> operations, int authoritativeValue) {
            var terrain = project?.FindSubsystem<SubsystemTerrain>(false);
            if (project is null || terrain is null || operations.Count == 0) {
                ApplyCellPresentation(project, key.Point, authoritativeValue);
                m_pending.Remove(key);
                m_authoritativeValues.Remove(key);
                return;
            }
            ApplyPresentation(project, key, authoritativeValue, operations);
        }

        /// <summary>
        /// Starts from the authoritative value and applies each pending operation in order.
        /// ButtonPress and FurnitureSwitch leave the value unchanged, and SwitchToggle only acts
        /// when the contents are SwitchBlock.
        /// </summary>
        private void ApplyPresentation(Project? project, CircuitCellKey key, int authoritativeValue, List<PendingOperation> operations) {
            int desired = authoritativeValue;
            for (int index = 0; index < operations.Count; index++) {
                var operation = operations[index];
                // Contents and data are read from the running desired value, so each Rotate adds
                // one step on top of earlier ones.
                int contents = Game.Terrain.ExtractContents(desired);
                int data = Game.Terrain.ExtractData(desired);
                if (operation.Kind == CircuitInteractionKind.SwitchToggle && contents == SwitchBlock.Index) desired = SwitchBlock.SetLeverState(desired, !SwitchBlock.GetLeverState(desired));
                else if (operation.Kind == CircuitInteractionKind.FurnitureSwitch) {
                    // 保存型要素の ReplaceState は保存・近接通知を行うため pending 中は触らない。
                }
                else if (operation.Kind == CircuitInteractionKind.Rotate) desired = Game.Terrain.ReplaceData(desired, RotateableMountedElectricElementBlock.SetRotation(data, RotateableMountedElectricElementBlock.GetRotation(data) + 1));
            }
            var terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            // Skips the write when the cell already shows the desired value.
            if (terrain is null || terrain.GetCellValue(key.Point.X, key.Point.Y, key.Point.Z) == desired) return;
            ApplyCellPresentation(project, key.Point, desired);
        }

        /// <summary>
        /// Returns false and logs a message when the terrain or the cell's chunk is missing. After
        /// the fast write, it lowers the chunk neighbourhood's state to Valid so the terrain
        /// updater processes the change again.
        /// </summary>
        private bool ApplyCellPresentation(Project? project, Point3 point, int value) {
            var terrain = project?.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
            if (terrain is null) { LogProblem("presentation-world", "terrain is unavailable at " + point.X + "," + point.Y + "," + point.Z); return false; }
            if (terrain.GetChunkAtCell(point.X, point.Z) is null) { LogProblem("presentation-chunk", "chunk is unavailable for predicted cell " + point.X + "," + point.Y + "," + point.Z); return false; }
            terrain.SetCellValueFast(point.X, point.Y, point.Z, value);
            var chunk = terrain.GetChunkAtCell(point.X, point.Z);
            if (chunk is not null) project!.FindSubsystem<SubsystemTerrain>(false)?.TerrainUpdater?.DowngradeChunkNeighborhoodState(chunk.Coords, 0, TerrainChunkState.Valid, true);
            return true;
        }

        /// <summary>
        /// Clears Interact on the read value and writes it back into ComponentInput's private
        /// m_playerInput, so later readers do not act on the same interact. Failure is logged and
        /// reported as false.
        /// </summary>
        private bool TryConsumeInteract(ComponentInput input) {
            try {
                var fields = input.PlayerInput;
                fields.Interact = null;
                m_parentField.ModifyParentField(input, "m_playerInput", fields, typeof(ComponentInput));
                return true;
            }
            catch (Exception exception) { LogProblem("input-clear", exception.GetType().Name + ": " + exception.Message); return false; }
        }

        /// <summary>
        /// Linear search over every key and list. On a miss, key, operations and index are left at
        /// default, null and -1.
        /// </summary>
        private bool TryFindPending(long requestId, out CircuitCellKey key, out List<PendingOperation> operations, out int index) {
            foreach (var pair in m_pending) {
                for (int operationIndex = 0; operationIndex < pair.Value.Count; operationIndex++) if (pair.Value[operationIndex].RequestId == requestId) { key = pair.Key; operations = pair.Value; index = operationIndex; return true; }
            }
            key = default; operations = null!; index = -1; return false;
        }

        /// <summary>
        /// Wraps from long.MaxValue to 1, so ids stay positive and pass the host's RequestId &gt; 0
        /// check.
        /// </summary>
        private long NextRequestId() { m_nextRequestId = m_nextRequestId == long.MaxValue ? 1 : m_nextRequestId + 1; return m_nextRequestId; }
        /// <summary>
        /// Mirrors the kind selection in TryAcceptInteract. Any kind other than the four listed
        /// never matches.
        /// </summary>
        private static bool MatchesOperation(ElectricElement? element, CircuitInteractionKind kind) {
            return kind == CircuitInteractionKind.ButtonPress ? element is ButtonElectricElement or ButtonFurnitureElectricElement
                : kind == CircuitInteractionKind.SwitchToggle ? element is SwitchElectricElement
                : kind == CircuitInteractionKind.FurnitureSwitch ? element is SwitchFurnitureElectricElement
                : kind == CircuitInteractionKind.Rotate && element is RotateableElectricElement;
        }
        /// <summary>
        /// A value counts as finite when it is neither NaN nor infinite.
        /// </summary>
        private static bool IsFinite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        private static void PlayClick(SubsystemAudio? audio, Point3 point) { audio?.PlaySound("Audio/Click", 1, 0, new Vector3(point.X, point.Y, point.Z), 2, true); }
        /// <summary>
        /// Every problem is logged as a warning with a fixed prefix followed by the code and
        /// detail.
        /// </summary>
        private static void LogProblem(string code, string detail) { ModLog.Warn("[ZalneRex] circuit interaction " + code + ": " + detail); }
        /// <summary>
        /// Explicit interface member that forwards to the public method.
        /// </summary>
        bool ICircuitInteractionHostPort.TryBuildHostUseRequest(int clientId, in CircuitInteractionRequestData circuitRequest, out BlockUseRequestData useRequest, out string? reason) { return TryBuildHostUseRequest(clientId, circuitRequest, out useRequest, out reason); }

        /// <summary>
        /// Lookups go through the dictionary key, so Point here is kept for reference only.
        /// </summary>
        private sealed class PendingOperation {
            public long RequestId;
            public CircuitInteractionKind Kind;
            public Point3 Point;
        }
        /// <summary>
        /// Equality and hash use both point and face, so two faces of the same cell are separate
        /// keys.
        /// </summary>
        private readonly struct CircuitCellKey : IEquatable<CircuitCellKey> {
            public readonly Point3 Point;
            public readonly int Face;
            public CircuitCellKey(Point3 point, int face) { Point = point; Face = face; }
            public bool Equals(CircuitCellKey other) { return Point.Equals(other.Point) && Face == other.Face; }
            public override bool Equals(object? obj) { return obj is CircuitCellKey key && Equals(key); }
            public override int GetHashCode() { return HashCode.Combine(Point, Face); }
        }
    }
}
