/*
 * Keeps one looping game Sound alive at a moving position. It copies a template Sound lazily,
 * creates its AudioSource through a game delegate and tears that source down once the loop has
 * stopped. The caller drives it by calling Update every frame, and Stop or an internal failure
 * destroys the source.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Lorrato.MutantEnemies.Core
{
    internal sealed class NativeSoundLoop
    {
        private readonly string _key;
        private readonly Func<Sound> _template;
        private Sound _sound;
        // Game delegates for non-serialized pieces.
        private static readonly Func<Sound, Vector3, AudioSource> CreateSource = Native.LoopSourceCreate == null ? null : AccessTools.MethodDelegate<Func<Sound, Vector3, AudioSource>>(Native.LoopSourceCreate);
        private static readonly Action<Sound, AudioSource> SetSource = Native.LoopSourceSet == null ? null : AccessTools.MethodDelegate<Action<Sound, AudioSource>>(Native.LoopSourceSet);
        private static bool _warmed;

        /// <summary>
        /// Runs one silent create, play and stop cycle far below the level. The flag is set before
        /// the attempt, so this happens at most once per process even if the attempt fails.
        /// </summary>
        internal static void WarmOnce(Sound template)
        {
            if (_warmed || template == null || AudioManager.instance == null || CreateSource == null) return;
            _warmed = true;
            var w = new NativeSoundLoop("prewarm", () => template);
            w.Update(true, new Vector3(0f, -9999f, 0f), 1f, 0f);
            w.Stop();
        }
        internal NativeSoundLoop(string key, Func<Sound> template) { _key = key; _template = template; }

        internal void Update(bool playing, Vector3 position, float pitch = 1f, float volume = 1f)
        {
            // The template is copied only once the loop first needs to play. The optional fields
            // are set separately from CopySound.
            if (_sound == null)
            {
                if (!playing) return;
                Sound source = _template();
                if (source == null) return;
                _sound = new Sound();
                Sound.CopySound(source, _sound);
                _sound.Source = null;
                _sound.FalloffMultiplier = source.FalloffMultiplier;
                _sound.OffscreenVolume = source.OffscreenVolume;
                _sound.OffscreenFalloff = source.OffscreenFalloff;
            }
            Sound sound = _sound;
            try
            {
                AudioSource source = sound.Source;
                if (source == null)
                {
                    // A missing source is created only while playing is requested.
                    if (!playing || AudioManager.instance == null || CreateSource == null) return;
                    source = CreateSource(sound, position);
                    if (source == null) return;
                }
                source.transform.position = position;
                sound.PlayLoop(playing, 2f, 3f, pitch, volume);
                // After a stop request, the source is destroyed only once it has finished playing.
                // The copied Sound is kept, so a later Update creates a fresh source.
                if (!playing && !source.isPlaying) Stop();
            }
            catch (Exception e) { Log.Once("loop:" + _key, "Native sound loop " + _key + " stopped: " + e.Message); Stop(); }
        }

        internal bool Playing { get { return _sound?.Source != null && _sound.Source.isPlaying; } }
        internal void Stop()
        {
            // The Sound's reference to the source is cleared before its object is destroyed.
            if (_sound == null || _sound.Source == null) return;
            AudioSource source = _sound.Source;
            SetSource?.Invoke(_sound, null);
            UnityEngine.Object.Destroy(source.gameObject);
        }
    }
}
