/*
 * Represents one scripted trigger: Test reports whether its condition holds at currentTime, and
 * commands holds text for the caller to act on. Nothing fires before time. The test field selects
 * a zone, time, enemy-clear or unconditional check. If clearAfterTrigger is false, a successful
 * test pushes time forward by repeatingInterval so the trigger re-arms.
 */
using Microsoft.Xna.Framework;

namespace ZalteRo
{
    public class ScriptedEvents
    {
        /// <summary>
        /// This is the distance from zoneCenter that separates inside from outside for zone tests.
        /// </summary>
        public float zoneRange;

        public string test = "zone";
        public string zoneType = "inclusion";
        public Vector3 zoneCenter = new Vector3();

        public ScriptedEvents()
        {
        }

        /// <summary>
        /// This is the earliest time Test can succeed, and it is rewritten when a repeating trigger
        /// fires.
        /// </summary>
        public float time;
        public int timer;
        public int condition;
        public int sequence;

        public float repeatingInterval = 5;
        public bool clearAfterTrigger = true;

        public string[] commands;

        public bool Test(float currentTime, Vector3 playerPos, int enemyCount)
        {
            // Because of this gate, the "time" case always succeeds and "clear" reduces to
            // enemyCount == 0.
            if (currentTime < time) return false;
            bool result = false;
            switch (test)
            {
                case "zone":
                    float dist = Vector3.Distance(zoneCenter, playerPos);
                    // Both comparisons are strict, so a player exactly at zoneRange satisfies
                    // neither. An unknown zoneType or test value yields false.
                    switch (zoneType)
                    {
                        case "inclusion":
                            if (dist < zoneRange)
                            {
                                result = true;
                            }
                            break;
                        case "exclusion":
                            if (dist > zoneRange)
                            {
                                result = true;
                            }
                            break;

                    }
                    break;
                case "time":
                    if (currentTime >= time)
                    {
                        result = true;
                    }
                    break;
                case "clear":
                    if (enemyCount == 0 && currentTime >= time)
                    {
                        result = true;
                    }
                    break;
                case "true":
                    result= true;
                    break;
            }
            
            // With currentTime 12 and interval 5, the next success is possible at 17. When
            // clearAfterTrigger is true, time is left unchanged and Test keeps succeeding.
            if (result && !clearAfterTrigger)
            {
                time = currentTime + repeatingInterval;
            }

            return result;
        }
    }
}
