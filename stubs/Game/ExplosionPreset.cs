// Stand-in for the game's explosion preset asset (the type of ParticleScriptExplosion.explosionPreset; the
// game is not available here): an explosion's sound.
using UnityEngine;

public class ExplosionPreset : ScriptableObject
{
	public Sound explosionSoundMedium = new Sound();
}
