using System;

namespace Lorrato.MutantEnemies.Core
{
    // Stuck detector: reports a stall when the position has not moved the
    // given travel distance from its anchor within the timeout.
    internal sealed class MimicDisplacementWatch
    {
        bool _initialized;
        double _anchorX, _anchorZ, _since;
        internal void Reset(double x, double z, double now) { _anchorX = x; _anchorZ = z; _since = now; _initialized = true; }
        internal bool Stalled(double x, double z, double now, double travel, double timeout)
        {
            // Non-finite input reports a stall without moving the anchor.
            if (!MimicBotRules.Finite(x) || !MimicBotRules.Finite(z) || !MimicBotRules.Finite(now)) return true;
            double dx = x - _anchorX, dz = z - _anchorZ;
            // The first call, a clock that went backwards, or moving at least the travel distance
            // re-anchors the watch. A stall therefore needs the whole timeout spent within that
            // radius.
            if (!_initialized || now < _since || dx * dx + dz * dz >= travel * travel) { Reset(x, z, now); return false; }
            return now - _since >= timeout;
        }
    }

    /// <summary>
    /// Hysteresis: ordinary sprinting starts at 32 or more and continues while above 18. Emergency
    /// sprinting needs only above 4. It also clears the active state, so ordinary sprinting must
    /// requalify at 32.
    /// </summary>
    internal sealed class MimicSprintReserve
    {
        internal double Energy { get; private set; } = 100d;
        bool _active;
        internal void Reset() { Energy = 100d; _active = false; }
        internal bool Step(bool requested, bool emergency, double dt)
        {
            // The step is capped at 0.25 s, so one long frame drains at most 3.625 or regains at
            // most 2.875.
            if (!MimicBotRules.Finite(dt) || dt < 0d) dt = 0d;
            bool allowed;
            if (!requested) { _active = false; allowed = false; }
            else if (emergency) { _active = false; allowed = Energy > 4d; }
            else { _active = _active ? Energy > 18d : Energy >= 32d; allowed = _active; }
            // Non-emergency sprinting only starts above a 32% reserve, so
            // energy is left for an emergency.
            Energy = Math.Max(0d, Math.Min(100d, Energy + (allowed ? -14.5d : 11.5d) * Math.Min(dt, .25d)));
            return allowed;
        }
    }

    internal sealed class MimicSurveyBudget
    {
        internal bool Active { get; private set; }
        internal double Progress { get; private set; }

        int _location;
        int _epoch;
        double _started;
        readonly System.Collections.Generic.Dictionary<int, int> _completed =
            new System.Collections.Generic.Dictionary<int, int>();

        /// <summary>
        /// Only one survey runs at a time. Calling Begin while active returns true and keeps the
        /// current cell, even if a different cell is passed.
        /// </summary>
        internal bool Begin(int cell, int discoveryEpoch, double now)
        {
            if (Active) return true;
            // A cell whose recorded epoch is at least the given epoch is refused.
            if (_completed.TryGetValue(cell, out int seen) && seen >= discoveryEpoch)
                return false;
            _location = cell;
            _epoch = discoveryEpoch;
            _started = now;
            Progress = 0d;
            Active = true;
            return true;
        }

        internal bool Continue(double now, double duration = 1.65d)
        {
            if (!Active) return false;
            // A clock that went backwards counts as zero elapsed time.
            double elapsed = Math.Max(0d, now - _started);
            if (elapsed < duration)
            {
                // A duration of 0.01 or less reports full progress.
                Progress = duration > .01d ? elapsed / duration : 1d;
                return true;
            }
            // A cell is surveyed again only after a later discovery epoch.
            _completed[_location] = _epoch;
            Active = false;
            Progress = 1d;
            return false;
        }

        // Cancellation records the epoch as well, so the same cell is not
        // surveyed again until a later discovery epoch.
        internal void Cancel()
        {
            if (Active) _completed[_location] = _epoch;
            Active = false;
        }
    }
}
