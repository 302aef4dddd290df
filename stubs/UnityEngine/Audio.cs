// Stand-in for UnityEngine.AudioSource, AudioClip and UnityEngine.Audio.AudioMixerGroup (the engine is not
// available here): nothing is heard; a source keeps its settings and whether it was told to play, a clip its
// load state.
using UnityEngine.Audio;

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine
{
    public enum AudioDataLoadState { Unloaded, Loading, Loaded, Failed }

    public sealed class AudioClip : Object
    {
        public float length { get; set; }
        public AudioDataLoadState loadState { get; private set; } = AudioDataLoadState.Unloaded;
        public bool LoadAudioData() { loadState = AudioDataLoadState.Loaded; return true; }
    }

    public class AudioSource : Behaviour
    {
        bool _playing;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        // Without an audio device nothing advances, so a started sound plays until stopped.
        public bool isPlaying => _playing && isActiveAndEnabled;
        public void Play() { if (clip != null) _playing = true; }
        public void Stop() => _playing = false;
    }
}
