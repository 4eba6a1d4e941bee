using Microsoft.Xna.Framework.Audio;

namespace ZalteRo
{
    /// <summary>
    /// A static wrapper over one XACT engine, wave bank and sound bank. Until Initialize runs, Play
    /// does nothing and Start and Get return null.
    /// </summary>
    public static class DravaDorAudio
    {
        static AudioEngine audioEngine;
        static WaveBank waveBank;
        static SoundBank soundBank;

        /// <summary>
        /// Play a cue (does not returns the cue object)
        /// </summary>
        /// <param name="name"></param>
        public static void Play(string name)
        {
            if (soundBank == null)
                return;
            soundBank.PlayCue(name);
        }

        /// <summary>
        /// Start a cue and returns the cue object
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Cue Start(string name)
        {
            if (soundBank == null)
                return null;
            Cue cue = soundBank.GetCue(name);
            
            // The cue is played before it is returned, so the caller gets a cue that is already
            // running.
            cue.Play();

            return cue;
        }
        /// <summary>
        /// Get cue by its name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static Cue Get(string name)
        {
            if (soundBank == null)
                return null;
            
            return soundBank.GetCue(name);
        }
        /// <summary>
        /// Stop the cue
        /// </summary>
        /// <param name="cue"></param>
        public static void Stop(Cue cue)
        {
            // The cue passed in must not be null. A null from Start or Get, when nothing is
            // initialized, would fail here.
            cue.Stop(AudioStopOptions.Immediate);
        }

        public static void Initialize(string engine, string wavebank, string soundbank)
        {
            // The order matters because the wave bank and sound bank both depend on the engine
            // created first.
            audioEngine = new AudioEngine(engine);
            waveBank = new WaveBank(audioEngine, wavebank);
            soundBank = new SoundBank(audioEngine, soundbank);
        }

        /// <summary>
        /// This should be called every frame so the audio engine can process cues.
        /// </summary>
        public static void Update()
        {
            if (audioEngine != null)
                audioEngine.Update();
        }
        public static void Shutdown()
        {
            // Disposal runs in reverse order of creation. The fields are not cleared afterwards,
            // so Play would still reach the disposed sound bank.
            if (soundBank != null)
                soundBank.Dispose();
            if (waveBank != null)
                waveBank.Dispose();
            if (audioEngine != null)
                audioEngine.Dispose();
        }
    }
}
