/*
 * Lets an enemy voice puzzle be answered from the local player's partial speech results, not only
 * from the final command. Harmony postfixes on the start- and stop-listening methods open and
 * close a session per enemy that subscribes to the local pawn's partial voice event. When partial
 * text contains the expected command words in order, the session invokes the enemy's private
 * OnClientVoiceCommand through reflection. A prefix on that method then blocks further commands
 * for the same puzzle key once it has been answered. A prefix on the enemy's OnDestroy closes the
 * session.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using YAPYAP;
using YAPYAP.Npc.UsEnemy;

namespace YAPYAPExpanded
{
    internal static class NativeNpcVoice
    {
        /// <summary>
        /// Per-enemy state: the voice being listened to, the handler to remove later, the puzzle
        /// key last seen, and whether that key has been answered.
        /// </summary>
        private sealed class Session
        {
            internal PawnVoice Voice;
            internal Action<string> Partial;
            internal string Key;
            internal bool Answered;
        }

        /// <summary>
        /// Static and keyed by enemy instance; only Stop removes entries.
        /// </summary>
        private static readonly Dictionary<UsEnemyStateMachine, Session> Sessions =
            new Dictionary<UsEnemyStateMachine, Session>();

        private static readonly FieldInfo Puzzle = AccessTools.Field(typeof(UsEnemyStateMachine), "selectedPuzzleCommandKey");
        private static readonly MethodInfo Process =
            AccessTools.Method(typeof(UsEnemyStateMachine), "OnClientVoiceCommand");

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(UsEnemyStateMachine),
                    "UserCode_TargetStartVoiceListening__NetworkConnection"),
                postfix: new HarmonyMethod(typeof(NativeNpcVoice), nameof(Start)));

            harmony.Patch(AccessTools.Method(typeof(UsEnemyStateMachine),
                    "UserCode_TargetStopVoiceListening__NetworkConnection"),
                postfix: new HarmonyMethod(typeof(NativeNpcVoice), nameof(Stop)));

            // Reuses Stop as a prefix so the partial handler is removed before the enemy is
            // destroyed even if no stop was received.
            harmony.Patch(AccessTools.Method(typeof(UsEnemyStateMachine), "OnDestroy"),
                prefix: new HarmonyMethod(typeof(NativeNpcVoice), nameof(Stop)));

            harmony.Patch(Process, prefix: new HarmonyMethod(typeof(NativeNpcVoice), nameof(BeforeCommand)));
        }

        /// <summary>
        /// Checks that the expected words appear in order in the text, case-insensitively, with
        /// other words allowed between them; for words [open, door], "please open the door" matches
        /// but "door open" does not.
        /// </summary>
        internal static bool Complete(string text, string[] words)
        {
            if (string.IsNullOrWhiteSpace(text) || words == null || words.Length == 0)
                return false;

            string[] heard = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            int index = 0;

            foreach (string word in words)
            {
                while (index < heard.Length &&
                       !string.Equals(heard[index], word, StringComparison.OrdinalIgnoreCase))
                {
                    index++;
                }

                // The heard words ran out before this expected word was found.
                if (index == heard.Length)
                    return false;

                // Moves past the matched word so the next expected word must appear later in the
                // text.
                index++;
            }

            return true;
        }

        private static string Key(UsEnemyStateMachine npc)
        {
            return Puzzle.GetValue(npc) as string;
        }

        private static bool Match(UsEnemyStateMachine npc, string text)
        {
            return Service.Get(out VoiceManager voice) &&
                   voice.TryGetVoiceCommand(Key(npc), out string[] words) &&
                   Complete(text, words);
        }

        private static void Start(UsEnemyStateMachine __instance)
        {
            // Stopping first means a repeated start never leaves a second handler subscribed.
            Stop(__instance);

            PawnVoice voice = Pawn.LocalInstance?.Voice;
            if (voice == null)
                return;

            var session = new Session { Voice = voice, Key = Key(__instance) };
            Sessions[__instance] = session;

            session.Partial = text =>
            {
                if (__instance == null || session.Voice == null)
                    return;

                string key = Key(__instance);
                // A new puzzle key means a new puzzle, so the earlier answer no longer counts.
                if (key != session.Key)
                {
                    session.Key = key;
                    session.Answered = false;
                }

                if (session.Answered || string.IsNullOrEmpty(key) || !Match(__instance, text))
                    return;

                Process.Invoke(__instance, new object[] { text });
                // Answered is set after the invoke so the BeforeCommand prefix, which suppresses
                // commands once Answered is true, lets this delivery through.
                session.Answered = true;
                Plugin.Log.LogInfo("[NpcVoice] Complete native puzzle delivered from partial: " + key);
            };

            voice.OnVoicePartial += session.Partial;
        }

        /// <summary>
        /// Returning false skips the native command; enemies without a session always run it.
        /// </summary>
        private static bool BeforeCommand(UsEnemyStateMachine __instance, string command)
        {
            if (!Sessions.TryGetValue(__instance, out Session session))
                return true;

            string key = Key(__instance);
            if (key != session.Key)
            {
                session.Key = key;
                session.Answered = false;
            }

            if (session.Answered)
                return false;

            // A final command that matches also marks the puzzle answered, so a later partial
            // result does not deliver it a second time.
            if (!string.IsNullOrEmpty(key) && Match(__instance, command))
                session.Answered = true;

            return true;
        }

        private static void Stop(UsEnemyStateMachine __instance)
        {
            if (!Sessions.TryGetValue(__instance, out Session session))
                return;

            if (session.Voice != null)
                session.Voice.OnVoicePartial -= session.Partial;

            Sessions.Remove(__instance);
        }
    }
}
