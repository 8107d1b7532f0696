using System;
using System.Threading;

namespace LanriZo.Terrain
{
    /// <summary>
    /// Process-local pause bridge between AI's authority host and Circuit+'s
    /// unmodifiable CircuitSubsystemBehavior. Set before beginning an isolated
    /// operation, clear in the finally path; this makes fuses, observers and all
    /// electricity behaviours idle/ignore their ticks without joining/unpatching.
    /// </summary>
    public static class CircuitSimulationPauseSignal
    {
        private static int s_paused;
        private static int s_clientSimulationEnabled;
        private static int s_clientHostStep;
        private static int s_clientStepBarrier = int.MaxValue;
        private static int s_clientAccelerated;
        private static Func<int, bool> s_clientStepGate;
        private static Action<int> s_clientStepCompleted;
        private static Func<int, bool> s_hostStepBoundary;

        public static bool IsPaused => Volatile.Read(ref s_paused) != 0;
        public static bool ClientSimulationEnabled => Volatile.Read(ref s_clientSimulationEnabled) != 0;
        public static int ClientHostStep => Volatile.Read(ref s_clientHostStep);

        /// <summary>
        /// The target step is the lower of the host step and the barrier. The barrier's cleared
        /// value is int.MaxValue, so by default the host step applies.
        /// </summary>
        public static int ClientSimulationTargetStep
        {
            get
            {
                int hostStep = ClientHostStep;
                int barrier = Volatile.Read(ref s_clientStepBarrier);
                return barrier < hostStep ? barrier : hostStep;
            }
        }

        public static bool ClientAccelerated => Volatile.Read(ref s_clientAccelerated) != 0;

        public static void SetClientStepGate(Func<int, bool> gate)
        {
            Volatile.Write(ref s_clientStepGate, gate);
        }

        /// <summary>
        /// With no gate installed the step always proceeds.
        /// </summary>
        public static bool BeforeClientCircuitStep(int currentStep)
        {
            Func<int, bool> gate = Volatile.Read(ref s_clientStepGate);
            return gate == null || gate(currentStep);
        }

        public static void SetClientStepCompleted(Action<int> callback)
        {
            Volatile.Write(ref s_clientStepCompleted, callback);
        }

        public static void ClientCircuitStepCompleted(int step)
        {
            Action<int> callback =
                Volatile.Read(ref s_clientStepCompleted);
            callback?.Invoke(step);
        }

        public static void SetHostStepBoundary(Func<int, bool> callback)
        {
            Volatile.Write(ref s_hostStepBoundary, callback);
        }

        public static bool HostStepBoundaryEnabled =>
            Volatile.Read(ref s_hostStepBoundary) != null;

        /// <summary>
        /// With no boundary callback every host step proceeds.
        /// </summary>
        public static bool BeforeHostCircuitStep(int nextStep)
        {
            Func<int, bool> callback = Volatile.Read(ref s_hostStepBoundary);
            return callback == null || callback(nextStep);
        }

        /// <summary>
        /// True while the world-owner host engine is stopped for an exact file/account
        /// membership baseline. Clients still need SetClientClock() to ignore synthetic
        /// localhost scheduler ticks, but no fuel timer or circuit step may run during
        /// that operation even though IPausable.IsPaused remains false.
        /// </summary>
        public static void Set(bool paused)
        {
            Volatile.Write(ref s_paused, paused ? 1 : 0);
        }

        /// <summary>
        /// Enables connected-client circuit simulation independently from
        /// host scheduler pause. The step window is supplied by the synchronized
        /// host clock.
        /// </summary>
        public static void SetClientClock(bool enabled, int hostStep, bool paused, bool accelerated)
        {
            Volatile.Write(ref s_clientHostStep, hostStep);
            Volatile.Write(ref s_paused, paused ? 1 : 0);
            Volatile.Write(ref s_clientAccelerated, accelerated ? 1 : 0);
            Volatile.Write(ref s_clientSimulationEnabled, enabled ? 1 : 0);
        }

        public static void SetClientStepBarrier(int step)
        {
            Volatile.Write(ref s_clientStepBarrier, step);
        }

        public static void ClearClientStepBarrier()
        {
            Volatile.Write(ref s_clientStepBarrier, int.MaxValue);
        }

        public static void ClearClientClock()
        {
            Volatile.Write(ref s_clientSimulationEnabled, 0);
            Volatile.Write(ref s_clientHostStep, 0);
            Volatile.Write(ref s_clientStepBarrier, int.MaxValue);
            Volatile.Write(ref s_clientAccelerated, 0);
            Volatile.Write(ref s_paused, 0);
        }
    }
}
