/*
 * Exercises HostCellCapture's windows and held-cell queues. Cells that are rescued, or noted
 * during a fire, fuse or fluid window, wait until Collect, EndFluidWindow or Clear hands them over
 * or drops them. Repeats are counted as duplicates and unchanged candidates as skipped, and
 * neither is captured.
 */
using Engine;
using LanriZo.Engine;
using Xunit;

namespace Tests.Engine;

public class HostCellCaptureTests
{
    [Fact]
    public void CollectHandsOverHeldCellsOnceWithThisFramesCells()
    {
        var capture = new HostCellCapture();
        // Rescued cells are held before any window opens, and Collect merges them later.
        capture.Rescue(new[] { new Point3(1, 2, 3) });
        capture.BeginFireWindow();
        capture.NoteFireCandidate(new Point3(4, 5, 6), 1, 2);
        // The candidate's two values differ, so the window ends with one captured cell.
        Assert.Equal(1, capture.EndFireWindow());

        var output = new List<Point3>();
        // (1,2,3) is both rescued and in this frame's list, so it is output once and counted as
        // one duplicate. The expected order is rescued cells, then fire cells, then the frame's
        // new cells.
        int duplicates = capture.Collect(new[] { new Point3(1, 2, 3), new Point3(7, 8, 9) }, output);

        Assert.Equal(1, duplicates);
        Assert.Equal(new[] { new Point3(1, 2, 3), new Point3(4, 5, 6), new Point3(7, 8, 9) }, output);
        Assert.Equal(0, capture.PendingRescuedCount + capture.PendingFireCount);
        output.Clear();
        // Nothing is held after the first Collect, so a second one returns no cells and no
        // duplicates.
        Assert.Equal(0, capture.Collect(Array.Empty<Point3>(), output));
        Assert.Empty(output);
    }

    [Fact]
    public void UnchangedCandidatesAreSkippedNotCaptured()
    {
        var capture = new HostCellCapture();
        capture.BeginFuseWindow();
        capture.NoteFuseCandidate(new Point3(0, 10, 0), 5, 5);
        capture.NoteFuseCandidate(new Point3(0, 11, 0), 5, 6);
        // (0,10,0) has equal values and is skipped. The change note on (0,11,0), already a
        // candidate, counts as a duplicate, so one cell stays pending.
        capture.NoteFuseChange(new Point3(0, 11, 0), true);

        Assert.Equal(1, capture.EndFuseWindow());
        Assert.Equal(1, capture.FuseCellSkipped);
        Assert.Equal(1, capture.FuseCellDuplicates);
        Assert.Equal(1, capture.PendingFuseCount);
    }

    [Fact]
    public void FluidWindowReportsCellsInOrderAndDataOnlyFlag()
    {
        var capture = new HostCellCapture();
        // A change noted before BeginFluidWindow is not among the cells the window reports.
        capture.NoteFluidChange(new Point3(9, 9, 9), false);
        capture.BeginFluidWindow();
        int sameContentsOtherData = Game.Terrain.MakeBlockValue(18, 0, 3);
        capture.NoteFluidCandidate(new Point3(1, 1, 1), Game.Terrain.MakeBlockValue(18, 0, 1), sameContentsOtherData);
        // The first candidate keeps its contents and changes only data, so it is DataOnly. The
        // second starts from 0, so its contents change.
        capture.NoteFluidCandidate(new Point3(2, 1, 1), 0, sameContentsOtherData);

        var cells = new List<HostCellCapture.FluidCapturedCell>();
        Assert.Equal(2, capture.EndFluidWindow(cells));
        Assert.Equal(new Point3(1, 1, 1), cells[0].Cell);
        Assert.True(cells[0].DataOnly);
        Assert.False(cells[1].DataOnly);
        Assert.False(capture.FluidWindowActive);
    }

    [Fact]
    public void ClearDropsHeldCellsAndCountsThem()
    {
        var capture = new HostCellCapture();
        capture.Rescue(new[] { new Point3(1, 1, 1), new Point3(2, 2, 2) });
        capture.RescueEvolution(new[] { new Point3(3, 3, 3), new Point3(3, 3, 3) });

        // Clear returns 3: the two rescued cells plus one evolution cell. The repeated (3,3,3) is
        // counted as a duplicate, not as a dropped cell.
        Assert.Equal(3, capture.Clear());
        Assert.Equal(1, capture.EvolutionCellsDropped);
        Assert.Equal(1, capture.EvolutionCellDuplicates);
        Assert.Equal(0, capture.PendingRescuedCount + capture.PendingEvolutionCount);
    }
}
