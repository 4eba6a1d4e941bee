// A stand-in for XNA Framework 3.1: XACT and SoundEffect audio that plays nothing; the banks only
// check that their files exist, and cues and sound instances only track their state.
using System;
using System.IO;

namespace Microsoft.Xna.Framework.Audio
{
    public enum AudioStopOptions
    {
        AsAuthored = 0,
        Immediate = 1,
    }

    public enum SoundState
    {
        Playing = 0,
        Stopped = 2,
    }

    internal static class AudioFiles
    {
        // The file is opened with the path as given (MONO_IOMAP=all maps backslashes when a file is
        // opened, though not in File.Exists), then with backslashes as directory separators.
        internal static void Open(string path)
        {
            if (path == null)
                throw new ArgumentNullException("path");
            if (!TryOpen(path) && !TryOpen(path.Replace('\\', Path.DirectorySeparatorChar)))
                throw new FileNotFoundException("XACT file not found: " + path, path);
        }

        private static bool TryOpen(string path)
        {
            try
            {
                File.OpenRead(path).Dispose();
                return true;
            }
            catch (FileNotFoundException) { return false; }
            catch (DirectoryNotFoundException) { return false; }
        }
    }

    public class AudioEngine : IDisposable
    {
        public AudioEngine(string settingsFile)
        {
            AudioFiles.Open(settingsFile);
        }

        /// <summary>
        /// Does nothing; XNA's AudioEngine.Update does the engine's periodic work.
        /// </summary>
        public void Update()
        {
        }

        public void Dispose()
        {
        }
    }

    public class WaveBank : IDisposable
    {
        public WaveBank(AudioEngine audioEngine, string nonStreamingWaveBankFilename)
        {
            if (audioEngine == null)
                throw new ArgumentNullException("audioEngine");
            AudioFiles.Open(nonStreamingWaveBankFilename);
        }

        public void Dispose()
        {
        }
    }

    public class SoundBank : IDisposable
    {
        public SoundBank(AudioEngine audioEngine, string filename)
        {
            if (audioEngine == null)
                throw new ArgumentNullException("audioEngine");
            AudioFiles.Open(filename);
        }

        public Cue GetCue(string name)
        {
            // The name is never looked up in the bank, unlike XNA: any non-null name gives a new
            // silent cue.
            if (name == null)
                throw new ArgumentNullException("name");
            return new Cue();
        }

        public void PlayCue(string name)
        {
            GetCue(name).Play();
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A silent cue: playing from Play until Stop.</summary>
    public class Cue : IDisposable
    {
        private volatile bool playing;

        internal Cue()
        {
        }

        /// <summary>
        /// Stays true until Stop or Dispose; in XNA it also turns false when the sound ends.
        /// </summary>
        public bool IsPlaying { get { return playing; } }

        public void Play()
        {
            playing = true;
        }

        public void Stop(AudioStopOptions options)
        {
            playing = false;
        }

        public void Dispose()
        {
            playing = false;
        }
    }

    public class SoundEffect : IDisposable
    {
        internal SoundEffect()
        {
        }

        public SoundEffectInstance Play(float volume)
        {
            return Play(volume, 0f, 0f, false);
        }

        /// <summary>
        /// Pitch, pan and loop are ignored, and the instance stays Playing until stopped, unlike
        /// XNA, where a non-looping sound stops by itself when it ends.
        /// </summary>
        public SoundEffectInstance Play(float volume, float pitch, float pan, bool loop)
        {
            SoundEffectInstance instance = new SoundEffectInstance();
            instance.Volume = volume;
            instance.Play();
            return instance;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>A silent sound: its state follows Play and Stop.</summary>
    public sealed class SoundEffectInstance : IDisposable
    {
        private volatile SoundState state = SoundState.Stopped;

        internal SoundEffectInstance()
        {
            Volume = 1f;
        }

        public float Volume { get; set; }
        public SoundState State { get { return state; } }

        public void Play()
        {
            state = SoundState.Playing;
        }

        public void Stop()
        {
            state = SoundState.Stopped;
        }

        public void Dispose()
        {
            state = SoundState.Stopped;
        }
    }
}

namespace Microsoft.Xna.Framework.Media
{
    /// <summary>A silent song; nothing plays it.</summary>
    public sealed class Song : IDisposable
    {
        internal Song()
        {
        }

        public void Dispose()
        {
        }
    }
}
