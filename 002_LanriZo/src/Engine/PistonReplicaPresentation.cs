/*
 * Maps moving-block kinds to replica ids and keeps a piston set's rod in step with the set's
 * movement; a separate class reads motion fields from a moving block set by reflection. UpdateRod
 * reads the piston cell from the set's tag and checks that the cell still holds a piston. It then
 * projects the block offsets and the set position onto the piston's facing axis. When the set is
 * pushed out more than one cell, it places a shaft head block just behind the rearmost block; when
 * the set is pulled back to the piston, it clears the rearmost block. MovingBlockSetMotion caches
 * its FieldInfo lookups for the last set type seen, so it looks fields up again only when the type
 * changes.
 */
using System;
using Engine;
using Game;
using LanriZo.Net;

namespace LanriZo.Engine
{
  /// Shared piston-rod presentation helpers for replicated moving block sets.
  internal static class PistonReplicaPresentation
  {
    public const string ReplicaId = "PistonReplica";

    public const string CollapsingReplicaId = "CollapsingBlockReplica";
    public const string EnginePistonId = "Piston";
    public const string EngineCollapsingId = "CollapsingBlock";

    /// <summary>
    /// Only the Collapsing kind gets the collapsing replica id; every other kind falls back to the
    /// piston replica id.
    /// </summary>
    public static string ReplicaIdFor(MovingBlockKind kind)
    {
      return kind == MovingBlockKind.Collapsing ? CollapsingReplicaId : ReplicaId;
    }

    /// <summary>
    /// The comparison is ordinal, so ids that differ only in case do not match, and a null id
    /// returns false.
    /// </summary>
    public static bool IsReplicaId(string id)
    {
      return string.Equals(id, ReplicaId, StringComparison.Ordinal)
        || string.Equals(id, CollapsingReplicaId, StringComparison.Ordinal);
    }

    /// Adds or removes the rod block of a piston set from its current position. Returns false if not a piston set.
    public static bool UpdateRod(SubsystemTerrain terrain, IMovingBlockSet set, out string reason)
    {
      // Reason stays null on success; each failure path below sets a short code and returns false.
      reason = null;
      if (terrain?.Terrain == null)
      {
        reason = "no-terrain";
        return false;
      }

      // `set.Tag` holds the terrain cell (Point3) of the piston block.
      object tag = set.Tag;
      if (!(tag is Point3))
      {
        reason = "bad-tag";
        return false;
      }
      var pos = (Point3)tag;
      int value = terrain.Terrain.GetCellValue(pos.X, pos.Y, pos.Z);
      if (Game.Terrain.ExtractContents(value) != PistonBlock.Index)
      {
        reason = "not-piston";
        return false;
      }

      int data = Game.Terrain.ExtractData(value);
      PistonMode mode = PistonBlock.GetMode(data);
      int face = PistonBlock.GetFace(data);
      Point3 forward = CellFace.FaceToPoint3(face);

      // minOffset is the smallest projection of any block offset onto forward, which is the
      // rearmost block along the push direction. For example, with forward (1,0,0) and block
      // offsets at x = 0, 1 and 2, minOffset is 0.
      int minOffset = int.MaxValue;
      ReadOnlyList<MovingBlock> blocks = set.Blocks;
      for (int i = 0; i < blocks.Count; i++)
      {
        MovingBlock block = blocks[i];
        minOffset = MathUtils.Min(minOffset, block.Offset.X * forward.X + block.Offset.Y * forward.Y + block.Offset.Z * forward.Z);
      }

      // minOffset can still be int.MaxValue only if the loop ran zero times, that is, the set has
      // no blocks.
      if (minOffset == int.MaxValue)
      {
        reason = "empty-set";
        return false;
      }

      Vector3 currentPosition = set.Position;
      // The set's position and the piston cell are projected on the same axis, so distance - pistonDistance
      // is how far the set has moved out from the piston.
      float distance = currentPosition.X * forward.X + currentPosition.Y * forward.Y + currentPosition.Z * forward.Z;
      float pistonDistance = pos.X * forward.X + pos.Y * forward.Y + pos.Z * forward.Z;
      // Worked case: the piston is at x=10 with forward +X and minOffset 0. A set at x=11.5 gives
      // 0+11.5-10 = 1.5 > 1, so a shaft is placed at offset -1. A set at x=10.8 gives 0.8, so no
      // rod is placed yet.
      if (distance > pistonDistance)
      {
        if (minOffset + distance - pistonDistance > 1f)
        {
          // The head block's data carries the piston's mode, the shaft flag set to true and the
          // piston's face, so the rod matches the piston that pushes it.
          set.SetBlock(
            forward * (minOffset - 1),
            Game.Terrain.MakeBlockValue(PistonHeadBlock.Index, 0, PistonHeadBlock.SetFace(PistonHeadBlock.SetIsShaft(PistonHeadBlock.SetMode(0, mode), true), face))
          );
        }
      }
      else if (distance < pistonDistance && minOffset + distance - pistonDistance <= 0f)
      {
        // This runs only while retracting, once the rearmost block's projected position is at or
        // behind the piston cell. For example, minOffset -1 with the set at x=10.5 and the piston
        // at x=10 gives -0.5 ≤ 0, so value 0 is written at offset -1.
        set.SetBlock(forward * minOffset, 0);
      }

      // True means the set is a valid piston set, even if neither branch changed a block, for
      // example when distance equals pistonDistance.
      return true;
    }
  }

  /// Reads live moving block set motion fields (TargetPosition / Speed / Acceleration / Drag /
  /// Smoothness / StartPosition) by reflection.
  internal sealed class MovingBlockSetMotion
  {
    /// <summary>
    /// m_type is the set type these FieldInfos were resolved for; m_missing names the first field
    /// not found on it, or is null when all five resolved.
    /// </summary>
    private Type m_type;
    private System.Reflection.FieldInfo m_targetPosition;
    private System.Reflection.FieldInfo m_speed;
    private System.Reflection.FieldInfo m_acceleration;
    private System.Reflection.FieldInfo m_drag;
    private System.Reflection.FieldInfo m_smoothness;
    private string m_missing;

    /// <summary>
    /// The start position is resolved and cached separately, so a type that lacks StartPosition can
    /// still serve TryRead, and the reverse.
    /// </summary>
    private Type m_startType;
    private System.Reflection.FieldInfo m_startPosition;
    private string m_startMissing;

    public bool TryRead(IMovingBlockSet set, out Vector3 targetPosition, out float speed, out float acceleration, out float drag, out Vector2 smoothness, out string reason)
    {
      targetPosition = Vector3.Zero;
      speed = 0f;
      acceleration = 0f;
      drag = 0f;
      smoothness = Vector2.Zero;
      if (set == null)
      {
        reason = "null-set";
        return false;
      }

      // A type lacking any field fails here on every call without throwing, because the failed
      // resolution is cached as well.
      if (!EnsureResolved(set.GetType()))
      {
        reason = "missing-field:" + m_missing;
        return false;
      }

      // Each unbox throws if the field's runtime type differs. Fields read before the throw keep
      // their values in the out parameters, while the rest stay zero.
      try
      {
        targetPosition = (Vector3)m_targetPosition.GetValue(set);
        speed = (float)m_speed.GetValue(set);
        acceleration = (float)m_acceleration.GetValue(set);
        drag = (float)m_drag.GetValue(set);
        smoothness = (Vector2)m_smoothness.GetValue(set);
      }
      catch (Exception ex)
      {
        reason = "read:" + ex.GetType().Name;
        return false;
      }

      reason = null;
      return true;
    }

    public bool TryReadStartPosition(IMovingBlockSet set, out Vector3 startPosition, out string reason)
    {
      startPosition = Vector3.Zero;
      if (set == null)
      {
        reason = "null-set";
        return false;
      }

      if (!EnsureStartResolved(set.GetType()))
      {
        reason = "missing-field:" + m_startMissing;
        return false;
      }

      try
      {
        startPosition = (Vector3)m_startPosition.GetValue(set);
      }
      catch (Exception ex)
      {
        reason = "read-start:" + ex.GetType().Name;
        return false;
      }

      reason = null;
      return true;
    }

    private bool EnsureStartResolved(Type setType)
    {
      // On the first call m_startType is null and GetType never returns null, so resolution always
      // runs once.
      if (m_startType == setType)
      {
        return m_startMissing == null;
      }

      m_startType = setType;
      // Only public instance fields are found; properties or non-public fields of the same name
      // count as missing.
      m_startPosition = setType.GetField("StartPosition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      m_startMissing = m_startPosition == null ? "StartPosition" : null;
      return m_startMissing == null;
    }

    private bool EnsureResolved(Type setType)
    {
      if (m_type == setType)
      {
        return m_missing == null;
      }

      m_type = setType;
      m_targetPosition = setType.GetField("TargetPosition", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      m_speed = setType.GetField("Speed", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      m_acceleration = setType.GetField("Acceleration", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      m_drag = setType.GetField("Drag", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      m_smoothness = setType.GetField("Smoothness", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public);
      // Only the first missing field in this fixed order is reported, even if several are absent.
      if (m_targetPosition == null)
      {
        m_missing = "TargetPosition";
      }
      else if (m_speed == null)
      {
        m_missing = "Speed";
      }
      else if (m_acceleration == null)
      {
        m_missing = "Acceleration";
      }
      else if (m_drag == null)
      {
        m_missing = "Drag";
      }
      else if (m_smoothness == null)
      {
        m_missing = "Smoothness";
      }
      else
      {
        m_missing = null;
      }

      return m_missing == null;
    }
  }
}
