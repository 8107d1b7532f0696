using Game;
using LanriZo.Net;

namespace LanriZo.Engine
{
    internal static class EngineReach
    {
        public static bool IsCreative(GameEntitySystem.Project? project)
        {
            SubsystemGameInfo? info = project?.FindSubsystem<SubsystemGameInfo>();
            return info != null && info.WorldSettings.GameMode == Game.GameMode.Creative;
        }

        /// <summary>
        /// Reach claim from the current game mode and the creative reach setting.
        /// </summary>
        public static InteractionReachClaim LocalClaim()
        {
            // Reach is claimed from the local world's game mode. A missing project or game info
            // counts as non-creative.
            return InteractionReachGate.LocalClaim(IsCreative(GameManager.Project), SettingsManager.CreativeReach);
        }

        /// <summary>
        /// Diagnostic meters only.
        /// </summary>
        public static float LocalReach()
        {
            return LocalClaim().Meters;
        }
    }
}
