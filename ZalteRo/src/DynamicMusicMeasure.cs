/*
 * Builds a fixed sequence of random levels and replays it in a loop through Get. Each random value
 * divided by silenceRatio is kept if it is at most 1, and is stored as -1 otherwise.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework.Audio;

namespace ZalteRo {
    public class DynamicMusicMeasure {
        private List<float> data = new List<float>();
        private int pos;
        public static DynamicMusicMeasure Generate(int lenght , float silenceRatio) {
            DynamicMusicMeasure dynamicMusicMeasure = new DynamicMusicMeasure();
            for (int i = 0; i < lenght; i++) {
                float aux = XNAHelper.Random() / silenceRatio;
                if (aux > 1) dynamicMusicMeasure.data.Add(-1);
                else dynamicMusicMeasure.data.Add(aux);
            }
            return dynamicMusicMeasure;
        }
        public float Get() {
            // A sequence of length 0 makes this modulo throw.
            float result = data[pos % data.Count];
            pos++;
            pos %= data.Count;
            return result;
        }
    };
}
