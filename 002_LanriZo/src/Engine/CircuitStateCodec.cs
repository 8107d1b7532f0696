/*
 * Converts the live circuit elements of an electricity subsystem into protocol CircuitElementState
 * records and writes such records back, reading and setting the elements' non-public fields by
 * name through an injected IModParentField. The capture methods walk the subsystem's element set,
 * assign each element to a 16-cell chunk column by its cell face, encode voltages, flags, delay
 * histories and pending simulation steps, and sort the result by coordinate and face. Apply and
 * ApplyOperationEvent restore fields, persistent voltages and queue entries, then redraw LED and
 * seven-segment glow points. ComputeHash and ComputeCapturedHash fold non-display states into an
 * FNV-1a checksum.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Engine;
using Game;
using Google.Protobuf.Collections;
using TProtocol = LanriZo.Protocol.Circuit;
using LanriZo.Terrain;

namespace LanriZo.Engine
{
    /// <summary>
    /// Holds no subsystem of its own: every public method takes the SubsystemElectricity to work
    /// on. The instance keeps only the field accessor, two scratch lists and the seven-segment
    /// diagnostic counters and strings, so state carries over between calls on the same codec.
    /// </summary>
    public sealed class CircuitStateCodec
    {
        /// <summary>
        /// FNV-1a 32-bit offset basis. It seeds both the state checksums and the per-type codes, so
        /// changing it changes every ElementType value and every checksum.
        /// </summary>
        const uint FnvOffsetBasis = 2166136261;

        /// <summary>
        /// FNV-1a 32-bit prime, multiplied in after each byte is XORed into the hash by Hash and
        /// GetStableTypeCode.
        /// </summary>
        const uint FnvPrime = 16777619;

        /// <summary>
        /// Caps how many future delay-gate history entries CaptureScheduledVoltages turns into
        /// scheduled voltages. The earliest 300 by step are kept and any later ones are dropped.
        /// </summary>
        const int MaximumDelayHistoryEntries = 300;

        /// <summary>
        /// Upper bound for every encoded remaining-step count, both for scheduled voltages and for
        /// NextSimulationSteps. A target 12000 steps ahead is written as 10000.
        /// </summary>
        const int MaximumScheduledSteps = 10000;

        /// <summary>
        /// Shared comparers hold no state, so the sorting in CaptureScheduledVoltages and the order
        /// check in HashState need no comparer allocated per call.
        /// </summary>
        static readonly IComparer<KeyValuePair<int, float>> s_delayHistoryComparer = new DelayHistoryComparer();
        static readonly IComparer<TProtocol.CircuitScheduledVoltage> s_scheduledVoltageComparer = new ScheduledVoltageComparer();

        /// <summary>
        /// Every read and write of a named non-public field goes through this accessor. The
        /// constructor rejects null, so later calls never check it.
        /// </summary>
        readonly SuAPI.IModParentField m_parentField;

        /// <summary>
        /// Reusable buffer of history entries at or after the current step. It is cleared at the
        /// start of each CaptureScheduledVoltages call, so its contents have no meaning outside
        /// that call.
        /// </summary>
        readonly List<KeyValuePair<int, float>> m_delayHistoryScratch = new List<KeyValuePair<int, float>>(MaximumDelayHistoryEntries);

        /// <summary>
        /// Reusable buffer of converted scheduled voltages. It is copied into the protocol list at
        /// the end of CaptureScheduledVoltages and cleared at the start of the next call.
        /// </summary>
        readonly List<TProtocol.CircuitScheduledVoltage> m_scheduledVoltageScratch = new List<TProtocol.CircuitScheduledVoltage>(MaximumDelayHistoryEntries);

        /// <summary>
        /// Counts seven-segment elements passed through CaptureElement. Like the apply counter and
        /// the two last-state strings, it only feeds DescribeDiagnostics.
        /// </summary>
        long m_sevenSegmentCaptures;

        long m_sevenSegmentApplies;

        /// <summary>
        /// Text from DescribeSevenSegmentState for the most recently captured seven-segment
        /// display. It stays "none" until one is captured.
        /// </summary>
        string m_lastSevenSegmentCapture = "none";

        /// <summary>
        /// Text for the most recently applied seven-segment display, set at the end of a successful
        /// type branch in Apply.
        /// </summary>
        string m_lastSevenSegmentApply = "none";

        public CircuitStateCodec(SuAPI.IModParentField parentField)
        {
            m_parentField = parentField ?? throw new ArgumentNullException(nameof(parentField));
        }

        /// <summary>
        /// Builds a one-line summary from the counters and last descriptions, for example
        /// sevenSegment(captured=3 last=... applied=0 last=none).
        /// </summary>
        public string DescribeDiagnostics()
        {
            return "sevenSegment(captured=" + m_sevenSegmentCaptures + " last=" + m_lastSevenSegmentCapture + " applied=" + m_sevenSegmentApplies + " last=" + m_lastSevenSegmentApply + ")";
        }

        /// <summary>
        /// Type codes of the five display element types, computed once from their full names by
        /// GetStableTypeCode. IsDisplayElementType compares against these to keep displays out of
        /// both checksums.
        /// </summary>
        static readonly uint s_sevenSegmentTypeCode = GetStableTypeCode(typeof(SevenSegmentDisplayElectricElement));

        static readonly uint s_fourLedTypeCode = GetStableTypeCode(typeof(FourLedElectricElement));

        static readonly uint s_oneLedTypeCode = GetStableTypeCode(typeof(OneLedElectricElement));

        static readonly uint s_ledTypeCode = GetStableTypeCode(typeof(LedElectricElement));

        static readonly uint s_multicoloredLedTypeCode = GetStableTypeCode(typeof(MulticoloredLedElectricElement));

        /// <summary>
        /// Counts the states whose ElementType equals the seven-segment code. Null entries are
        /// skipped rather than rejected, but a null sequence throws.
        /// </summary>
        public static int CountSevenSegmentStates(IEnumerable<TProtocol.CircuitElementState> states)
        {
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            return states.Count(state => state != null && state.ElementType == s_sevenSegmentTypeCode);
        }

        public static uint SevenSegmentTypeCode
        {
            get
            {
                return s_sevenSegmentTypeCode;
            }
        }

        /// <summary>
        /// Answers for encoded type codes what IsDisplayElement answers for live elements. Both
        /// list the same five types, so the elements left out of the hashes match the elements
        /// refreshed by RefreshDisplayElements.
        /// </summary>
        public static bool IsDisplayElementType(uint typeCode)
        {
            return typeCode == s_sevenSegmentTypeCode ||
                typeCode == s_fourLedTypeCode ||
                typeCode == s_oneLedTypeCode ||
                typeCode == s_ledTypeCode ||
                typeCode == s_multicoloredLedTypeCode;
        }

        /// <summary>
        /// Lets every LED and seven-segment element in the subsystem recompute its own presentation
        /// by calling its Simulate method directly. Non-display elements are not touched.
        /// </summary>
        public void RefreshDisplayElements(SubsystemElectricity subsystem)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            var elements = GetElectricElements(subsystem);
            foreach (var element in elements.Keys)
            {
                if (IsDisplayElement(element))
                {
                    element.Simulate();
                }
            }
        }

        /// <summary>
        /// Redraws one seven-segment display from the level carried in an authoritative state,
        /// without changing any other field or the simulation queue. The element at the state's
        /// face must be a seven-segment display whose live type code equals state.ElementType. If
        /// not, or on any later failure, the method returns false with a message that names the
        /// position.
        /// </summary>
        public bool RefreshSevenSegmentPresentation(
            SubsystemElectricity subsystem,
            TProtocol.CircuitElementState state,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            error = null;
            try
            {
                // The checked cast turns a MountingFace too large for int into an
                // OverflowException, which the catch below turns into the error string.
                var element = subsystem.GetElectricElement(state.X, state.Y, state.Z, checked((int)state.MountingFace));
                if (!(element is SevenSegmentDisplayElectricElement))
                {
                    throw new InvalidOperationException(
                        "Authoritative state is not a seven-segment display.");
                }
                // The is-test accepts subclasses, but type codes come from the exact full type
                // name, so a different seven-segment subclass at the position is rejected here.
                if (GetStableTypeCode(element.GetType()) != state.ElementType)
                {
                    throw new InvalidOperationException(
                        "Seven-segment element type code does not match the live element.");
                }
                // RefreshPresentation clamps the level to 0..15, so a negative level is drawn as
                // level 0.
                RefreshPresentation(element, state.VoltageLevel);
                return true;
            }
            catch (Exception exception)
            {
                error = "Seven-segment presentation refresh failed at (" + state.X + "," +
                    state.Y + "," + state.Z + ") face " + state.MountingFace + ": " +
                    exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Redraws a seven-segment display from its own current m_voltage instead of a received
        /// level. The identity argument supplies only the position and the expected type code. The
        /// voltage is quantized and then clamped to 0..15 by RefreshPresentation, so a live voltage
        /// of 0.6 redraws as level 9.
        /// </summary>
        public bool RefreshSevenSegmentPresentationFromLiveVoltage(
            SubsystemElectricity subsystem,
            TProtocol.CircuitElementState identity,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (identity == null)
            {
                throw new ArgumentNullException(nameof(identity));
            }
            error = null;
            try
            {
                var element = subsystem.GetElectricElement(identity.X, identity.Y, identity.Z, checked((int)identity.MountingFace));
                if (!(element is SevenSegmentDisplayElectricElement))
                {
                    throw new InvalidOperationException(
                        "Authoritative state is not a seven-segment display.");
                }
                if (GetStableTypeCode(element.GetType()) != identity.ElementType)
                {
                    throw new InvalidOperationException(
                        "Seven-segment element type code does not match the live element.");
                }
                // m_voltage may be declared on a base class, and the declaring type is needed to
                // read it, so the hierarchy is searched first.
                var voltageDeclaringType = FindFieldDeclaringType(element.GetType(), "m_voltage");
                if (voltageDeclaringType == null)
                {
                    throw new InvalidOperationException("Seven-segment element has no m_voltage field.");
                }
                var liveVoltageLevel = QuantizeVoltage(GetField<float>(
                    element, "m_voltage", voltageDeclaringType));
                RefreshPresentation(element, liveVoltageLevel);
                return true;
            }
            catch (Exception exception)
            {
                error = "Live seven-segment presentation refresh failed at (" +
                    identity.X + "," + identity.Y + "," + identity.Z + ") face " +
                    identity.MountingFace + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Fills states with one record for each element that belongs to chunk column (chunkX,
        /// chunkZ), sorted by CompareStates, and returns true. The list is cleared first. On any
        /// exception it is cleared again and false is returned, so callers never see a partial
        /// chunk.
        /// </summary>
        public bool CaptureChunk(
            SubsystemElectricity subsystem,
            int chunkX,
            int chunkZ,
            List<TProtocol.CircuitElementState> states,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            states.Clear();
            error = null;
            try
            {
                var elements = GetElectricElements(subsystem);
                foreach (var element in elements.Keys)
                {
                    // Pistons never produce a state in the state-capture methods.
                    if (element is PistonElectricElement)
                    {
                        continue;
                    }
                    else if (element is WireDomainElectricElement)
                    {
                        // Wire-domain elements can span several cells, so each of their faces
                        // inside the chunk becomes its own state, each carrying the same element
                        // readings.
                        foreach (var face in element.CellFaces)
                        {
                            // The arithmetic shift rounds toward negative infinity: X = 37 maps to
                            // chunk 2 and X = -1 to chunk -1, which keeps negative coordinates in
                            // the correct 16-cell column.
                            if (face.X >> 4 != chunkX || face.Z >> 4 != chunkZ)
                            {
                                continue;
                            }
                            states.Add(CaptureElement(subsystem, element, face));
                        }
                        continue;
                    }
                    // Every other element is owned by the chunk of its smallest cell face. A
                    // multi-face element that straddles a chunk boundary is therefore captured
                    // once, not once in each chunk.
                    var stableFace = GetStableCellFace(element);
                    if (stableFace.X >> 4 != chunkX || stableFace.Z >> 4 != chunkZ)
                    {
                        continue;
                    }
                    var state = CaptureElement(subsystem, element, stableFace);
                    states.Add(state);
                }
                // Sorting makes the result independent of dictionary enumeration order.
                // ComputeCapturedHash depends on this order and throws when it is broken.
                states.Sort(CompareStates);
                return true;
            }
            catch (Exception exception)
            {
                states.Clear();
                error = "Circuit chunk capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Re-captures the elements named by identity records and returns their states sorted. Each
        /// identity must carry a face 0..5, name an existing element, and still match that
        /// element's type code. The first mismatch clears states and returns false.
        /// </summary>
        public bool CaptureElements(
            SubsystemElectricity subsystem,
            IList<TProtocol.CircuitElementState> identities,
            List<TProtocol.CircuitElementState> states,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (identities == null)
            {
                throw new ArgumentNullException(nameof(identities));
            }
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            states.Clear();
            error = null;
            try
            {
                foreach (var identity in identities)
                {
                    // A null identity or a face above 5 is rejected before any lookup. This is the
                    // same 0..5 range that Apply enforces.
                    if (identity == null || identity.MountingFace > 5U)
                    {
                        throw new InvalidOperationException("Delta element identity is invalid.");
                    }
                    var element = subsystem.GetElectricElement(
                        identity.X,
                        identity.Y,
                        identity.Z,
                        checked((int)identity.MountingFace));
                    if (element == null)
                    {
                        throw new InvalidOperationException(
                            "No electric element exists at delta cell face (" +
                            identity.X + "," + identity.Y + "," + identity.Z +
                            ") face " + identity.MountingFace + ".");
                    }
                    // The state is keyed by the requested face, not by GetStableCellFace, so a
                    // multi-face element is captured under whichever of its faces the identity
                    // names.
                    var face = new CellFace(
                        identity.X,
                        identity.Y,
                        identity.Z,
                        checked((int)identity.MountingFace));
                    var state = CaptureElement(subsystem, element, face);
                    // When a different kind of element now sits at the face, the call fails
                    // instead of returning a state of another type.
                    if (state.ElementType != identity.ElementType)
                    {
                        throw new InvalidOperationException(
                            "Delta element type changed at cell face (" +
                            identity.X + "," + identity.Y + "," + identity.Z +
                            ") face " + identity.MountingFace + ".");
                    }
                    states.Add(state);
                }
                // Sorted like the chunk captures, so the result can be passed straight to
                // ComputeCapturedHash.
                states.Sort(CompareStates);
                return true;
            }
            catch (Exception exception)
            {
                states.Clear();
                error = "Circuit delta element capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Records the raw terrain cell value of every cell inside the chunk column that holds any
        /// electric element face, keyed "x:y:z", for example "33:64:-7". Unlike the state captures,
        /// this includes pistons. On failure the dictionary is emptied and false is returned.
        /// </summary>
        public bool CaptureChunkTopologyValues(
            SubsystemElectricity subsystem,
            int chunkX,
            int chunkZ,
            IDictionary<string, int> values,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (values == null)
            {
                throw new ArgumentNullException(nameof(values));
            }
            values.Clear();
            error = null;
            try
            {
                var elements = GetElectricElements(subsystem);
                // ToArray takes a snapshot of the element keys, so a change to the element set
                // during the terrain reads cannot break the enumeration.
                foreach (var element in elements.Keys.ToArray())
                {
                    foreach (var face in element.CellFaces)
                    {
                        if (face.X >> 4 != chunkX || face.Z >> 4 != chunkZ)
                        {
                            continue;
                        }
                        var value = subsystem.SubsystemTerrain.Terrain.GetCellValue(
                            face.X, face.Y, face.Z);
                        // When several faces share one cell, each writes the same key with the
                        // same cell value, and the later write replaces the earlier one.
                        values[face.X + ":" + face.Y + ":" + face.Z] = value;
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                values.Clear();
                error = "Circuit topology value capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Captures several chunk columns in one pass over the element set, routing each state to
        /// its chunk's list and skipping elements in chunks that were not requested. It is
        /// all-or-nothing: any exception clears the whole dictionary and returns false.
        /// </summary>
        public bool CaptureChunks(
            SubsystemElectricity subsystem,
            IList<ChunkKey> chunks,
            IDictionary<ChunkKey, List<TProtocol.CircuitElementState>> statesByChunk,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (chunks == null)
            {
                throw new ArgumentNullException(nameof(chunks));
            }
            if (statesByChunk == null)
            {
                throw new ArgumentNullException(nameof(statesByChunk));
            }
            statesByChunk.Clear();
            error = null;
            try
            {
                // Every requested chunk gets a list up front, even if it stays empty, and a chunk
                // listed twice still gets one list. The routing below relies on TryGetValue
                // finding only requested chunks.
                foreach (var chunk in chunks)
                {
                    if (!statesByChunk.ContainsKey(chunk))
                    {
                        statesByChunk.Add(chunk, new List<TProtocol.CircuitElementState>());
                    }
                }
                var elements = GetElectricElements(subsystem);
                foreach (var element in elements.Keys)
                {
                    if (element is PistonElectricElement)
                    {
                        continue;
                    }
                    else if (element is WireDomainElectricElement)
                    {
                        foreach (var face in element.CellFaces)
                        {
                            // Each wire face is routed on its own, so one wire element can add
                            // states to several requested chunks.
                            var chunk = new ChunkKey(face.X >> 4, face.Z >> 4);
                            if (!statesByChunk.TryGetValue(chunk, out var chunkStates))
                            {
                                continue;
                            }
                            chunkStates.Add(CaptureElement(subsystem, element, face));
                        }
                        continue;
                    }
                    var stableFace = GetStableCellFace(element);
                    var stableChunk = new ChunkKey(stableFace.X >> 4, stableFace.Z >> 4);
                    // The owning face decides the chunk. When that chunk was not requested, the
                    // element is skipped entirely.
                    if (!statesByChunk.TryGetValue(stableChunk, out var stableChunkStates))
                    {
                        continue;
                    }
                    stableChunkStates.Add(CaptureElement(subsystem, element, stableFace));
                }
                // Each chunk list is sorted on its own, giving the same order CaptureChunk gives
                // for a single chunk.
                foreach (var states in statesByChunk.Values)
                {
                    states.Sort(CompareStates);
                }
                return true;
            }
            catch (Exception exception)
            {
                statesByChunk.Clear();
                error = "Circuit multi-chunk capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Works like CaptureChunks, except that an exception while capturing one element fails
        /// only that element's chunk. Its list is emptied, a message goes into chunkErrors, and
        /// later elements for that chunk are skipped. The method still returns true, so callers
        /// must check chunkErrors for each chunk. Only a failure to find an element's owning face,
        /// or an exception outside the per-element guards, fails the whole call.
        /// </summary>
        public bool CaptureChunksBestEffort(
            SubsystemElectricity subsystem,
            IList<ChunkKey> chunks,
            IDictionary<ChunkKey, List<TProtocol.CircuitElementState>> statesByChunk,
            IDictionary<ChunkKey, string> chunkErrors,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (chunks == null)
            {
                throw new ArgumentNullException(nameof(chunks));
            }
            if (statesByChunk == null)
            {
                throw new ArgumentNullException(nameof(statesByChunk));
            }
            if (chunkErrors == null)
            {
                throw new ArgumentNullException(nameof(chunkErrors));
            }
            statesByChunk.Clear();
            chunkErrors.Clear();
            error = null;
            try
            {
                foreach (var chunk in chunks)
                {
                    if (!statesByChunk.ContainsKey(chunk))
                    {
                        statesByChunk.Add(chunk, new List<TProtocol.CircuitElementState>());
                    }
                }
                var elements = GetElectricElements(subsystem);
                // Snapshot of the element keys, as in CaptureChunkTopologyValues.
                foreach (var element in elements.Keys.ToArray())
                {
                    if (element is PistonElectricElement)
                    {
                        continue;
                    }
                    else if (element is WireDomainElectricElement)
                    {
                        foreach (var face in element.CellFaces)
                        {
                            var chunk = new ChunkKey(face.X >> 4, face.Z >> 4);
                            // A chunk already listed in chunkErrors is skipped, so after one
                            // failure nothing more is gathered for it and its list stays empty.
                            if (!statesByChunk.TryGetValue(chunk, out var chunkStates) ||
                                chunkErrors.ContainsKey(chunk))
                            {
                                continue;
                            }
                            try
                            {
                                chunkStates.Add(CaptureElement(subsystem, element, face));
                            }
                            catch (Exception exception)
                            {
                                // The failure is recorded and the loop moves on to the next face,
                                // and the other chunks keep capturing.
                                MarkChunkCaptureFailure(chunk, chunkStates, chunkErrors, exception);
                            }
                        }
                        continue;
                    }
                    CellFace stableFace;
                    // Without a location the owning chunk is unknown, so this failure cannot be
                    // charged to a single chunk and it ends the whole call.
                    try
                    {
                        stableFace = GetStableCellFace(element);
                    }
                    catch (Exception exception)
                    {
                        error = "Circuit element location capture failed: " + exception.Message;
                        statesByChunk.Clear();
                        return false;
                    }
                    var stableChunk = new ChunkKey(stableFace.X >> 4, stableFace.Z >> 4);
                    if (!statesByChunk.TryGetValue(stableChunk, out var stableChunkStates) ||
                        chunkErrors.ContainsKey(stableChunk))
                    {
                        continue;
                    }
                    try
                    {
                        stableChunkStates.Add(CaptureElement(subsystem, element, stableFace));
                    }
                    catch (Exception exception)
                    {
                        MarkChunkCaptureFailure(stableChunk, stableChunkStates, chunkErrors, exception);
                    }
                }
                // Failed chunks are left empty and unsorted. Every other chunk is sorted as
                // CaptureChunk would sort it.
                foreach (var entry in statesByChunk)
                {
                    if (!chunkErrors.ContainsKey(entry.Key))
                    {
                        entry.Value.Sort(CompareStates);
                    }
                }
                return true;
            }
            catch (Exception exception)
            {
                statesByChunk.Clear();
                chunkErrors.Clear();
                error = "Circuit best-effort multi-chunk capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Drops whatever the failing chunk had gathered and records its error, overwriting any
        /// earlier entry for the same key.
        /// </summary>
        static void MarkChunkCaptureFailure(
            ChunkKey key,
            List<TProtocol.CircuitElementState> states,
            IDictionary<ChunkKey, string> errors,
            Exception captureError)
        {
            states.Clear();
            errors[key] = "Circuit chunk " + key + " capture failed: " + captureError.Message;
        }

        /// <summary>
        /// Uses the same chunk routing as CaptureChunk, but each state carries only position, face
        /// and type code, so no voltages, flags or scheduling are read. Type support is still
        /// checked, and one unsupported element fails the whole chunk.
        /// </summary>
        public bool CaptureChunkTopology(
            SubsystemElectricity subsystem,
            int chunkX,
            int chunkZ,
            List<TProtocol.CircuitElementState> states,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            states.Clear();
            error = null;
            try
            {
                var elements = GetElectricElements(subsystem);
                foreach (var element in elements.Keys)
                {
                    if (element is PistonElectricElement)
                    {
                        continue;
                    }
                    else if (element is WireDomainElectricElement)
                    {
                        foreach (var face in element.CellFaces)
                        {
                            if (face.X >> 4 != chunkX || face.Z >> 4 != chunkZ)
                            {
                                continue;
                            }
                            states.Add(CaptureElementTopology(element, face));
                        }
                        continue;
                    }
                    var stableFace = GetStableCellFace(element);
                    if (stableFace.X >> 4 != chunkX || stableFace.Z >> 4 != chunkZ)
                    {
                        continue;
                    }
                    states.Add(CaptureElementTopology(element, stableFace));
                }
                states.Sort(CompareStates);
                return true;
            }
            catch (Exception exception)
            {
                states.Clear();
                error = "Circuit chunk topology capture failed: " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Writes one received state into the live element at its cell face and re-queues the
        /// element relative to hostStep. The checks come first: face 0..5, an element present, a
        /// matching type code, and a supported type. Then the element's pending queue entries are
        /// removed, the fields for its type are restored, the display is redrawn, and a new queue
        /// entry is added if the state asks for one. Any exception returns false with an error that
        /// names the position.
        /// </summary>
        public bool Apply(
            SubsystemElectricity subsystem,
            TProtocol.CircuitElementState state,
            int hostStep,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (state == null)
            {
                throw new ArgumentNullException(nameof(state));
            }
            error = null;
            try
            {
                if (state.MountingFace > 5)
                {
                    throw new InvalidOperationException("Mounting face is outside 0..5.");
                }
                var element = subsystem.GetElectricElement(
                    state.X,
                    state.Y,
                    state.Z,
                    checked((int)state.MountingFace));
                if (element == null)
                {
                    throw new InvalidOperationException(
                        "No electric element exists at the encoded cell face.");
                }
                if (GetStableTypeCode(element.GetType()) != state.ElementType)
                {
                    throw new InvalidOperationException(
                        "Element type code does not match the live element.");
                }
                // Type support is checked only after the type code has matched, so an unsupported
                // element fails before any field is changed.
                EnsureSupportedType(element);
                // Queue targets are never placed behind the local circuit step. With CircuitStep
                // 120 and hostStep 100, relative steps are added to 120.
                var absoluteHostStep = Math.Max(subsystem.CircuitStep, hostStep);
                // Removing the element from every future simulate list means the only pending
                // simulation after Apply is the one queued from the state. This runs before the
                // type branches, so if a later step fails, false is returned and the element is
                // left unqueued.
                ClearScheduledSimulation(subsystem, element);
                // The fields of batteries and the static sources further down are not written.
                // Their live outputs must already equal the snapshot's six levels, otherwise the
                // apply fails.
                if (element is BatteryElectricElement)
                {
                    ValidateOutputVoltages(element, state);
                }
                else if (element is RealTimeClockElectricElement)
                {
                    // RuntimeState is wider than int, so a clock value outside the Int32 range is
                    // rejected rather than truncated.
                    if (state.RuntimeState < int.MinValue || state.RuntimeState > int.MaxValue)
                    {
                        throw new InvalidOperationException(
                            "Real-time clock runtime state is outside the Int32 range.");
                    }
                    // Restores the clock's last value from RuntimeState, the value CaptureElement
                    // stored there.
                    SetField(element, "m_lastClockValue", (int)state.RuntimeState, typeof(RealTimeClockElectricElement));
                }
                else if (IsButton(element))
                {
                    // Only the pressed flag and the voltage are restored here. The button's
                    // remaining time takes effect through the queue step chosen below.
                    ApplyButtonState(subsystem, element, state, hostStep);
                }
                else if (element is CounterElectricElement)
                {
                    // Decodes the counter format written by CaptureElement, where a negative level
                    // means overflow. Level -4 gives counter 3 with overflow, level 3 gives
                    // counter 3 without, and -1 gives counter 0 with overflow.
                    var magnitude = state.VoltageLevel < 0
                        ? -state.VoltageLevel - 1
                        : state.VoltageLevel;
                    var overflow = state.VoltageLevel < 0;
                    SetField(element, "m_counter", magnitude, typeof(CounterElectricElement));
                    SetField(element, "m_overflow", overflow, typeof(CounterElectricElement));
                    // Flag bits: 1 means plus allowed, 2 minus allowed, 4 reset allowed, the same
                    // layout CaptureElement writes.
                    SetField(element, "m_plusAllowed", (state.Flags & 1U) != 0U, typeof(CounterElectricElement));
                    SetField(element, "m_minusAllowed", (state.Flags & 2U) != 0U, typeof(CounterElectricElement));
                    SetField(element, "m_resetAllowed", (state.Flags & 4U) != 0U, typeof(CounterElectricElement));
                    // The persistent voltage is the counter divided by 15, with the overflow sign,
                    // so counter 3 with overflow stores -0.2.
                    subsystem.WritePersistentVoltage(
                        new global::Engine.Point3(state.X, state.Y, state.Z),
                        magnitude / 15f * (overflow ? -1f : 1f));
                }
                else if (element is DispenserElectricElement ||
                    element is SignElectricElement ||
                    element is GunpowderKegElectricElement ||
                    element is LightBulbElectricElement ||
                    element is SoundGeneratorElectricElement)
                {
                    ValidateOutputVoltages(element, state);
                }
                else
                {
                    if (element is BaseDelayGateElectricElement)
                    {
                        // Delay gates restore their current and last stored voltages and then
                        // rebuild their whole history from the scheduled voltages.
                        SetField(element, "m_voltage", state.VoltageLevel / 15f, typeof(BaseDelayGateElectricElement));
                        SetField(element, "m_lastStoredVoltage", state.AuxiliaryVoltageLevel / 15f, typeof(BaseDelayGateElectricElement));
                        // The history dictionary is cleared in place, so any step the state does
                        // not list is removed from it.
                        var history = GetField<Dictionary<int, float>>(element, "m_voltagesHistory", typeof(BaseDelayGateElectricElement));
                        history.Clear();
                        foreach (var scheduled in state.ScheduledVoltages)
                        {
                            // RemainingSteps is relative, so each entry is re-anchored to the
                            // local step. Remaining 3 at absolute step 120 becomes history key
                            // 123, with voltage level/15. The checked add turns an int overflow
                            // into a failed apply.
                            var absoluteStep = checked(absoluteHostStep + (int)scheduled.RemainingSteps);
                            history[absoluteStep] = scheduled.VoltageLevel / 15f;
                        }
                    }
                    else
                    {
                        // Every other supported element keeps its output in an m_voltage field
                        // declared somewhere in its type hierarchy.
                        var voltageDeclaringType = FindFieldDeclaringType(element.GetType(), "m_voltage");
                        if (voltageDeclaringType == null)
                        {
                            throw new InvalidOperationException("Supported element has no m_voltage field.");
                        }
                        SetField(element, "m_voltage", state.VoltageLevel / 15f, voltageDeclaringType);
                        if (element is SRLatchElectricElement)
                        {
                            // SR latch flag bits: 1 means set allowed, 2 reset allowed, 4 clock
                            // allowed.
                            SetField(element, "m_setAllowed", (state.Flags & 1U) != 0U, typeof(SRLatchElectricElement));
                            SetField(element, "m_resetAllowed", (state.Flags & 2U) != 0U, typeof(SRLatchElectricElement));
                            SetField(element, "m_clockAllowed", (state.Flags & 4U) != 0U, typeof(SRLatchElectricElement));
                        }
                        else if (element is MemoryBankElectricElement)
                        {
                            // Memory bank flag bits: 1 means write allowed, 2 clock allowed.
                            SetField(element, "m_writeAllowed", (state.Flags & 1U) != 0U, typeof(MemoryBankElectricElement));
                            SetField(element, "m_clockAllowed", (state.Flags & 2U) != 0U, typeof(MemoryBankElectricElement));
                        }
                        else if (element is RandomGeneratorElectricElement)
                        {
                            // Random generator flag bit 1 means clock allowed.
                            SetField(element, "m_clockAllowed", (state.Flags & 1U) != 0U, typeof(RandomGeneratorElectricElement));
                        }
                        // Only SR latches and random generators also have their voltage written as
                        // the cell's persistent voltage.
                        if (element is SRLatchElectricElement || element is RandomGeneratorElectricElement)
                        {
                            subsystem.WritePersistentVoltage(
                                new global::Engine.Point3(state.X, state.Y, state.Z),
                                state.VoltageLevel / 15f);
                        }
                    }
                }
                // Runs for every element. For non-display types none of its branches match, so
                // nothing changes.
                RefreshPresentation(element, state.VoltageLevel);
                if (element is SevenSegmentDisplayElectricElement)
                {
                    m_sevenSegmentApplies++;
                    m_lastSevenSegmentApply = DescribeSevenSegmentState(element, state);
                }
                // A pressed or still-high button is queued by its own remaining time instead of
                // NextSimulationSteps.
                var nextSimulationSteps = state.NextSimulationSteps;
                if (IsButton(element) && state.ButtonPhase != 0U &&
                    state.ButtonRemainingSteps > 0U)
                {
                    nextSimulationSteps = state.ButtonRemainingSteps;
                }
                // Checked before the cast, so a value above int.MaxValue fails with a clear
                // message rather than becoming a negative step.
                if (nextSimulationSteps > int.MaxValue)
                {
                    throw new InvalidOperationException(
                        "Next circuit simulation step is outside the Int32 range.");
                }
                // With zero steps nothing is queued, so the element stays unscheduled after the
                // clear above.
                if (nextSimulationSteps > 0U)
                {
                    subsystem.QueueElectricElementForSimulation(
                        element,
                        checked(absoluteHostStep + (int)nextSimulationSteps));
                }
                return true;
            }
            catch (Exception exception)
            {
                error = "Circuit state apply failed at (" + state.X + "," + state.Y + "," +
                    state.Z + ") face " + state.MountingFace + ": " + exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Replays a player operation at a cell face. A button press sets m_wasPressed and queues
        /// the button for the next step, but only when the button is not already pressed and its
        /// signal is currently off. Switch, rotate and furniture-switch operations are passed to
        /// OnElectricElementBlockModified for the position, and any other operation fails.
        /// </summary>
        public bool ApplyOperationEvent(
            SubsystemElectricity subsystem,
            TProtocol.CircuitEvent circuitEvent,
            out string error)
        {
            if (subsystem == null)
            {
                throw new ArgumentNullException(nameof(subsystem));
            }
            if (circuitEvent == null)
            {
                throw new ArgumentNullException(nameof(circuitEvent));
            }
            error = null;
            try
            {
                if (circuitEvent.MountingFace > 5U)
                {
                    throw new InvalidOperationException(
                        "Operation mounting face is outside 0..5.");
                }
                var element = subsystem.GetElectricElement(
                    circuitEvent.X,
                    circuitEvent.Y,
                    circuitEvent.Z,
                    checked((int)circuitEvent.MountingFace));
                if (circuitEvent.Operation == TProtocol.CircuitOperation.ButtonPress)
                {
                    if (!IsButton(element))
                    {
                        throw new InvalidOperationException(
                            "Authoritative button operation does not match the live element.");
                    }
                    var buttonType = GetButtonType(element);
                    var wasPressed = GetField<bool>(element, "m_wasPressed", buttonType);
                    var voltage = GetField<float>(element, "m_voltage", buttonType);
                    // A furniture button counts as off when its voltage is not a high signal. A
                    // plain button counts as off only when its voltage is exactly 0.
                    var scenerySignal = element is ButtonFurnitureElectricElement
                        ? !ElectricElement.IsSignalHigh(voltage)
                        : voltage == 0f;
                    // A press on a button that is already pressed or still high returns true and
                    // leaves the button unchanged.
                    if (!wasPressed && scenerySignal)
                    {
                        SetField(element, "m_wasPressed", true, buttonType);
                        subsystem.QueueElectricElementForSimulation(
                            element,
                            checked(subsystem.CircuitStep + 1));
                    }
                    return true;
                }
                if (circuitEvent.Operation != TProtocol.CircuitOperation.Switch &&
                    circuitEvent.Operation != TProtocol.CircuitOperation.Rotate &&
                    circuitEvent.Operation != TProtocol.CircuitOperation.FurnitureSwitch)
                {
                    throw new InvalidOperationException(
                        "Unsupported circuit operation " + circuitEvent.Operation + ".");
                }
                // For these operations the element found at the face is not modified here. The
                // subsystem is only told that the block at the position changed.
                subsystem.OnElectricElementBlockModified(
                    circuitEvent.X,
                    circuitEvent.Y,
                    circuitEvent.Z);
                return true;
            }
            catch (Exception exception)
            {
                error = "Circuit operation input could not be applied: " +
                    exception.Message;
                return false;
            }
        }

        /// <summary>
        /// Sets a display element's stored voltage to level/15, with the level clamped to 0..15,
        /// and recolors its glow points the way that element type does. Non-display elements fall
        /// through every branch unchanged. The branches are tested in order, and only the first
        /// match runs.
        /// </summary>
        void RefreshPresentation(ElectricElement element, int voltageLevel)
        {
            var level = MathUtils.Clamp(voltageLevel, 0, 15);
            var voltage = level / 15f;
            if (element is SevenSegmentDisplayElectricElement)
            {
                SetField(
                    element,
                    "m_voltage",
                    voltage,
                    typeof(SevenSegmentDisplayElectricElement));
                var glowPoints = GetField<GlowPoint[]>(
                    element,
                    "m_glowPoints",
                    typeof(SevenSegmentDisplayElectricElement));
                var patterns = GetField<int[]>(
                    element,
                    "m_patterns",
                    typeof(SevenSegmentDisplayElectricElement));
                // The segment loop indexes seven glow points and a pattern table addressed by
                // level 0..15, so any other cache size is rejected before any glow point is
                // recolored.
                if (glowPoints.Length != 7 || patterns.Length != 16)
                {
                    throw new InvalidOperationException(
                        "Seven-segment display cache has an unexpected size.");
                }
                // The display color comes from the block data of the terrain cell at the element's
                // first cell face.
                var face = element.CellFaces[0];
                var terrain = element.SubsystemElectricity?.SubsystemTerrain?.Terrain;
                if (terrain == null)
                {
                    throw new InvalidOperationException(
                        "Seven-segment display terrain is unavailable.");
                }
                var value = terrain.GetCellValue(face.X, face.Y, face.Z);
                // The color index read from the block data is clamped into the LedColors range
                // before use.
                var colorIndex = SevenSegmentDisplayBlock.GetColor(
                    Game.Terrain.ExtractData(value));
                var color = LedBlock.LedColors[
                    MathUtils.Clamp(colorIndex, 0, LedBlock.LedColors.Length - 1)];
                SetField(
                    element,
                    "m_color",
                    color,
                    typeof(SevenSegmentDisplayElectricElement));
                // Segment i lights when bit i of the pattern for the level is set. Unlit segments
                // are made transparent.
                for (var index = 0; index < glowPoints.Length; index++)
                {
                    SetGlowPointColor(
                        glowPoints[index],
                        (patterns[level] & (1 << index)) != 0
                            ? color
                            : Color.Transparent);
                }
            }
            else if (element is FourLedElectricElement)
            {
                SetField(element, "m_voltage", voltage, typeof(FourLedElectricElement));
                var glowPoints = GetField<GlowPoint[]>(
                    element,
                    "m_glowPoints",
                    typeof(FourLedElectricElement));
                if (glowPoints.Length != 4)
                {
                    throw new InvalidOperationException(
                        "Four-LED display cache has an unexpected size.");
                }
                var color = GetField<Color>(
                    element,
                    "m_color",
                    typeof(FourLedElectricElement));
                // The four LEDs show the level in binary. Level 5 (0101) lights LEDs 0 and 2 with
                // m_color.
                for (var index = 0; index < glowPoints.Length; index++)
                {
                    SetGlowPointColor(
                        glowPoints[index],
                        (level & (1 << index)) != 0 ? color : Color.Transparent);
                }
            }
            else if (element is OneLedElectricElement)
            {
                SetField(element, "m_voltage", voltage, typeof(OneLedElectricElement));
                var glowPoint = GetField<GlowPoint>(element, "m_glowPoint", typeof(OneLedElectricElement));
                // Levels 8..15 pick LedColors index level-8, so level 10 uses index 2. Levels
                // below 8 turn the LED off.
                var color = level >= 8
                    ? LedBlock.LedColors[MathUtils.Clamp(level - 8, 0, 7)]
                    : Color.Transparent;
                SetGlowPointColor(glowPoint, color);
            }
            else if (element is MulticoloredLedElectricElement)
            {
                SetField(element, "m_voltage", voltage, typeof(MulticoloredLedElectricElement));
                var glowPoint = GetField<GlowPoint>(element, "m_glowPoint", typeof(MulticoloredLedElectricElement));
                var color = level >= 8
                    ? LedBlock.LedColors[MathUtils.Clamp(level - 8, 0, 7)]
                    : Color.Transparent;
                SetGlowPointColor(glowPoint, color);
            }
            else if (element is LedElectricElement)
            {
                SetField(element, "m_voltage", voltage, typeof(LedElectricElement));
                var glowPoint = GetField<GlowPoint>(element, "m_glowPoint", typeof(LedElectricElement));
                // This LED keeps its configured color and is only switched on or off, depending on
                // whether the voltage counts as a high signal.
                var color = ElectricElement.IsSignalHigh(voltage)
                    ? GetField<Color>(element, "m_color", typeof(LedElectricElement))
                    : Color.Transparent;
                SetGlowPointColor(glowPoint, color);
            }
        }

        /// <summary>
        /// Recolors one cached glow point. A null entry in the element's cache is treated as an
        /// error, not skipped.
        /// </summary>
        static void SetGlowPointColor(GlowPoint glowPoint, Color color)
        {
            if (glowPoint == null)
            {
                throw new InvalidOperationException("LED glow point cache contains null.");
            }

            glowPoint.Color = color;
        }

        /// <summary>
        /// Checksum over states given in any order. The states are sorted here by X, Y, Z and face,
        /// and scheduled voltages are sorted inside HashState. Display states are skipped, so LED
        /// and seven-segment differences never change the result. For input already in
        /// CompareStates order, it returns the same value as ComputeCapturedHash, because OrderBy
        /// keeps equal keys in input order.
        /// </summary>
        public uint ComputeHash(IEnumerable<TProtocol.CircuitElementState> states)
        {
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            var hash = FnvOffsetBasis;
            foreach (var state in states
                .OrderBy(item => item.X)
                .ThenBy(item => item.Y)
                .ThenBy(item => item.Z)
                .ThenBy(item => item.MountingFace))
            {
                if (state == null)
                {
                    throw new ArgumentException(
                        "Circuit states cannot contain null.",
                        nameof(states));
                }
                if (IsDisplayElementType(state.ElementType))
                {
                    continue;
                }
                HashState(ref hash, state, false);
            }
            return hash;
        }

        /// <summary>
        /// Checksum for lists that come straight from the capture methods. Instead of sorting, it
        /// requires CompareStates order and sorted scheduled voltages, and throws otherwise. Equal
        /// neighbours are allowed. Display states are left out of the hash but still take part in
        /// the order check.
        /// </summary>
        public uint ComputeCapturedHash(IList<TProtocol.CircuitElementState> states)
        {
            if (states == null)
            {
                throw new ArgumentNullException(nameof(states));
            }
            var hash = FnvOffsetBasis;
            TProtocol.CircuitElementState previous = null;
            for (var index = 0; index < states.Count; index++)
            {
                var state = states[index];
                if (state == null)
                {
                    throw new ArgumentException(
                        "Circuit states cannot contain null.",
                        nameof(states));
                }
                if (previous != null && CompareStates(previous, state) > 0)
                {
                    throw new InvalidOperationException(
                        "Captured circuit states are not sorted by coordinate and mounting face.");
                }
                if (IsDisplayElementType(state.ElementType))
                {
                    previous = state;
                    continue;
                }
                HashState(ref hash, state, true);
                previous = state;
            }
            return hash;
        }

        /// <summary>
        /// Feeds one state's fields into the hash in a fixed order, each as four bytes, least
        /// significant first. The 64-bit RuntimeState and AuxiliaryState are split into low and
        /// high halves. OutputVoltageLevels, NextSimulationSteps, ButtonRemainingSteps and
        /// RelatedSequence are not hashed, so states that differ only in those fields hash alike.
        /// </summary>
        static void HashState(
            ref uint hash,
            TProtocol.CircuitElementState state,
            bool scheduledVoltagesAreSorted)
        {
            if (state == null)
            {
                throw new ArgumentException("Circuit states cannot contain null.");
            }
            // Reordering these calls changes every checksum, so both sides of any comparison must
            // use the same order.
            Hash(ref hash, state.X);
            Hash(ref hash, state.Y);
            Hash(ref hash, state.Z);
            Hash(ref hash, unchecked((int)state.MountingFace));
            Hash(ref hash, unchecked((int)state.ElementType));
            Hash(ref hash, state.VoltageLevel);
            Hash(ref hash, unchecked((int)state.Flags));
            Hash(ref hash, state.AuxiliaryVoltageLevel);
            Hash(ref hash, unchecked((int)(uint)state.RuntimeState));
            Hash(ref hash, unchecked((int)(uint)(state.RuntimeState >> 32)));
            Hash(ref hash, unchecked((int)(uint)state.AuxiliaryState));
            Hash(ref hash, unchecked((int)(uint)(state.AuxiliaryState >> 32)));
            Hash(ref hash, unchecked((int)state.ButtonPhase));
            // The count is hashed before the entries, so where one state's entries end and the
            // next state's fields begin is part of the hash.
            Hash(ref hash, state.ScheduledVoltages.Count);
            // Captured lists were already sorted by CaptureScheduledVoltages, so only their order
            // is verified. Any other input is sorted here by remaining steps and then level.
            if (scheduledVoltagesAreSorted)
            {
                LanriZo.Protocol.Circuit.CircuitScheduledVoltage previousScheduled = null;
                foreach (var scheduled in state.ScheduledVoltages)
                {
                    if (previousScheduled != null &&
                        s_scheduledVoltageComparer.Compare(previousScheduled, scheduled) > 0)
                    {
                        throw new InvalidOperationException(
                            "Captured circuit scheduled voltages are not sorted by remaining steps and voltage.");
                    }
                    HashScheduledVoltage(ref hash, scheduled);
                    previousScheduled = scheduled;
                }
            }
            else
            {
                foreach (var scheduled in state.ScheduledVoltages
                    .OrderBy(item => item.RemainingSteps)
                    .ThenBy(item => item.VoltageLevel))
                {
                    HashScheduledVoltage(ref hash, scheduled);
                }
            }
        }

        /// <summary>
        /// Turns a delay gate's history, which maps absolute steps to voltages, into relative
        /// scheduled voltages. Entries before circuitStep are dropped, and the rest are sorted by
        /// step, with at most the earliest 300 kept. Each becomes remaining steps clamped to
        /// 0..10000 plus a quantized level. With circuitStep 100 and history {98: 0.2, 103: 1.0},
        /// one entry results: remaining 3, level 15.
        /// </summary>
        void CaptureScheduledVoltages(
            Dictionary<int, float> history,
            int circuitStep,
            RepeatedField<TProtocol.CircuitScheduledVoltage> target)
        {
            m_delayHistoryScratch.Clear();
            foreach (var entry in history)
            {
                // An entry at exactly circuitStep is kept and encoded with remaining 0.
                if (entry.Key >= circuitStep)
                {
                    m_delayHistoryScratch.Add(entry);
                }
            }
            m_delayHistoryScratch.Sort(s_delayHistoryComparer);

            m_scheduledVoltageScratch.Clear();
            var count = Math.Min(MaximumDelayHistoryEntries, m_delayHistoryScratch.Count);
            for (var index = 0; index < count; index++)
            {
                var entry = m_delayHistoryScratch[index];
                m_scheduledVoltageScratch.Add(new TProtocol.CircuitScheduledVoltage
                {
                    RemainingSteps = (uint)MathUtils.Clamp(entry.Key - circuitStep, 0, MaximumScheduledSteps),
                    VoltageLevel = QuantizeVoltage(entry.Value)
                });
            }
            // Re-sorted by remaining steps and then level, the order HashState verifies for
            // captured states. The clamp at 10000 can give several entries equal remaining steps.
            m_scheduledVoltageScratch.Sort(s_scheduledVoltageComparer);
            // The target is appended to, not cleared. CaptureElement passes the list of a newly
            // created state.
            target.Add(m_scheduledVoltageScratch);
        }

        /// <summary>
        /// Orders history entries by absolute step alone. The keys come from a dictionary, so no
        /// two are equal.
        /// </summary>
        sealed class DelayHistoryComparer : IComparer<KeyValuePair<int, float>>
        {
            public int Compare(KeyValuePair<int, float> left, KeyValuePair<int, float> right)
            {
                return left.Key.CompareTo(right.Key);
            }
        }

        /// <summary>
        /// Orders scheduled voltages by remaining steps, and by voltage level when the steps are
        /// equal.
        /// </summary>
        sealed class ScheduledVoltageComparer : IComparer<TProtocol.CircuitScheduledVoltage>
        {
            public int Compare(TProtocol.CircuitScheduledVoltage left, TProtocol.CircuitScheduledVoltage right)
            {
                var remaining = left.RemainingSteps.CompareTo(right.RemainingSteps);
                return remaining != 0 ? remaining : left.VoltageLevel.CompareTo(right.VoltageLevel);
            }
        }

        static void HashScheduledVoltage(
            ref uint hash,
            LanriZo.Protocol.Circuit.CircuitScheduledVoltage scheduled)
        {
            Hash(ref hash, unchecked((int)scheduled.RemainingSteps));
            Hash(ref hash, scheduled.VoltageLevel);
        }

        /// <summary>
        /// Reads the subsystem's element dictionary. Callers use only its keys, as the set of live
        /// electric elements.
        /// </summary>
        Dictionary<ElectricElement, bool> GetElectricElements(SubsystemElectricity subsystem)
        {
            var value = (Dictionary<ElectricElement, bool>)GetStaticParentField(
                subsystem,
                "m_electricElements",
                typeof(SubsystemElectricity));
            if (value == null)
            {
                throw new InvalidOperationException(
                    "SubsystemElectricity.m_electricElements is null.");
            }
            return value;
        }

        /// <summary>
        /// Live-element counterpart of IsDisplayElementType, used to choose which elements
        /// RefreshDisplayElements simulates.
        /// </summary>
        static bool IsDisplayElement(ElectricElement element)
        {
            return element is SevenSegmentDisplayElectricElement ||
                element is FourLedElectricElement ||
                element is OneLedElectricElement ||
                element is LedElectricElement ||
                element is MulticoloredLedElectricElement;
        }

        /// <summary>
        /// Reads one element into a state keyed by the given face. Every state gets position, face,
        /// type code, six quantized output levels, and the number of steps to the element's next
        /// queued simulation. Batteries and static sources add nothing more. Other types also
        /// encode their voltage and, where they have them, flags, button timing or delay history.
        /// </summary>
        TProtocol.CircuitElementState CaptureElement(
            SubsystemElectricity subsystem,
            ElectricElement element,
            CellFace face)
        {
            EnsureSupportedType(element);
            var state = new TProtocol.CircuitElementState
            {
                X = face.X,
                Y = face.Y,
                Z = face.Z,
                MountingFace = checked((uint)face.Face),
                ElementType = GetStableTypeCode(element.GetType())
            };
            // Batteries carry only outputs and scheduling. On apply they are checked against the
            // snapshot, not written.
            if (element is BatteryElectricElement)
            {
            }
            else if (element is RealTimeClockElectricElement)
            {
                state.RuntimeState = GetField<int>(element, "m_lastClockValue", typeof(RealTimeClockElectricElement));
            }
            else if (element is CounterElectricElement)
            {
                var counter = GetField<int>(element, "m_counter", typeof(CounterElectricElement));
                var overflow = GetField<bool>(element, "m_overflow", typeof(CounterElectricElement));
                // Overflow is folded into the sign: counter 3 with overflow becomes -4, so counter
                // 0 with overflow (-1) stays distinct from counter 0 without (0).
                state.VoltageLevel = overflow ? -counter - 1 : counter;
                state.Flags = (GetField<bool>(element, "m_plusAllowed", typeof(CounterElectricElement)) ? 1U : 0U) |
                    (GetField<bool>(element, "m_minusAllowed", typeof(CounterElectricElement)) ? 2U : 0U) |
                    (GetField<bool>(element, "m_resetAllowed", typeof(CounterElectricElement)) ? 4U : 0U);
            }
            else if (element is DispenserElectricElement ||
                element is SignElectricElement ||
                element is GunpowderKegElectricElement ||
                element is LightBulbElectricElement ||
                element is SoundGeneratorElectricElement)
            {
            }
            else
            {
                // Delay gates and buttons read m_voltage from a known declaring type. All other
                // elements search their hierarchy for it.
                var voltageDeclaringType = element is BaseDelayGateElectricElement
                    ? typeof(BaseDelayGateElectricElement)
                    : IsButton(element)
                        ? GetButtonType(element)
                        : FindFieldDeclaringType(element.GetType(), "m_voltage");
                if (voltageDeclaringType == null)
                {
                    throw new InvalidOperationException("No supported m_voltage field was found.");
                }
                var voltage = GetField<float>(element, "m_voltage", voltageDeclaringType);
                state.VoltageLevel = QuantizeVoltage(voltage);
                // Buttons add phase and timing. The latch, memory bank and random generator
                // branches add their allowed-flags in the same bit layout that Apply decodes.
                if (element is ButtonElectricElement || element is ButtonFurnitureElectricElement)
                {
                    CaptureButtonTiming(subsystem, element, face, state, voltage, voltageDeclaringType);
                }
                else if (element is SRLatchElectricElement)
                {
                    state.Flags = (GetField<bool>(element, "m_setAllowed", typeof(SRLatchElectricElement)) ? 1U : 0U) |
                        (GetField<bool>(element, "m_resetAllowed", typeof(SRLatchElectricElement)) ? 2U : 0U) |
                        (GetField<bool>(element, "m_clockAllowed", typeof(SRLatchElectricElement)) ? 4U : 0U);
                }
                else if (element is MemoryBankElectricElement)
                {
                    state.Flags = (GetField<bool>(element, "m_writeAllowed", typeof(MemoryBankElectricElement)) ? 1U : 0U) |
                        (GetField<bool>(element, "m_clockAllowed", typeof(MemoryBankElectricElement)) ? 2U : 0U);
                }
                else if (element is RandomGeneratorElectricElement)
                {
                    state.Flags = GetField<bool>(element, "m_clockAllowed", typeof(RandomGeneratorElectricElement))
                        ? 1U
                        : 0U;
                }
                // Delay gates add their last stored voltage as the auxiliary level and their
                // future history as scheduled voltages counted from the current step.
                if (element is BaseDelayGateElectricElement)
                {
                    state.AuxiliaryVoltageLevel = QuantizeVoltage(
                        GetField<float>(element, "m_lastStoredVoltage", typeof(BaseDelayGateElectricElement)));
                    var history = GetField<Dictionary<int, float>>(element, "m_voltagesHistory", typeof(BaseDelayGateElectricElement));
                    if (history == null)
                    {
                        throw new InvalidOperationException(
                            "BaseDelayGateElectricElement.m_voltagesHistory is null.");
                    }
                    CaptureScheduledVoltages(history, subsystem.CircuitStep, state.ScheduledVoltages);
                }
            }
            // All six ports are read for every captured element, so OutputVoltageLevels always has
            // six entries, which is what ValidateOutputVoltages requires on apply.
            for (var port = 0; port < 6; port++)
            {
                state.OutputVoltageLevels.Add(QuantizeVoltage(element.GetOutputVoltage(port)));
            }
            if (element is SevenSegmentDisplayElectricElement)
            {
                m_sevenSegmentCaptures++;
                m_lastSevenSegmentCapture = DescribeSevenSegmentState(element, state);
            }
            // A queued step 53 at circuit step 50 encodes as 3. No queued step encodes as 0, and
            // any distance above 10000 is clamped to 10000.
            var next = FindNextSimulationStep(subsystem, element);
            state.NextSimulationSteps = checked((uint)(next > subsystem.CircuitStep
                ? MathUtils.Clamp(next - subsystem.CircuitStep, 1, MaximumScheduledSteps)
                : 0));
            return state;
        }

        /// <summary>
        /// Identity-only state with position, face and type code. No element field is read beyond
        /// the support check.
        /// </summary>
        static TProtocol.CircuitElementState CaptureElementTopology(ElectricElement element, CellFace face)
        {
            EnsureSupportedType(element);
            return new TProtocol.CircuitElementState
            {
                X = face.X,
                Y = face.Y,
                Z = face.Z,
                MountingFace = checked((uint)face.Face),
                ElementType = GetStableTypeCode(element.GetType())
            };
        }

        /// <summary>
        /// Adds button timing to a state. Phase 1 means m_wasPressed is set, phase 2 means not
        /// pressed but the voltage is high, and phase 0 means idle, in which case nothing is
        /// written. Remaining steps are the distance to the next queued simulation clamped to
        /// 1..15.
        /// </summary>
        void CaptureButtonTiming(
            SubsystemElectricity subsystem,
            ElectricElement element,
            CellFace face,
            TProtocol.CircuitElementState state,
            float voltage,
            Type declaringType)
        {
            var phase = GetField<bool>(element, "m_wasPressed", declaringType)
                ? 1U
                : ElectricElement.IsSignalHigh(voltage)
                    ? 2U
                    : 0U;
            if (phase == 0U)
            {
                return;
            }
            var next = FindNextSimulationStep(subsystem, element);
            // When nothing is queued, the remaining time is taken as one step, so a non-idle
            // button never encodes 0.
            var remaining = next > subsystem.CircuitStep
                ? next - subsystem.CircuitStep
                : 1;
            state.ButtonPhase = phase;
            // RelatedSequence is always written as 0 here.
            state.ButtonRemainingSteps = checked((uint)MathUtils.Clamp(remaining, 1, 15));
            state.RelatedSequence = 0U;
        }

        /// <summary>
        /// Returns the earliest future step after CircuitStep whose simulate list contains the
        /// element, or 0 when there is none. Callers treat any value not above CircuitStep as not
        /// queued.
        /// </summary>
        int FindNextSimulationStep(SubsystemElectricity subsystem, ElectricElement element)
        {
            var future = (Dictionary<int, Dictionary<ElectricElement, bool>>)GetStaticParentField(
                subsystem,
                "m_futureSimulateLists",
                typeof(SubsystemElectricity));
            if (future == null)
            {
                throw new InvalidOperationException(
                    "SubsystemElectricity.m_futureSimulateLists is null.");
            }
            // DefaultIfEmpty(0) lets Min run on an empty sequence and yields 0 when the element is
            // not queued at any later step.
            return future
                .Where(item => item.Key > subsystem.CircuitStep && item.Value.ContainsKey(element))
                .Select(item => item.Key)
                .DefaultIfEmpty(0)
                .Min();
        }

        /// <summary>
        /// Removes the element from every future simulate list. The lists themselves stay in place,
        /// even when they become empty.
        /// </summary>
        void ClearScheduledSimulation(
            SubsystemElectricity subsystem,
            ElectricElement element)
        {
            var future = (Dictionary<int, Dictionary<ElectricElement, bool>>)GetStaticParentField(
                subsystem,
                "m_futureSimulateLists",
                typeof(SubsystemElectricity));
            if (future == null)
            {
                throw new InvalidOperationException(
                    "SubsystemElectricity.m_futureSimulateLists is null.");
            }
            foreach (var entry in future.Values)
            {
                entry.Remove(element);
            }
        }

        /// <summary>
        /// Restores only a button's pressed flag (phase 1) and its voltage, raising negative levels
        /// to 0. Phase 2 is carried by the restored voltage itself.
        /// </summary>
        void ApplyButtonState(
            SubsystemElectricity subsystem,
            ElectricElement element,
            TProtocol.CircuitElementState state,
            int hostStep)
        {
            var buttonType = GetButtonType(element);
            SetField(element, "m_wasPressed", state.ButtonPhase == 1U, buttonType);
            var restoredVoltage = MathUtils.Max(state.VoltageLevel / 15f, 0f);
            SetField(
                element,
                "m_voltage",
                restoredVoltage,
                buttonType);
        }

        /// <summary>
        /// Reads a named field through the accessor and requires a value of type T. A null or
        /// differently typed value throws with the field's full name, so null never reaches the
        /// caller.
        /// </summary>
        T GetField<T>(object target, string fieldName, Type declaringType)
        {
            var value = m_parentField.GetParentField(target, fieldName, declaringType);
            if (!(value is T typed))
            {
                throw new InvalidOperationException(
                    "Private field " + declaringType.FullName + "." + fieldName +
                    " has unexpected type " + (value == null ? "null" : value.GetType().FullName) + ".");
            }
            return typed;
        }

        /// <summary>
        /// Writes a named field through the accessor. No type check happens here, so each caller
        /// supplies a value of the field's own type, such as an int for m_counter or a bool for the
        /// flags.
        /// </summary>
        void SetField(object target, string fieldName, object value, Type declaringType)
        {
            m_parentField.ModifyParentField(target, fieldName, value, declaringType);
        }

        /// <summary>
        /// Reads a named field of the target and treats null as an error. Callers cast the result
        /// to the dictionary type they expect.
        /// </summary>
        object GetStaticParentField(object target, string fieldName, Type declaringType)
        {
            var value = m_parentField.GetParentField(target, fieldName, declaringType);
            if (value == null)
            {
                throw new InvalidOperationException(
                    "Private field " + declaringType.FullName + "." + fieldName + " returned null.");
            }
            return value;
        }

        /// <summary>
        /// Throws unless the element is one this codec can encode. SuRandomGeneratorElectricElement
        /// is always accepted. Any other type must come from the assembly that defines
        /// ElectricElement. Among those, the listed types pass directly, and the rest need an
        /// m_voltage field somewhere in their hierarchy.
        /// </summary>
        static void EnsureSupportedType(ElectricElement element)
        {
            if (element == null)
            {
                throw new ArgumentNullException(nameof(element));
            }
            var type = element.GetType();
            // This check comes before the assembly check, so this type passes wherever it is
            // defined.
            if (element is LanriZo.Engine.SuRandomGeneratorElectricElement)
            {
                return;
            }
            if (type.Assembly != typeof(ElectricElement).Assembly)
            {
                throw new InvalidOperationException(
                    "Unknown electric element type " + type.FullName + ".");
            }
            // These types have dedicated branches in CaptureElement and Apply, so they need no
            // m_voltage check.
            if (element is BatteryElectricElement ||
                element is RealTimeClockElectricElement ||
                element is CounterElectricElement ||
                IsButton(element) ||
                element is BaseDelayGateElectricElement ||
                element is SRLatchElectricElement ||
                element is MemoryBankElectricElement ||
                element is RandomGeneratorElectricElement ||
                element is DispenserElectricElement ||
                element is SignElectricElement ||
                element is GunpowderKegElectricElement ||
                element is LightBulbElectricElement ||
                element is SoundGeneratorElectricElement)
            {
                return;
            }
            // Any remaining type is handled generically through m_voltage, so it must declare that
            // field somewhere.
            if (FindFieldDeclaringType(type, "m_voltage") == null)
            {
                throw new InvalidOperationException(
                    "Unsupported electric element type " + type.FullName + ".");
            }
        }

        static bool IsButton(ElectricElement element)
        {
            return element is ButtonElectricElement ||
                element is ButtonFurnitureElectricElement;
        }

        /// <summary>
        /// Returns the button class whose fields are read and written, testing
        /// ButtonElectricElement first.
        /// </summary>
        static Type GetButtonType(ElectricElement element)
        {
            if (element is ButtonElectricElement)
            {
                return typeof(ButtonElectricElement);
            }
            if (element is ButtonFurnitureElectricElement)
            {
                return typeof(ButtonFurnitureElectricElement);
            }
            throw new InvalidOperationException("Element is not a supported button.");
        }

        /// <summary>
        /// Walks from the type up through its base types and returns the first one that itself
        /// declares the field, public or not. DeclaredOnly makes the match the declaring class
        /// rather than a class that only inherits the field. Returns null if no class below object
        /// declares it.
        /// </summary>
        static Type FindFieldDeclaringType(Type type, string fieldName)
        {
            while (type != null && type != typeof(object))
            {
                if (type.GetField(
                    fieldName,
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.DeclaredOnly) != null)
                {
                    return type;
                }
                type = type.BaseType;
            }
            return null;
        }

        /// <summary>
        /// Derives a 31-bit type code from the type's full name using FNV-1a over each UTF-16
        /// character, low byte then high byte. The code depends only on the name, so it is the same
        /// in every process that loads the same type. Renaming a type or moving it to another
        /// namespace changes its code.
        /// </summary>
        static uint GetStableTypeCode(Type type)
        {
            var hash = FnvOffsetBasis;
            var name = type.FullName ?? string.Empty;
            for (var index = 0; index < name.Length; index++)
            {
                var value = name[index];
                hash = unchecked((hash ^ (byte)value) * FnvPrime);
                hash = unchecked((hash ^ (byte)(value >> 8)) * FnvPrime);
            }
            // Clearing the top bit keeps the code within the non-negative Int32 range.
            return hash & 0x7FFFFFFF;
        }

        /// <summary>
        /// Picks the smallest cell face ordered by X, then Y, then Z, then face, so an element maps
        /// to the same owning face however its face list is ordered. An element with no faces
        /// throws.
        /// </summary>
        static CellFace GetStableCellFace(ElectricElement element)
        {
            if (element.CellFaces.Count == 0)
            {
                throw new InvalidOperationException("Electric element has no cell faces.");
            }
            var result = element.CellFaces[0];
            for (var index = 1; index < element.CellFaces.Count; index++)
            {
                var face = element.CellFaces[index];
                if (face.X < result.X ||
                    (face.X == result.X && face.Y < result.Y) ||
                    (face.X == result.X && face.Y == result.Y && face.Z < result.Z) ||
                    (face.X == result.X && face.Y == result.Y && face.Z == result.Z &&
                        face.Face < result.Face))
                {
                    result = face;
                }
            }
            return result;
        }

        /// <summary>
        /// Maps a voltage to an integer level by multiplying by 15, rounding, and clamping to
        /// -15..15: 0.6 gives 9 and 1.2 gives 15. NaN or infinity throws instead of producing an
        /// arbitrary level.
        /// </summary>
        static int QuantizeVoltage(float voltage)
        {
            if (float.IsNaN(voltage) || float.IsInfinity(voltage))
            {
                throw new InvalidOperationException("Circuit voltage is not finite.");
            }
            return MathUtils.Clamp((int)MathUtils.Round(voltage * 15f), -15, 15);
        }

        /// <summary>
        /// Used for elements whose outputs follow from the terrain. It compares the snapshot's six
        /// levels with the element's live quantized outputs and throws on the first difference.
        /// Nothing is written.
        /// </summary>
        static void ValidateOutputVoltages(
            ElectricElement element,
            TProtocol.CircuitElementState state)
        {
            if (state.OutputVoltageLevels.Count != 6)
            {
                throw new InvalidOperationException(
                    "Static source snapshot must contain six output ports.");
            }
            for (var port = 0; port < 6; port++)
            {
                if (QuantizeVoltage(element.GetOutputVoltage(port)) !=
                    state.OutputVoltageLevels[port])
                {
                    throw new InvalidOperationException(
                        "Terrain-derived battery output differs from the snapshot at port " +
                        port + ".");
                }
            }
        }

        /// <summary>
        /// Builds diagnostic text for a seven-segment display. It includes the level, the hex
        /// digit, the pattern mask and its count of set bits, how many glow points are lit and how
        /// many are registered with the glow subsystem, the color of the last lit glow point, and
        /// the configured color.
        /// </summary>
        string DescribeSevenSegmentState(ElectricElement element, TProtocol.CircuitElementState state)
        {
            var digit = MathUtils.Clamp(state.VoltageLevel, 0, 15);
            var patterns = GetField<int[]>(
                element,
                "m_patterns",
                typeof(SevenSegmentDisplayElectricElement));
            if (patterns == null || patterns.Length != 16)
            {
                throw new InvalidOperationException(
                    "Seven-segment display pattern cache is unavailable.");
            }
            // The digit is the level clamped to 0..15 and printed as one hex digit, so level 11
            // shows B.
            var mask = patterns[digit];
            var remainingMask = mask;
            var segmentCount = 0;
            // Counts the set bits of the mask. A mask of 0x06 has bits 1 and 2 set and gives 2
            // segments.
            while (remainingMask != 0)
            {
                segmentCount += remainingMask & 1;
                remainingMask >>= 1;
            }

            var glowPoints = GetField<GlowPoint[]>(
                element,
                "m_glowPoints",
                typeof(SevenSegmentDisplayElectricElement));
            var visibleGlowPoints = 0;
            var registeredGlowPoints = 0;
            uint colorPackedValue = 0U;
            // Registration is tested by looking up each glow point in the glow subsystem's
            // m_glowPoints, read as a non-generic IDictionary. When the project, the subsystem or
            // the field is unavailable, the registered count stays 0.
            if (glowPoints != null)
            {
                object glowPointsField = null;
                var project = element.SubsystemElectricity?.Project;
                if (project != null)
                {
                    var glow = project.FindSubsystem<SubsystemGlow>(false);
                    if (glow != null)
                    {
                        glowPointsField = m_parentField.GetParentField<object>(
                            glow,
                            "m_glowPoints",
                            typeof(SubsystemGlow));
                    }
                }

                var glowPointList = glowPointsField as System.Collections.IDictionary;
                for (var index = 0; index < glowPoints.Length; index++)
                {
                    var glowPoint = glowPoints[index];
                    if (glowPoint != null &&
                        glowPointList != null &&
                        glowPointList.Contains(glowPoint))
                    {
                        registeredGlowPoints++;
                    }
                    // Only the packed color of the last visible glow point is kept. It stays 0
                    // when none is lit.
                    if (glowPoint != null && glowPoint.Color.A > 0)
                    {
                        visibleGlowPoints++;
                        colorPackedValue = glowPoint.Color.PackedValue;
                    }
                }
            }

            var configuredColor = GetField<Color>(
                element,
                "m_color",
                typeof(SevenSegmentDisplayElectricElement));
            return state.X + "," + state.Y + "," + state.Z +
                " level=" + state.VoltageLevel +
                " digit=" + digit.ToString("X") +
                " mask=0x" + mask.ToString("X2") +
                " segments=" + segmentCount +
                " glow=" + visibleGlowPoints + "/" + (glowPoints == null ? 0 : glowPoints.Length) +
                " registered=" + registeredGlowPoints + "/" + (glowPoints == null ? 0 : glowPoints.Length) +
                " color=#" + colorPackedValue.ToString("X8") +
                " configured=#" + configuredColor.PackedValue.ToString("X8");
        }

        /// <summary>
        /// Orders states by X, then Y, then Z, then mounting face. Type and readings play no part,
        /// so two states at the same face compare equal.
        /// </summary>
        static int CompareStates(TProtocol.CircuitElementState left, TProtocol.CircuitElementState right)
        {
            var result = left.X.CompareTo(right.X);
            if (result != 0)
            {
                return result;
            }
            result = left.Y.CompareTo(right.Y);
            if (result != 0)
            {
                return result;
            }
            result = left.Z.CompareTo(right.Z);
            return result != 0 ? result : left.MountingFace.CompareTo(right.MountingFace);
        }

        /// <summary>
        /// Runs one FNV-1a round per byte of the value, least significant byte first, so -1 feeds
        /// in four 0xFF bytes.
        /// </summary>
        static void Hash(ref uint hash, int value)
        {
            hash = unchecked((hash ^ (byte)value) * FnvPrime);
            hash = unchecked((hash ^ (byte)(value >> 8)) * FnvPrime);
            hash = unchecked((hash ^ (byte)(value >> 16)) * FnvPrime);
            hash = unchecked((hash ^ (byte)(value >> 24)) * FnvPrime);
        }
    }
}
