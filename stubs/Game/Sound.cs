// Stand-in for the game's Sound (the game is not available here): a sound cue (its clips and settings);
// Play picks a clip and plays it at a position through AudioManager, PlayLoop keeps a looping source
// faded in or out.
using UnityEngine;

public class Sound
{
	public AudioClip[] Sounds = new AudioClip[0];
	public AudioSource Source;
	public float Volume = 0.5f;
	public float Pitch = 1f;
	public float FalloffMultiplier = 1f;
	public float OffscreenVolume = 1f;
	public float OffscreenFalloff = 1f;

	private float loopVolume;

	// Copies the clips and the base volume and pitch.
	public static void CopySound(Sound from, Sound to)
	{
		to.Sounds = from.Sounds;
		to.Volume = from.Volume;
		to.Pitch = from.Pitch;
		to.Source = from.Source;
	}

	public AudioSource Play(Vector3 position, float volumeMultiplier = 1f, float falloffMultiplier = 1f, float offscreenVolumeMultiplier = 1f, float offscreenFalloffMultiplier = 1f)
	{
		AudioClip clip = RandomClip();
		if (clip == null || AudioManager.instance == null) return null;
		GameObject go = new GameObject("AudioSource " + clip.name);
		go.transform.position = position;
		AudioSource source = go.AddComponent<AudioSource>();
		source.clip = clip;
		source.volume = Volume * volumeMultiplier;
		source.pitch = Pitch;
		source.Play();
		// Without an audio device a clip never ends; the one-shot object goes after the clip's length.
		Object.Destroy(go, Mathf.Max(0.1f, clip.length / Mathf.Max(0.01f, Pitch)));
		return source;
	}

	// Fades the loop toward playing or silent; the source stops once it is silent.
	public void PlayLoop(bool playing, float fadeInSpeed, float fadeOutSpeed, float pitchMultiplier = 1f, float volumeMultiplier = 1f)
	{
		if (Source == null) return;
		loopVolume = Mathf.MoveTowards(loopVolume, playing ? 1f : 0f, (playing ? fadeInSpeed : fadeOutSpeed) * Time.deltaTime);
		Source.volume = Volume * volumeMultiplier * loopVolume;
		Source.pitch = Pitch * pitchMultiplier;
		if (loopVolume > 0f && !Source.isPlaying)
		{
			if (Source.clip == null) Source.clip = RandomClip();
			Source.loop = true;
			Source.Play();
		}
		else if (loopVolume <= 0f && Source.isPlaying) Source.Stop();
	}

	private AudioSource LoopSourceCreate(Vector3 position)
	{
		GameObject go = new GameObject("AudioSource Loop");
		go.transform.position = position;
		Source = go.AddComponent<AudioSource>();
		Source.clip = RandomClip();
		return Source;
	}

	private void LoopSourceSet(AudioSource source) { Source = source; }

	private AudioClip RandomClip()
	{
		if (Sounds == null || Sounds.Length == 0) return null;
		return Sounds[Random.Range(0, Sounds.Length)];
	}
}
