/*
 * Tests the host-side authority over a client's cell edits against a fake world with one chunk and
 * a fixed player eye at (2.5, 65, 2.5), behind a reach gate of 16. An edit in reach is written
 * through and answered with the landed value. A too-far edit is rejected with the host's current
 * value and never written, and a non-player sender or an edit outside its chunk range is rejected
 * without a write. A resent sequence number returns the first answer.
 */
using Engine;
using LanriZo.Net;
using LanriZo.Protocol.Authority;
using LanriZo.Terrain;
using Xunit;

namespace Tests.Terrain;

public class ClientEditAuthorityTests
{
    /// <summary>One loaded chunk (0,0) of cells that the authority writes through.</summary>
    private sealed class World : IEditAuthorityWorld
    {
        /// <summary>
        /// Cells keyed by world coordinates; the apply counter lets tests prove that a rejection or
        /// a duplicate never reached the world.
        /// </summary>
        public readonly Dictionary<(int, int, int), (int Contents, int Data)> Cells = new();
        public int Applies;

        /// <summary>
        /// Only chunk (0,0) reports contents.
        /// </summary>
        public bool HasContents(ChunkKey key) => key.X == 0 && key.Z == 0;

        public bool TryReadCell(int x, int y, int z, out int contents, out int data)
        {
            // A missing cell reads as contents 0, data 0, because TryGetValue leaves the tuple at
            // its default; the read always reports success.
            Cells.TryGetValue((x, y, z), out var cell);
            contents = cell.Contents;
            data = cell.Data;
            return true;
        }

        public bool TryApplyCell(int clientId, int x, int y, int z, int contents, int data, int toolLevel, bool hasToolLevel, out EditApplyOutcome outcome, out string reason)
        {
            Applies++;
            Cells[(x, y, z)] = (contents, data);
            // Every apply lands exactly the requested value.
            outcome = new EditApplyOutcome { ResultContents = contents, ResultData = data, SkipReason = EditDropSkipReason.AirBefore };
            reason = null;
            return true;
        }
    }

    private readonly World m_world = new();
    private readonly ClientEditAuthority m_authority;

    public ClientEditAuthorityTests()
    {
        m_authority = new ClientEditAuthority(m_world) { ReachGate = new InteractionReachGate(16f) };
        m_authority.PlayerPositions = (int clientId, out Vector3 eye) => { eye = new Vector3(2.5f, 65f, 2.5f); return true; };
        // Both targets start with contents 3. (2,64,2) sits about half a unit from the eye
        // horizontally, while (14,64,14) is 11.5 away on both x and z, about 16.3 units, beyond
        // both the request's reach of 5 and the gate's 16.
        m_world.Cells[(2, 64, 2)] = (3, 0);
        m_world.Cells[(14, 64, 14)] = (3, 0);
    }

    /// <summary>
    /// Every request edits at y 64 with data 0 and claims a reach of 5.
    /// </summary>
    private static CellEditRequest Request(long sequence, int x, int z, int contents) =>
        new CellEditRequest { Sequence = sequence, X = x, Y = 64, Z = z, Contents = contents, Data = 0, Reach = 5f };

    [Fact]
    public void EditWithinReachIsAppliedAndAnsweredWithTheLandedValue()
    {
        // The trailing arguments are the same in each test except the last, where a false first
        // flag gives "not-player" and a true second flag with centre 56, 8 and radius 2 gives
        // "out-of-range".
        ClientEditDecision decision = m_authority.Handle(7, Request(1, 2, 2, 0), true, false, 0, 0, 0);

        Assert.True(decision.Accepted);
        Assert.True(decision.HasValue);
        Assert.Equal(0, decision.Contents);
        Assert.Equal((0, 0), m_world.Cells[(2, 64, 2)]);
    }

    [Fact]
    public void EditBeyondReachIsRejectedWithTheHostValueForRollback()
    {
        ClientEditDecision decision = m_authority.Handle(7, Request(1, 14, 14, 0), true, false, 0, 0, 0);

        Assert.False(decision.Accepted);
        Assert.StartsWith("too-far", decision.Reason);
        Assert.True(decision.HasValue);
        Assert.Equal(3, decision.Contents);
        // A rejection leaves the world untouched.
        Assert.Equal(0, m_world.Applies);
    }

    [Fact]
    public void ResentSequenceGetsTheFirstAnswerWithoutApplyingTwice()
    {
        m_authority.Handle(7, Request(5, 2, 2, 0), true, false, 0, 0, 0);
        // Same client, same sequence 5: the answer is flagged Duplicate and keeps the first
        // Accepted, and the apply count stays at 1.
        ClientEditDecision repeat = m_authority.Handle(7, Request(5, 2, 2, 0), true, false, 0, 0, 0);

        Assert.True(repeat.Duplicate);
        Assert.True(repeat.Accepted);
        Assert.Equal(1, m_world.Applies);
    }

    [Fact]
    public void EditFromANonPlayerPeerOrOutsideItsRangeIsRejected()
    {
        // Each check uses its own sequence number, so neither is answered as a duplicate of the
        // other.
        Assert.StartsWith("not-player", m_authority.Handle(7, Request(1, 2, 2, 0), false, false, 0, 0, 0).Reason);
        // Centre cell 8 + 16*3 lies in chunk 3; chunk 0 is three chunks away, beyond a radius of 2.
        Assert.StartsWith("out-of-range", m_authority.Handle(7, Request(2, 2, 2, 0), true, true, 3 * 16 + 8, 8, 2).Reason);
        Assert.Equal(0, m_world.Applies);
    }
}
