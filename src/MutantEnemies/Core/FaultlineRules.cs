/*
 * Stateless constants and checks for stun length, poise blocking and rebound triggering.
 */
using System;

namespace Lorrato.MutantEnemies.Core {
	// Pure timing policy extracted from Faultline's player-control disruption.
	internal static class FaultlineRules {
		internal const float StunDurationScale = 0.55f;
		internal const float MaxFirstStunSeconds = 2f;
		internal const float MaxRepeatStunSeconds = 1.25f;
		internal const float RepeatStunWindowSeconds = 14f;
		internal const float PoiseDurationSeconds = 7f;
		internal const float PoiseDamageResistance = 0.25f;
		internal const int ReboundShockDamage = 20;
		internal const float ReboundPushRadius = 3.8f;

		/// <summary>
		/// Scales by 0.55, raises to at least 0.25, caps at 2 seconds or 1.25 after a recent stun:
		/// 3 gives 1.65 first, 1.25 repeated; 0.2 gives 0.25.
		/// </summary>
		internal static float ClampStun(float requestedSeconds, int recentStunCount) {
			if (requestedSeconds <= 0f) return 0f;
			float scaled = requestedSeconds * StunDurationScale;
			return Math.Min(recentStunCount > 0 ? MaxRepeatStunSeconds : MaxFirstStunSeconds, Math.Max(PoiseDamageResistance, scaled));
		}

		internal static bool ShouldBlockStun(bool poiseActive, float requestedSeconds) { return poiseActive && requestedSeconds > 0f; }

		/// <summary>
		/// True only on the change from stunned to not stunned while alive.
		/// </summary>
		internal static bool ShouldTriggerRebound(bool wasStunned, bool isNowStunned, bool dead) { return wasStunned && !isNowStunned && !dead; }
	}
}
