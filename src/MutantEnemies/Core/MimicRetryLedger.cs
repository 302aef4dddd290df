using System;
using System.Collections.Generic;

namespace Lorrato.MutantEnemies.Core
{
    // Transient route quarantine.  A failed node/item may be unreachable for
    // the next few seconds, so it is blocked until its expiry and then becomes
    // selectable again.
    internal sealed class MimicRetryLedger
    {
        readonly Dictionary<int, double> _blockedUntil = new Dictionary<int, double>();

        internal void Block(int id, double now, double seconds)
        {
            // NaN/∞ would never expire; treat both as a no-op for this
            // best-effort transient quarantine.
            if (!MimicBotRules.Finite(now) || !MimicBotRules.Finite(seconds)) return;
            // A negative duration clamps to zero and expires on the next check. Re-blocking
            // overwrites the expiry, which can shorten it.
            _blockedUntil[id] = now + Math.Max(0d, seconds);
        }

        internal bool IsBlocked(int id, double now)
        {
            // Expired entries are removed only when queried. Ids that are never queried again stay
            // until Unblock or Clear.
            if (!_blockedUntil.TryGetValue(id, out double until)) return false;
            if (now < until) return true;
            _blockedUntil.Remove(id);
            return false;
        }

        internal void Unblock(int id) { _blockedUntil.Remove(id); }
        internal void Clear() { _blockedUntil.Clear(); }
    }
}
