using SuAPI;

namespace LanriZo.Engine
{
    /// <summary>
    /// Client-local AfterUpdate hook that forwards the captured Drop/Interact/Hit input of a ComponentInput
    /// to session-scoped sinks.
    /// </summary>
    public sealed class SuComponentInputExtension : UpdateExtension<Game.ComponentInput>
    {
        private readonly MultiplayerComponentExtensions m_owner;
        private bool m_hitAccepted;

        internal SuComponentInputExtension(Game.ComponentInput host, MultiplayerComponentExtensions owner)
            : base(host)
        {
            m_owner = owner ?? throw new System.ArgumentNullException(nameof(owner));
        }

        /// <summary>True only for a Hit captured during this component's tagged update.</summary>
        public bool HitInputAcceptedLastFrame => m_hitAccepted;
        /// <summary>False after detach.</summary>
        public bool IsAttached { get; private set; }

        /// <summary>Session-scoped handlers may be null; a null sink leaves native ComponentInput untouched.</summary>
        public IEntityDropInputSink? DropSink { get; set; }
        public IEntityUseInputSink? UseSink { get; set; }
        public IHitInputSink? HitSink { get; set; }

        public override void Attached()
        {
            IsAttached = true;
        }

        public override void Update(float dt)
        {
            // The flag is reset every frame, so it is true only when this update's Hit was
            // accepted.
            m_hitAccepted = false;
            // If the owner refuses to prepare input, all sinks are dropped before the native
            // update runs, so nothing is forwarded this frame.
            if (!m_owner.PrepareInput(Host)) ClearSinks();
            base.Update(dt);
        }

        public override void AfterUpdate(float dt, InvocationResult result)
        {
            // When the native update did not run, the PlayerInput fields belong to an earlier
            // frame and must not be forwarded.
            if (!result.HostExecuted) return;
            Game.ComponentPlayer? player = Host.Entity?.FindComponent<Game.ComponentPlayer>();
            if (player == null) return;
            try
            {
                // Native ComponentInput sets Drop whenever G is down, not only on the initial edge.
                // Use one-frame PlayerInput captures as authoritative input events. Level-read Down
                // here would retry an unchanged held key even after focus loss/key-repeat.
                if (DropSink != null && Host.PlayerInput.Drop) DropSink.TryAcceptDrop(Host, player);
                // Do not infer Use from RightHand: block-driven item use settings can repeatedly re-open
                // crafting/inventory on a held key. Interact is the only edge-triggered right-use intent.
                if (UseSink != null && Host.PlayerInput.Interact.HasValue) UseSink.TryAcceptInteract(Host, player);
                // Host-enabled edge-triggered attack intent; no block targeting inside this entry.
                if (HitSink != null && Host.PlayerInput.Hit.HasValue) m_hitAccepted = HitSink.TryAcceptHit(Host, player);
            }
            catch (System.Exception ex)
            {
                // Native input is cleared before rethrowing, so a failed interception cannot also
                // act locally.
                m_owner.ClearFailedInput(Host);
                throw new System.InvalidOperationException("[ZalneRex] Network input interception failed; native Drop/Interact/Hit were cleared for this update.", ex);
            }
        }

        internal void ClearSinks()
        {
            DropSink = null;
            UseSink = null;
            HitSink = null;
        }

        public override void Detached()
        {
            IsAttached = false;
            // The owner releases this extension after IsAttached turns false.
            m_owner.Release(this);
        }
    }
}
