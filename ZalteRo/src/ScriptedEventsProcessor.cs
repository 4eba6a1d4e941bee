/*
 * Runs a list of scripted events, polling them every 0.2 time units and returning the commands of
 * those that fire. Its state is a current sequence number, 16 condition flags and 4 timers. An
 * event is tested only when its sequence matches the current one or is 0 and its condition flag is
 * set. Commands that set or reset flags, reset timers or step the sequence change that state here;
 * all other commands are handed back to the caller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using System.Xml;

namespace ZalteRo
{
    public class ScriptedEventsProcessor
    {
        static int maxTimer = 4;
        static int maxCondition = 16;

        float pollingInterval = 0.2f;
        float refreshTimer;
        float[] timers;
        int currentSequence;
        bool[] conditions;

        public List<ScriptedEvents> events = new List<ScriptedEvents>();


        public ScriptedEventsProcessor()
        {
            timers = new float[maxTimer];
            conditions = new bool[maxCondition];
            Reset();
        }

        public void Reset()
        {
            refreshTimer = 0;
            currentSequence = 0;
            events.Clear();

            for (int i = 0; i < maxTimer; i++)
            {
                // -1 marks a stopped timer. Update advances only timers at or above 0, so a timer
                // starts counting only after a resettimer command sets it to 0.
                timers[i] = -1;
            }
            for (int i = 1; i < maxCondition; i++)
            {
                conditions[i] = false;
            }
            // Flag 0 starts true, so events with condition 0, or any multiple of 16, are enabled
            // from the start.
            conditions[0] = true;

        }

        public string[] Update(float timeInterval, float totalTime, Vector3 playerPos, int enemyCount)
        {
            // refreshTimer starts at 0, so the first call polls at once. Calls between polls
            // return null, while a poll returns an array that may be empty.
            refreshTimer -= timeInterval;

            for (int i = 0; i < maxTimer; i++)
            {
                if (timers[i] >= 0)
                {
                    timers[i] += timeInterval;
                }
            }

            if (refreshTimer <= 0)
            {
                refreshTimer = pollingInterval;
                return TestEvents(timeInterval, totalTime, playerPos, enemyCount);
            }

            return null;
        }

        private string[] TestEvents(float timeInterval, float totalTime, Vector3 playerPos, int enemyCount)
        {
            List<string> commands = new List<string>();
            List<ScriptedEvents> toBeRemoved = new List<ScriptedEvents>();

            for (int i = 0; i < events.Count; i++)
            {
                if (events[i].commands != null)
                {
                    if (events[i].sequence == currentSequence || events[i].sequence == 0)
                    {
                        // Ids wrap modulo the array sizes, so condition id 17 reads flag 1.
                        if (conditions[events[i].condition % maxCondition])
                        {
                            // Because of short-circuit evaluation, TestTimers runs, and may reset
                            // its timer, only when Test returns false.
                            if (events[i].Test(totalTime, playerPos, enemyCount) || TestTimers(events[i]))
                            {
                                foreach (string s in events[i].commands)
                                {
                                    if (s.StartsWith("setcondition"))
                                    {
                                        XmlNode node = CommandParser.Parse(s);
                                        int id = CommandParser.GetInt(node, "id", 0);
                                        conditions[id % maxCondition] = true;
                                        // An event that carries any state command is removed after
                                        // this pass, whatever its clearAfterTrigger says.
                                        toBeRemoved.Add(events[i]);
                                    }
                                    else if (s.StartsWith("resetcondition"))
                                    {
                                        XmlNode node = CommandParser.Parse(s);
                                        int id = CommandParser.GetInt(node, "id", 0);
                                        conditions[id % maxCondition] = false;
                                        toBeRemoved.Add(events[i]);
                                    }
                                    else if (s.StartsWith("resettimer"))
                                    {
                                        XmlNode node = CommandParser.Parse(s);
                                        int id = CommandParser.GetInt(node, "id", 0);
                                        timers[id % maxTimer] = 0;
                                        toBeRemoved.Add(events[i]);
                                    }
                                    else if (s == "sequence++")
                                    {
                                        // A sequence change takes effect for the events tested
                                        // later in this same pass.
                                        currentSequence++;
                                        toBeRemoved.Add(events[i]);
                                    }
                                    else if (s == "sequence--")
                                    {
                                        currentSequence--;
                                        toBeRemoved.Add(events[i]);
                                    }
                                    else
                                    {
                                        commands.Add(s);
                                        if (s.StartsWith("spawn"))
                                        {
                                            // Counting the spawn lets later events in this pass
                                            // test against the raised enemy count. The caller's
                                            // own value is unchanged.
                                            enemyCount++;
                                        }
                                        if (events[i].clearAfterTrigger)
                                        {
                                            toBeRemoved.Add(events[i]);
                                        }
                                    }
                                }
                            }
                        }

                    }
                }
            }
            // Removal waits until the loop ends so that it does not disturb the index walk over
            // events.
            if (toBeRemoved.Count > 0)
            {
                for (int i = 0; i < toBeRemoved.Count; i++)
                {
                    events.Remove(toBeRemoved[i]);
                }
                toBeRemoved.Clear();
            }

            return commands.ToArray();
        }

        private bool TestTimers(ScriptedEvents scriptedEvents)
        {
            if (scriptedEvents.test == "timer")
            {
                int i = scriptedEvents.timer;
                if (timers[i % maxTimer] >= scriptedEvents.time)
                {
                    // Resetting to 0 makes a timer event fire again every time units. A stopped
                    // timer at -1 never reaches a non-negative time.
                    timers[i % maxTimer] = 0;
                    return true;
                }
            }
            return false;
        }
    }
}
