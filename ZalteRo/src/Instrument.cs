using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;

namespace ZalteRo
{
    /// <summary>
    /// These are audio constructs that play differing types of sounds based on
    /// a level value. For example, a velocity readout can make a repeating CLUNK CLUNK sound,
    /// the faster it goes.
    /// </summary>
    public class Instrument
    {
        /// <summary>
        /// This set of SoundEffects is indexed on a level.
        /// </summary>
        private List<SoundEffect> soundEffectList = new List<SoundEffect>();

        /// <summary>
        /// Constructor. Uses ContentManager to load SoundEffects.
        /// This loader is loading .XNB files, not original music.
        /// </summary>
        /// <param name="content"></param>
        /// <param name="instrumentNames"></param>
        public Instrument(ContentManager content, List<string> instrumentNames)
        {
            // Only the first name is used, as a directory; the list is replaced by every file in
            // it, sorted by name so each level maps to the same sound everywhere.
            instrumentNames = Directory.GetFiles(instrumentNames[0]).ToList<string>();
            instrumentNames.Sort(StringComparer.Ordinal);

            foreach (string f in instrumentNames)
            {
                SoundEffect sound = XNAHelper.LoadSoundEffect(content, f);
                soundEffectList.Add(sound);
            }
        }

        /// <summary>
        /// Retrieve a SoundEffect index based on a level.
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        private int GetIndex(float level)
        {
            // The level is clamped to [0, 1] first.
            if (level < 0) level = 0;
            if (level > 1) level = 1;

            // Levels are split into equal bands across the sounds. With 4 sounds, 0.6 gives index
            // 2, and 1.0 gives 4, which is pulled back to 3.
            int index = (int)(soundEffectList.Count*level);
            if (index >= soundEffectList.Count) index--;
            // With an empty list the index stays 0, and the caller's lookup throws.
            if (index < 0) index = 0;

            return index;
        }

        /// <summary>
        /// Play a sound effect at a level.
        /// </summary>
        /// <param name="level"></param>
        /// <returns></returns>
        public SoundEffectInstance Play(float level)
        {
            // Fixed volume of 0.25.
            return soundEffectList[GetIndex(level)].Play(0.25f);
        }

        /// <summary>
        /// The same as the other method, but with an input variables.
        /// </summary>
        /// <param name="level"></param>
        /// <param name="volume"></param>
        /// <param name="pitch"></param>
        /// <param name="pan"></param>
        /// <returns></returns>
        public SoundEffectInstance Play(float level, float volume, float pitch, float pan)
        {
            return soundEffectList[GetIndex(level)].Play(volume, pitch, pan, false);
        }
    }
}
