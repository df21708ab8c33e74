/*
 * Plays one rising lock-on cue per lock, keeping timing and step state on the Possession. Play
 * fires at once when nothing is queued and the gap has passed, otherwise queues up to MaxQueue
 * cues or drops the lock. Pump plays one queued cue each time the gap has elapsed, and Fire
 * advances the step that picks LockOn0 to LockOn5.
 */
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod
{
    // One sound per lock, stepping up while the locks keep arriving. Played on
    // whoever owns the body.
    public static class LockCue
    {
        public static float MinGap = 0.06f;
        public static float TopGap = 0.12f;

        public static float Burst = 0.5f;
        public static int MaxStep = 5;
        public static int MaxQueue = 5;

        // Locks that arrive too close together queue and are played back-to-back.
        private static float Gap(Possession p) { return p.cueNewBurst || p.cueStep < MaxStep ? MinGap : TopGap; }

        // True when this lock starts a new burst.
        public static bool Play(Possession p)
        {
            if (!p || !p.body) { return false; }
            float now = Time.time;
            // A lock more than Burst seconds after the previous one starts a new burst, even when
            // its cue is queued.
            bool fresh = now - p.cueLastLock > Burst;
            if (fresh) { p.cueNewBurst = true; }
            p.cueLastLock = now;
            // Playing at once only with an empty queue keeps queued cues ahead of newer locks.
            if (p.cuePending == 0 && now - p.cuePlayed >= Gap(p)) { Fire(p, now, "lock"); return fresh; }
            if (p.cuePending < MaxQueue)
            {
                p.cuePending++;
                Combat.Trace?.Invoke("LOCKCUE queue n=" + p.cuePending);
                if (Tuning.Verbose.Value) { Plugin.Log.LogInfo("SHIKAMARU_LOCKCUE queue pending=" + p.cuePending + " owner=" + p.body.name + " server=" + NetworkServer.active); }
            }
            else
            {
                Combat.Trace?.Invoke("LOCKCUE drop");
                if (Tuning.Verbose.Value) { Plugin.Log.LogInfo("SHIKAMARU_LOCKCUE drop owner=" + p.body.name + " server=" + NetworkServer.active); }
            }
            return fresh;
        }

        public static void Pump(Possession p)
        {
            if (!p || !p.body) { if (p) { p.cuePending = 0; } return; }
            float now = Time.time;
            if (now - p.cuePlayed < Gap(p)) { return; }
            p.cuePending--;
            Fire(p, now, "queued");
        }

        private static void Fire(Possession p, float now, string why)
        {
            // Six quick locks play LockOn0 through LockOn5; any more repeat LockOn5 until a new
            // burst restarts at 0.
            p.cueStep = p.cueNewBurst ? 0 : Mathf.Min(p.cueStep + 1, MaxStep);
            p.cueNewBurst = false;
            p.cuePlayed = now;
            uint id = Snd.Sfx("LockOn" + p.cueStep, p.body.gameObject);
            if (Tuning.Verbose.Value) { Plugin.Log.LogInfo("SHIKAMARU_LOCKCUE play " + why + " step=" + p.cueStep + " id=" + id + " owner=" + p.body.name + " mine=" + p.body.hasEffectiveAuthority + " server=" + NetworkServer.active + " t=" + now.ToString("0.000")); }
        }
    }
}
