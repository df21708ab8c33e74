/*
 * Polls the lobby every 0.1 s of unscaled time. Each local user's survivor, voice language and
 * child-skin flag are packed into one code. When a user's code changes, the current line stops; if
 * Shikamaru is chosen, a Wwise event plays on a temporary emitter in front of the camera. Leaving
 * the pre-game lobby clears remembered choices and stops playback.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ShikamaruMod {
    // Polls the lobby selection and plays the matching selection voice line.
    public sealed class ShikamaruSelectionVoice : MonoBehaviour {
        /// <summary>
        /// Last code per user; an unchanged code means no replay.
        /// </summary>
        private readonly Dictionary<NetworkUser, int> choices = new Dictionary<NetworkUser, int>();
        private GameObject emitter; private uint playing; private float nextPoll;
        public static int Plays;
        public static string LastEvent;

        private void Update() {
            if (!PreGameController.instance) { if (choices.Count > 0) choices.Clear(); Stop(); return; }
            if (Time.unscaledTime < nextPoll) return; nextPoll = Time.unscaledTime + 0.1f;
            BodyIndex shikamaru = BodyCatalog.FindBodyIndex(Plugin.Body);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList) {
                if (!user || !user.isLocalPlayer) continue; BodyIndex body = user.bodyIndexPreference;
                // Defaults apply when the profile or loadout cannot be read, since any exception
                // is swallowed.
                VoiceLoadout.Lang lang = VoiceLoadout.Lang.Japanese; int skin = 0;
                try { UserProfile p = user.localUser != null ? user.localUser.userProfile : null;
                    if (p != null && body == shikamaru) { lang = VoiceLoadout.Get(p.loadout, body); skin = (int)p.loadout.bodyLoadoutManager.GetSkinIndex(body); } } catch {}
                // The skin index is mapped through SkinOrder, and an out-of-range index falls back
                // to entry 0.
                int[] order = CharVisual.SkinOrder; bool kid = CharVisual.IsKid(skin >= 0 && skin < order.Length ? order[skin] : 0);
                // Body 5 with language value 1 and a child skin gives ((10+1)×2)+1=23.
                int code = ((int)body * 2 + (int)lang) * 2 + (kid ? 1 : 0);
                if (choices.TryGetValue(user, out int old) && old == code) continue;
                // Stop runs before the body check, so switching away from Shikamaru also silences
                // the line.
                choices[user] = code; Stop(); if (body != shikamaru) continue;
                string evt = "Play_Shikamaru_" + (lang == VoiceLoadout.Lang.English ? "VE_" : "V_") + (kid ? "GSelect" : "Select");
                LastEvent = evt; Camera cam = Camera.main;
                emitter = new GameObject("Shikamaru selection voice"); if (cam) emitter.transform.position = cam.transform.position + cam.transform.forward;
                emitter.AddComponent<AkGameObj>(); playing = AkSoundEngine.PostEvent(evt, emitter); Plays++;
                // The emitter is destroyed after 8 s even if Stop never runs.
                Destroy(emitter, 8f); Plugin.Log.LogInfo("SHIKAMARU_SELECT_VOICE lang=" + lang + " kid=" + kid + " event=" + evt + " id=" + playing + " plays=" + Plays);
            }
        }
        /// <summary>
        /// Stops with an 80 ms fade, then removes the emitter shortly after.
        /// </summary>
        private void Stop() { if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80); playing = 0; if (emitter) Destroy(emitter, 0.1f); emitter = null; }
        private void OnDestroy() { Stop(); }
    }
}
