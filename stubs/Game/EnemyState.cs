// Stand-in for the game's EnemyState enum (the game is not available here): the shared states an
// Enemy moves through; the mod reads them by name, so the names are the ones it uses.
public enum EnemyState
{
	None,
	Spawn,
	Roaming,
	Investigate,
	ChaseBegin,
	Chase,
	ChaseSlow,
	ChaseEnd,
	Sneak,
	LookUnder,
	Hunt,
	Tumble,
	StunnedInit,
	Stunned,
	Despawn
}
