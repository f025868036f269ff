/*
 * Gates interactive script runs with three checks. Per user, at most UiRunsPerSecondPerUser starts
 * may fall in any sliding second and at most UiConcurrentPerUser runs may be in flight; then a
 * server-wide semaphore grants one of UiConcurrency slots. TryAcquireAsync returns null when a
 * check fails, and otherwise a lease whose disposal gives back both the user slot and the
 * semaphore slot.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace ModbusDatalogger.Server.Scripting
{
    /// <summary>Bounds the scripts people write at runtime, server-wide and per user.</summary>
    public sealed class UiScriptLimiter
    {
        private readonly SemaphoreSlim _pool = new(ScriptLimits.UiConcurrency, ScriptLimits.UiConcurrency);
        /// <summary>
        /// User names compare case-insensitively, and entries are never removed from this map.
        /// </summary>
        private readonly ConcurrentDictionary<string, UserState> _users = new(StringComparer.OrdinalIgnoreCase);

        private sealed class UserState
        {
            public readonly Queue<DateTime> Recent = new();   // starts, for the last second
            public int Running;
        }

        public async Task<IDisposable?> TryAcquireAsync(string user, CancellationToken ct)
        {
            var st = _users.GetOrAdd(user, _ => new UserState());
            lock (st)
            {
                var now = DateTime.UtcNow;
                // Drops starts at least one second old: at 1.2 s a start at 0.2 s is dropped, but
                // one at 0.9 s stays.
                while (st.Recent.Count > 0 && now - st.Recent.Peek() >= TimeSpan.FromSeconds(1))
                    st.Recent.Dequeue();
                if (st.Recent.Count >= ScriptLimits.UiRunsPerSecondPerUser || st.Running >= ScriptLimits.UiConcurrentPerUser)
                    return null;
                // The start counts toward the rate even if the pool wait below then fails.
                st.Recent.Enqueue(now);
                st.Running++;
            }
            bool entered = false;
            try
            {
                // Waits at most two seconds for a slot. If ct is cancelled the wait throws, and
                // the finally block still returns the user's running slot.
                entered = await _pool.WaitAsync(TimeSpan.FromSeconds(2), ct);
                return entered ? new Lease(this, st) : null;
            }
            finally
            {
                if (!entered)
                {
                    lock (st) st.Running--;
                }
            }
        }

        private sealed class Lease : IDisposable
        {
            private UiScriptLimiter? _owner;
            private readonly UserState _st;
            public Lease(UiScriptLimiter owner, UserState st)
            {
                _owner = owner;
                _st = st;
            }
            public void Dispose()
            {
                // Exchange makes Dispose run its release only once: a second call sees null and
                // releases nothing.
                var owner = Interlocked.Exchange(ref _owner, null);
                if (owner is null) return;
                lock (_st) _st.Running--;
                owner._pool.Release();
            }
        }
    }
}
