/*
 * Plays generated music per channel on a beat clock. Generate sets a channel's beat length and
 * measure, and LoadInstrument attaches its sounds. Update is called with the elapsed time: it
 * first ages the sounds already playing, then fires each channel whose beat timer has run out. A
 * channel sounds only once it has both a measure and an instrument. Each channel holds at most one
 * active instance and one fading instance, and a new note moves the active one into the fading
 * slot.
 */
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;

namespace ZalteRo
{
    public class DynamicMusic
    {
        ContentManager content;

        Dictionary<MusicChannel, Instrument> instruments = new Dictionary<MusicChannel, Instrument>();

        /// <summary>
        /// The active map holds each channel's latest note, and the fadeout map holds the note it
        /// replaced. Once an instance is disposed its key stays in the map with a null value.
        /// </summary>
        Dictionary<MusicChannel, SoundEffectInstance> active = new Dictionary<MusicChannel, SoundEffectInstance>();
        Dictionary<MusicChannel, SoundEffectInstance> fadeout = new Dictionary<MusicChannel, SoundEffectInstance>();

        Dictionary<MusicChannel, DynamicMusicMeasure> measures = new Dictionary<MusicChannel, DynamicMusicMeasure>();
        Dictionary<MusicChannel, float> beatTimers = new Dictionary<MusicChannel, float>();
        Dictionary<MusicChannel, float> beatDurations = new Dictionary<MusicChannel, float>();

        public DynamicMusic(ContentManager content)
        {
            this.content = content;
        }

        public void Generate(MusicChannel channel, int BPM, int length)
        {
            if (!beatDurations.ContainsKey(channel))
            {
                beatDurations.Add(channel, 1);
                beatTimers.Add(channel, 0);
            }     
            // Beat length is in whatever unit Update receives: BPM 120 gives 60 / 120 = 0.5. The
            // float cast keeps the division from truncating to an integer.
            beatDurations[channel] = 60 / (float)BPM;
            // A zero timer makes the next Update fire a beat at once.
            beatTimers[channel] = 0;

            if (!measures.ContainsKey(channel))
            {
                measures.Add(channel, DynamicMusicMeasure.Generate(length, 0.85f));
            }
            else
            {
                measures[channel] = DynamicMusicMeasure.Generate(length, 0.85f);
            }
        }

        public void LoadInstrument(MusicChannel channel, List<string> instrumentNotes)
        {
            if (!instruments.ContainsKey(channel))
            {
                instruments.Add(channel, new Instrument(content, instrumentNotes));
            }
            else
            {
                instruments[channel] = new Instrument(content, instrumentNotes);
            }
        }

        public void Update(float time)
        {
            UpdateActiveInstruments(time);

            foreach (var channel in measures.Keys)
            {
                bool playSound = false;
                if (beatTimers.ContainsKey(channel))
                {
                    beatTimers[channel] -= time;
                    if (beatTimers[channel] <= 0)
                    {
                        // The timer resets to the full duration and drops any overshoot: with a
                        // duration of 0.5 and a timer at -0.02, the next beat still comes 0.5
                        // later.
                        beatTimers[channel] = beatDurations[channel];
                        playSound = true;
                    }
                }
                if (playSound && instruments.ContainsKey(channel))
                {
                    float valeur = measures[channel].Get();
                    // A negative measure value skips this beat and leaves any sound already
                    // playing untouched.
                    if (valeur >= 0)
                    {
                        PlayChannel(channel, valeur);
                    }
                }
            }
        }

        private void UpdateActiveInstruments(float time)
        {
            // Keys are collected first because assigning through the indexer while enumerating
            // Keys invalidates the enumerator.
            List<MusicChannel> toDispose = new List<MusicChannel>();
            SoundEffectInstance instance;
            foreach (var key in active.Keys)
            {
                instance = active[key];
                if (instance!=null && instance.State == SoundState.Stopped)
                {
                    toDispose.Add(key);
                }
            }
            foreach (var key in toDispose)
            {
                active[key].Dispose();
                // The key is kept with a null value, so PlayChannel takes its replace branch and
                // its null check skips the fade.
                active[key] = null;
            }

            toDispose = new List<MusicChannel>();
            foreach (var key in fadeout.Keys)
            {
                instance = fadeout[key];
                if (instance!=null)
                {
                    // Volume falls by 4 per unit of time, so a note at 1.0 drops below 0.01 after
                    // about 0.25.
                    instance.Volume = instance.Volume - time * 4;
                    if (instance.Volume <= 0.01f || instance.State == SoundState.Stopped)
                    {
                        toDispose.Add(key);
                    }
                }
            }
            foreach (var key in toDispose)
            {
                fadeout[key].Stop();
                fadeout[key].Dispose();
                fadeout[key] = null;
            }
        }

        private void PlayChannel(MusicChannel musicChannel, float level)
        {
            var instance = instruments[musicChannel].Play(level);

            if (!active.ContainsKey(musicChannel))
            {
                active.Add(musicChannel, instance);
            }
            else
            {              
                var track = active[musicChannel];
                active[musicChannel] = instance;
                if (track != null)
                {

                    if (!fadeout.ContainsKey(musicChannel))
                    {
                        fadeout.Add(musicChannel, track);
                    }
                    else
                    {
                        // A note still fading is cut off and disposed here, so each channel fades
                        // only one note at a time.
                        var fade = fadeout[musicChannel];
                        if (fade != null)
                        {
                            fade.Stop();
                            fade.Dispose();
                        }  
                        fadeout[musicChannel] = track;
                    }
                }
            }
        }
    }
}
