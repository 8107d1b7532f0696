// Stand-in for the host game's ComponentMiner (members the mods call; private fields written by name): a creature's hands: the active item, digging, poking, using and hitting.
using Engine;
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentMiner : Component, IUpdateable
{
    /// <summary>How far the hands reach.</summary>
    public const float Reach = 5f;

    private float m_digProgress;
    private double m_digStartTime;
    private long m_lastDigFrameIndex;
    private double m_lastHitTime;

    public ComponentCreature ComponentCreature { get; private set; } = null!;
    public ComponentPlayer ComponentPlayer { get; private set; } = null!;
    public IInventory Inventory { get; private set; } = null!;
    public float AttackPower { get; set; } = 1f;
    public float PokingPhase { get; private set; }
    public CellFace? DigCellFace { get; private set; }
    public float DigProgress => DigCellFace.HasValue ? m_digProgress : 0f;

    /// <summary>The value in the active slot (0 with no inventory).</summary>
    public int ActiveBlockValue => Inventory != null && Inventory.SlotsCount > 0 ? Inventory.GetSlotValue(Inventory.ActiveSlotIndex) : 0;

    /// <summary>Starts (or restarts) the hand's poking swing.</summary>
    public void Poke(bool forceRestart)
    {
        if (forceRestart || PokingPhase == 0f) PokingPhase = 0.0001f;
    }

    /// <summary>Wears the active tool: the stand-in's tools do not wear, so nothing changes.</summary>
    public void DamageActiveTool(int damageCount)
    {
    }

    public void RemoveActiveTool(int removeCount)
    {
        if (Inventory != null) Inventory.RemoveSlotItems(Inventory.ActiveSlotIndex, removeCount);
    }

    /// <summary>After the input: the frame's EditItem edits the active item; the frame's Interact ray (if the player's input still has one) is offered to the
    /// block behaviours of the cell it hits, until one handles it.</summary>
    public UpdateOrder UpdateOrder => UpdateOrder.Default;

    public void Update(float dt)
    {
        // The frame's EditItem input edits the active item through its block behaviours.
        if (ComponentPlayer?.ComponentInput?.PlayerInput.EditItem == true && Inventory != null)
        {
            foreach (SubsystemBlockBehavior behavior in Project.FindSubsystem<SubsystemBlockBehaviors>(true).GetBlockBehaviors(Terrain.ExtractContents(ActiveBlockValue)))
                if (behavior.OnEditInventoryItem(Inventory, Inventory.ActiveSlotIndex, ComponentPlayer)) break;
        }
        if (ComponentPlayer?.ComponentInput?.PlayerInput.Interact is not Ray3 ray || Raycast<TerrainRaycastResult>(ray, RaycastMode.Interaction) is not TerrainRaycastResult result) return;
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>(false);
        if (behaviors == null) return;
        foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(Terrain.ExtractContents(result.Value)))
        {
            if (behavior.OnInteract(result, this)) return;
        }
    }

    /// <summary>Offers the ray to the block behaviours of the active item (a food item none takes is eaten); true when one handled it.</summary>
    public bool Use(Ray3 ray)
    {
        int contents = Terrain.ExtractContents(ActiveBlockValue);
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>(false);
        if (behaviors == null) return false;
        foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(contents))
        {
            if (behavior.OnUse(ray, this)) return true;
        }
        // Food that no behaviour took is eaten.
        if (BlocksManager.Blocks[contents] is not FoodBlock || ComponentPlayer?.ComponentVitalStats == null) return false;
        ComponentPlayer.ComponentVitalStats.Eat(ActiveBlockValue);
        RemoveActiveTool(1);
        return true;
    }

    /// <summary>Digs the cell out at once (the stand-in has no dig time); a player's dug block is counted in its statistics.</summary>
    public void Dig(int x, int y, int z)
    {
        Project.FindSubsystem<SubsystemTerrain>(true).DestroyCell(0, x, y, z, 0, false, false);
        if (ComponentPlayer != null) Project.FindSubsystem<SubsystemPlayerStats>(true).GetPlayerStats(ComponentPlayer.PlayerData.PlayerIndex).BlocksDug++;
    }

    /// <summary>Places the value at the cell; a player's placed block is counted in its statistics.</summary>
    public void Place(int x, int y, int z, int value)
    {
        Project.FindSubsystem<SubsystemTerrain>(true).ChangeCell(x, y, z, value);
        if (ComponentPlayer != null) Project.FindSubsystem<SubsystemPlayerStats>(true).GetPlayerStats(ComponentPlayer.PlayerData.PlayerIndex).BlocksPlaced++;
    }

    /// <summary>Offers the aim (its phase) to the block behaviours of the active item; true when one handled it.</summary>
    public bool Aim(Ray3 aim, AimState state)
    {
        SubsystemBlockBehaviors? behaviors = Project.FindSubsystem<SubsystemBlockBehaviors>(false);
        if (behaviors == null) return false;
        foreach (SubsystemBlockBehavior behavior in behaviors.GetBlockBehaviors(Terrain.ExtractContents(ActiveBlockValue)))
        {
            if (behavior.OnAim(aim, this, state)) return true;
        }
        return false;
    }

    /// <summary>Hits a body with the active item: the hand swings, the hit time is kept, and the body is attacked with the item's melee power times the miner's.</summary>
    public void Hit(ComponentBody componentBody, Vector3 hitPoint, Vector3 hitDirection)
    {
        m_lastHitTime = Project.FindSubsystem<SubsystemTime>()?.GameTime ?? 0.0;
        Poke(true);
        int value = ActiveBlockValue;
        AttackBody(componentBody, ComponentCreature, hitPoint, hitDirection, BlocksManager.Blocks[Terrain.ExtractContents(value)].GetMeleePower(value) * AttackPower, true);
    }

    /// <summary>The nearest terrain cell or body (whichever the flags allow) along the ray within reach.</summary>
    public object Raycast(Ray3 ray, RaycastMode mode, bool raycastTerrain = true, bool raycastBodies = true, bool raycastMovingBlocks = true)
    {
        TerrainRaycastResult? terrain = raycastTerrain ? RaycastTerrain(ray) : null;
        BodyRaycastResult? body = raycastBodies ? RaycastBodies(ray) : null;
        if (terrain.HasValue && (!body.HasValue || terrain.Value.Distance <= body.Value.Distance)) return terrain.Value;
        if (body.HasValue) return body.Value;
        return null!;
    }

    public T? Raycast<T>(Ray3 ray, RaycastMode mode, bool raycastTerrain = true, bool raycastBodies = true, bool raycastMovingBlocks = true) where T : struct
    {
        return Raycast(ray, mode, raycastTerrain, raycastBodies, raycastMovingBlocks) is T result ? result : null;
    }

    /// <summary>Damages the target's health by the attack power (a floating number shows the health lost times the resilience) and pushes its body along the hit direction.</summary>
    public static void AttackBody(ComponentBody target, ComponentCreature attacker, Vector3 hitPoint, Vector3 hitDirection, float attackPower, bool isMeleeAttack)
    {
        ComponentHealth? health = target.Entity.FindComponent<ComponentHealth>();
        if (health != null)
        {
            float resilience = health.AttackResilience > 0f ? health.AttackResilience : 1f;
            float before = health.Health;
            health.Injure(attackPower / resilience, attacker, false, "Killed by an attack");
            if (health.Health < before)
                target.Project.FindSubsystem<SubsystemParticles>()?.AddParticleSystem(new HitValueParticleSystem(hitPoint + 0.75f * hitDirection, hitDirection, Color.White, (-(before - health.Health) * resilience).ToString("0", System.Globalization.CultureInfo.InvariantCulture)));
        }
        target.ApplyImpulse(hitDirection * MathF.Min(attackPower, 5f));
    }

    private TerrainRaycastResult? RaycastTerrain(Ray3 ray)
    {
        Terrain? terrain = Project.FindSubsystem<SubsystemTerrain>(false)?.Terrain;
        if (terrain == null) return null;
        Vector3 direction = Vector3.Normalize(ray.Direction);
        Point3 previous = Terrain.ToCell(ray.Position);
        for (float distance = 0f; distance <= Reach; distance += 0.05f)
        {
            Point3 cell = Terrain.ToCell(ray.Position + direction * distance);
            if (cell == previous && distance > 0f) continue;
            int value = terrain.GetCellValue(cell.X, cell.Y, cell.Z);
            if (Terrain.ExtractContents(value) != 0)
            {
                Point3 step = previous - cell;
                int face = step == Point3.Zero ? CellFace.Vector3ToFace(-direction) : CellFace.Vector3ToFace(new Vector3(step.X, step.Y, step.Z));
                return new TerrainRaycastResult { Ray = new Ray3(ray.Position, direction), Value = value, CellFace = new CellFace(cell.X, cell.Y, cell.Z, face), Distance = distance };
            }
            previous = cell;
        }
        return null;
    }

    private BodyRaycastResult? RaycastBodies(Ray3 ray)
    {
        Vector3 direction = Vector3.Normalize(ray.Direction);
        BodyRaycastResult? best = null;
        foreach (ComponentBody body in Project.FindSubsystem<SubsystemBodies>()?.Bodies ?? Enumerable.Empty<ComponentBody>())
        {
            if (body.Entity == Entity) continue;
            float? distance = Intersect(body.BoundingBox, ray.Position, direction);
            if (distance.HasValue && distance.Value <= Reach && (!best.HasValue || distance.Value < best.Value.Distance))
                best = new BodyRaycastResult { Ray = new Ray3(ray.Position, direction), ComponentBody = body, Distance = distance.Value };
        }
        return best;
    }

    private static float? Intersect(BoundingBox box, Vector3 origin, Vector3 direction)
    {
        float tMin = 0f, tMax = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float min = axis == 0 ? box.Min.X : axis == 1 ? box.Min.Y : box.Min.Z;
            float max = axis == 0 ? box.Max.X : axis == 1 ? box.Max.Y : box.Max.Z;
            if (MathF.Abs(d) < 1e-6f)
            {
                if (o < min || o > max) return null;
                continue;
            }
            float t1 = (min - o) / d, t2 = (max - o) / d;
            tMin = MathF.Max(tMin, MathF.Min(t1, t2));
            tMax = MathF.Min(tMax, MathF.Max(t1, t2));
            if (tMin > tMax) return null;
        }
        return tMin;
    }

    protected override void Load(ValuesDictionary valuesDictionary)
    {
        ComponentCreature = Entity.FindComponent<ComponentCreature>(true);
        ComponentPlayer = Entity.FindComponent<ComponentPlayer>();
        Inventory = Entity.FindComponent<IInventory>();
        AttackPower = valuesDictionary.GetValue("AttackPower", AttackPower);
    }
}
