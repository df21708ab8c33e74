/*
 * Plays this mod's Wwise events through AkSoundEngine, after Init registers the sound bank with
 * R2API. Sfx posts effect events, and Few limits how many times one effect plays in a short
 * window. Voice plays voice lines per body, letting a higher-priority line cut off the current
 * one. It times each line from lengths loaded once from a JSON file. Playing reads the playhead of
 * a posted event.
 */
using System.Collections.Generic;
using System.IO;
using R2API;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    public static class Snd
    {
        private static Dictionary<string, float> lengths;

        public static void Init()
        {
            string bank = Path.Combine(Media.Assets, "Audio", "Shikamaru.bnk");
            if (File.Exists(bank)) { SoundAPI.SoundBanks.Add(File.ReadAllBytes(bank)); }
            else { Plugin.Log.LogWarning("SHIKAMARU_AUDIO bank missing"); }
        }

        public static uint Sfx(string key, GameObject at)
        {
            // Effect keys are given the S_ prefix unless they already carry it.
            if (key != null && !key.StartsWith("S_")) { key = "S_" + key; }
            // Without a GameObject nothing is posted and 0 is returned.
            uint result = at ? AkSoundEngine.PostEvent("Play_Shikamaru_" + key, at) : 0u;
            Combat.Trace?.Invoke("SFX Play_Shikamaru_" + key + " playingId=" + result + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            return result;
        }

        // The same cue plays at most max times when it is asked for several times in
        // the same moment.
        private static readonly Dictionary<string, Vector2> few = new Dictionary<string, Vector2>();
        public static void Few(string key, GameObject at, int max)
        {
            Vector2 s;
            few.TryGetValue(key, out s);
            // Each key gets a 0.15-second window from its first play, with y counting plays; with
            // max 2, three calls inside 0.1 seconds play twice, and a call after the window
            // restarts the count.
            if (Time.time - s.x > 0.15f) { s = new Vector2(Time.time, 0f); }
            if (s.y >= max) { return; }
            s.y++;
            few[key] = s;
            Sfx(key, at);
        }

        private static float Length(string ev, float fallback)
        {
            LoadLengths();
            float l;
            return lengths.TryGetValue(ev, out l) ? l : fallback;
        }

        public static void LoadLengths()
        {
            if (lengths != null) { return; }
            // The table exists before the read, so a missing or broken file is not retried and
            // every lookup falls back to the caller's length.
            lengths = new Dictionary<string, float>();
            try
            {
                string p = Path.Combine(Media.Assets, "Audio", "ShikamaruEvents.json");
                EvFile f = Media.Read<EvFile>(p);
                if (f != null && f.events != null) { foreach (EvRow r in f.events) { lengths[r.@event] = r.duration; } }
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("SHIKAMARU_AUDIO event lengths unavailable: " + e.Message); }
        }

        /// <summary>
        /// Per body: when its current line should end, that line's priority and its playing id.
        /// </summary>
        private sealed class Speaking { public float until; public int prio; public uint id; }
        private static readonly Dictionary<int, Speaking> speaking = new Dictionary<int, Speaking>();

        public static uint LastVoiceId;

        public static bool Voice(CharacterBody body, string key, float length, bool grunt = false, int prio = -1, bool log = false)
        {
            if (!body) { return false; }
            int who = body.GetInstanceID();
            float now = Time.time;
            if (prio < 0) { prio = grunt ? 0 : 1; }
            Speaking st;
            if (!speaking.TryGetValue(who, out st)) { speaking[who] = st = new Speaking { until = -1f }; }
            // A line still speaking blocks any new one of equal or lower priority; grunts default
            // to 0 and lines to 1.
            if (now < st.until && prio <= st.prio)
            {
                if (log) { Plugin.Log.LogInfo("SHIKAMARU_VOICE skip " + key + " busy prio=" + st.prio + " t=" + now.ToString("0.00")); }
                return false;
            }
            // Grunts that pass the busy check still play only about 45 percent of the time.
            if (grunt && Random.value > 0.55f) { return false; }
            bool english = VoiceLoadout.Get(body) == VoiceLoadout.Lang.English;
            string ev = "Play_Shikamaru_" + (english ? "VE_" : "V_") + key;
            // The callback flag enables the play-position query that Playing relies on.
            uint id = AkSoundEngine.PostEvent(ev, body.gameObject, (uint)AkCallbackType.AK_EnableGetSourcePlayPosition, null, null);
            if (id == 0) { if (log) { Plugin.Log.LogInfo("SHIKAMARU_VOICE not in a loaded bank: " + ev); } return false; }
            // The interrupted line is stopped with an 80 ms fade.
            if (now < st.until && st.id != 0) { AkSoundEngine.StopPlayingID(st.id, 80); }
            st.until = now + Length(ev, length); st.prio = prio; st.id = id;
            LastVoiceId = id;
            Combat.Trace?.Invoke("VOICE " + (english ? "VE_" : "V_") + key + " playingId=" + id + " rt=" + Time.realtimeSinceStartup.ToString("0.000"));
            if (log) { Plugin.Log.LogInfo("SHIKAMARU_VOICE post " + ev + " id=" + id + " t=" + now.ToString("0.00")); VoiceProbe.Watch(body, ev, id); }
            return id != 0;
        }

        // Queried per id.
        public static bool Playing(uint id, out int ms)
        {
            ms = 0;
            // Succeeds only when the position query works and the playhead is past 0 ms.
            return id != 0 && AkSoundEngine.GetSourcePlayPosition(id, out ms, true) == AKRESULT.AK_Success && ms > 0;
        }

        [System.Serializable] public class EvRow { public string @event; public float duration; }
        [System.Serializable] public class EvFile { public EvRow[] events; }
    }
}
