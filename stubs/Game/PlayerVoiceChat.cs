// Stand-in for the game's PlayerVoiceChat (the game is not available here): a player's voice; the mod can
// mute it for a while.
using UnityEngine;

public class PlayerVoiceChat : MonoBehaviour
{
	private PlayerAvatar playerAvatar;
	private float overrideVolumeMuteTimer;

	private void Awake() { playerAvatar = GetComponent<PlayerAvatar>(); }

	public void OverrideVolumeMute(float _time) { overrideVolumeMuteTimer = _time; }

	private void Update()
	{
		if (overrideVolumeMuteTimer > 0f) overrideVolumeMuteTimer -= Time.deltaTime;
	}
}
