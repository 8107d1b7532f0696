// Stand-in for the host game's ComponentHealth (members the mods call; backing fields written by name): health, air, death.
using GameEntitySystem;
using TemplatesDatabase;

namespace Game;

public class ComponentHealth : Component
{
    /// <summary>The health seen last frame (private in the host; the mods write it by name).</summary>
    private float m_lastHealth = 1f;

    public float Health { get; set; } = 1f;
    public float Air { get; private set; } = 1f;
    public float HealthChange { get; private set; }
    public string CauseOfDeath { get; private set; } = null!;
    public double? DeathTime { get; private set; }
    public bool IsInvulnerable { get; set; }
    public float AttackResilience { get; set; } = 1f;

    /// <summary>"AttackResilience" of the entity's template (1 when it has none).</summary>
    protected override void Load(ValuesDictionary valuesDictionary)
    {
        AttackResilience = valuesDictionary.GetValue("AttackResilience", AttackResilience);
    }

    /// <summary>Takes amount off the health (not while invulnerable unless told to); at zero the creature dies of cause.</summary>
    public void Injure(float amount, ComponentCreature attacker, bool ignoreInvulnerability, string cause)
    {
        if (amount <= 0f || Health <= 0f || (IsInvulnerable && !ignoreInvulnerability)) return;
        float before = Health;
        Health = MathF.Max(Health - amount, 0f);
        HealthChange = Health - before;
        if (Health <= 0f)
        {
            CauseOfDeath = cause;
            DeathTime = Project.FindSubsystem<SubsystemGameInfo>()?.TotalElapsedGameTime ?? 0.0;
        }
    }
}
