using System.Collections.Generic;
using RoR2;
using UnityEngine;

namespace ShikamaruMod
{
    // Two failures must not look like one silence: the engine refusing the event
    // (id 0) and an event that posts but stays silent. The playhead tells those
    // apart; it only advances while a sound is playing.
    public sealed class VoiceProbe : MonoBehaviour
    {
        private readonly List<Watched> watch = new List<Watched>();

        public static void Watch(CharacterBody b, string ev, uint id)
        {
            if (!b || id == 0) { return; }
            VoiceProbe p = b.GetComponent<VoiceProbe>() ?? b.gameObject.AddComponent<VoiceProbe>();
            // Each post gets its own entry, and a body collects a single probe component.
            p.watch.Add(new Watched { ev = ev, id = id, postT = Time.time });
        }

        private void Update()
        {
            // Walks backward so RemoveAt does not skip entries.
            for (int i = watch.Count - 1; i >= 0; i--)
            {
                Watched w = watch[i];
                int pos;
                if (Snd.Playing(w.id, out pos))
                {
                    Plugin.Log.LogInfo("SHIKAMARU_VOICE audible " + w.ev + " posMs=" + pos);
                    watch.RemoveAt(i);
                }
                else if (Time.time - w.postT > 1.5f)
                {
                    Plugin.Log.LogInfo("SHIKAMARU_VOICE NOT_PLAYING " + w.ev + " id=" + w.id);
                    watch.RemoveAt(i);
                }
            }
        }

        private sealed class Watched { public string ev; public uint id; public float postT; }
    }
}
