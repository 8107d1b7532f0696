/*
 * Keeps process-wide, thread-safe counters for the network transport: pooled byte buffers,
 * connections, sockets, listeners and transport threads. Callers report each event through
 * RentBuffer, ReturnBuffer and the On* methods, which bump a counter with Interlocked and, except
 * for OnListenerOpened, then call MaybeLog. Counters only ever grow. Live and active figures are
 * differences between paired counters, and peaks are raised through a compare-and-swap loop.
 * MaybeLog writes the full Snapshot line at most once per LogIntervalMs, and only the thread that
 * first claims the interval writes it.
 */
using System;
using System.Buffers;
using System.Threading;
using LanriZo.Engine;

namespace LanriZo.Net
{
    public static class TransportDiagnostics
    {
        /// <summary>
        /// Minimum gap, in Environment.TickCount64 milliseconds, between two snapshot lines written
        /// by MaybeLog.
        /// </summary>
        public const int LogIntervalMs = 10000;

        /// <summary>
        /// Monotonic counters, touched only through Interlocked. None is ever decremented or reset,
        /// so paired counters such as rented and returned are subtracted to get a live figure.
        /// </summary>
        private static long s_poolRented;
        private static long s_poolReturned;
        private static long s_poolBytesRented;
        private static long s_connectionsCreated;
        private static long s_connectionsReused;
        private static long s_connectionsClosed;
        private static long s_threadsCreated;
        private static long s_threadsStopped;
        private static long s_socketsOpened;
        private static long s_socketsClosed;
        private static long s_socketsPeak;
        private static long s_listenersOpened;
        /// <summary>
        /// Seeded with the tick at type initialisation, so the first snapshot line appears no
        /// sooner than LogIntervalMs after the class is first used.
        /// </summary>
        private static long s_lastLogMs = Environment.TickCount64;
        private static long s_connectionsPeak;

        public static long PoolRented => Interlocked.Read(ref s_poolRented);
        public static long PoolReturned => Interlocked.Read(ref s_poolReturned);
        /// <summary>
        /// The two counters are read separately, so a rent or return that lands between the reads
        /// shifts the result by that one call.
        /// </summary>
        public static long PoolLive => PoolRented - PoolReturned;
        public static long PoolBytesRented => Interlocked.Read(ref s_poolBytesRented);
        public static long ConnectionsCreated => Interlocked.Read(ref s_connectionsCreated);
        public static long ConnectionsReused => Interlocked.Read(ref s_connectionsReused);
        public static long ConnectionsClosed => Interlocked.Read(ref s_connectionsClosed);
        /// <summary>
        /// Reuses count as new activity alongside creations. For example, 3 created, 1 reused and 2
        /// closed gives 2 active.
        /// </summary>
        public static long ConnectionsActive => ConnectionsCreated + ConnectionsReused - ConnectionsClosed;
        public static long ConnectionsPeak => Interlocked.Read(ref s_connectionsPeak);
        public static long SocketsOpened => Interlocked.Read(ref s_socketsOpened);
        public static long SocketsActive => SocketsOpened - Interlocked.Read(ref s_socketsClosed);
        public static long SocketsPeak => Interlocked.Read(ref s_socketsPeak);
        public static long ListenersOpened => Interlocked.Read(ref s_listenersOpened);
        public static long ThreadsCreated => Interlocked.Read(ref s_threadsCreated);
        public static long ThreadsActive => ThreadsCreated - Interlocked.Read(ref s_threadsStopped);

        public static byte[] RentBuffer(int minimumLength)
        {
            byte[] buffer = ArrayPool<byte>.Shared.Rent(minimumLength);
            Interlocked.Increment(ref s_poolRented);
            // Adds the length of the array actually handed out, which is at least minimumLength
            // and may be larger. The total is cumulative and is not reduced on return.
            Interlocked.Add(ref s_poolBytesRented, buffer.Length);
            MaybeLog();
            return buffer;
        }

        public static void ReturnBuffer(byte[] buffer)
        {
            // A null buffer is ignored and not counted, so PoolReturned only reflects arrays that
            // were really given back to the shared pool.
            if (buffer == null)
                return;
            ArrayPool<byte>.Shared.Return(buffer);
            Interlocked.Increment(ref s_poolReturned);
            MaybeLog();
        }

        public static void OnConnectionCreated()
        {
            Interlocked.Increment(ref s_connectionsCreated);
            // The increment comes first so the peak includes this connection. Closes skip
            // UpdatePeak because they can only lower the active count.
            UpdatePeak(ref s_connectionsPeak, ConnectionsActive);
            MaybeLog();
        }

        public static void OnConnectionReused()
        {
            Interlocked.Increment(ref s_connectionsReused);
            UpdatePeak(ref s_connectionsPeak, ConnectionsActive);
            MaybeLog();
        }

        public static void OnConnectionClosed()
        {
            Interlocked.Increment(ref s_connectionsClosed);
            MaybeLog();
        }

        public static void OnSocketOpened()
        {
            Interlocked.Increment(ref s_socketsOpened);
            // The peak is taken after the increment, so it counts the socket just opened.
            UpdatePeak(ref s_socketsPeak, SocketsActive);
            MaybeLog();
        }

        public static void OnSocketClosed()
        {
            Interlocked.Increment(ref s_socketsClosed);
            MaybeLog();
        }

        /// <summary>
        /// The only event that does not call MaybeLog, so opening listeners alone never triggers a
        /// snapshot line.
        /// </summary>
        public static void OnListenerOpened() => Interlocked.Increment(ref s_listenersOpened);

        public static void OnTransportThreadStarted()
        {
            Interlocked.Increment(ref s_threadsCreated);
            MaybeLog();
        }

        public static void OnTransportThreadStopped()
        {
            Interlocked.Increment(ref s_threadsStopped);
            MaybeLog();
        }

        public static string Snapshot()
        {
            // Builds one space-separated key=value line. Sockets closed has no property, so that
            // counter is read directly here.
            return
                "transportPoolRented=" + PoolRented +
                " transportPoolReturned=" + PoolReturned +
                " transportPoolLive=" + PoolLive +
                " transportPoolBytes=" + PoolBytesRented +
                " transportConnectionsCreated=" + ConnectionsCreated +
                " transportConnectionsReused=" + ConnectionsReused +
                " transportConnectionsClosed=" + ConnectionsClosed +
                " transportConnectionsActive=" + ConnectionsActive +
                " transportConnectionsPeak=" + ConnectionsPeak +
                " transportThreadsCreated=" + ThreadsCreated +
                " transportThreads=" + ThreadsActive +
                " transportSocketsOpened=" + SocketsOpened +
                " transportSocketsClosed=" + Interlocked.Read(ref s_socketsClosed) +
                " transportSocketsActive=" + SocketsActive +
                " transportSocketsPeak=" + SocketsPeak +
                " transportListenersOpened=" + ListenersOpened;
        }

        private static void MaybeLog()
        {
            long now = Environment.TickCount64;
            long last = Interlocked.Read(ref s_lastLogMs);
            // Example: last 5000 and now 15000 give a gap of 10000, which is not below the
            // interval, so the call goes on to log.
            if (now - last < LogIntervalMs)
                return;
            // Only the thread whose compare-and-swap replaces the exact value it read gets to log.
            // Concurrent callers that also passed the time check return here, so one line is
            // written per interval.
            if (Interlocked.CompareExchange(ref s_lastLogMs, now, last) != last)
                return;
            try
            {
                ModLog.Info("[ZalneRex] " + Snapshot());
            }
            catch (Exception ex)
            {
                // The stats log must not become the thing that breaks the
                // transport, but failing to write it is not routine
                // information.
                try
                {
                    ModLog.Warn("[ZalneRex] Failed to write the transport stats log: " + ex.GetType().Name + " " + ex.Message);
                }
                catch (Exception)
                {
                    // Logging is the only place left to report a logging
                    // failure, and it just failed. Swallowed deliberately.
                }
            }
        }

        private static void UpdatePeak(ref long peak, long value)
        {
            while (true)
            {
                // Retries whenever another thread raised the peak between the read and the swap,
                // and stops once the stored peak is at least value, so the peak never goes down.
                long oldPeak = Interlocked.Read(ref peak);
                if (value <= oldPeak)
                    return;
                if (Interlocked.CompareExchange(ref peak, value, oldPeak) == oldPeak)
                    return;
            }
        }
    }
}
