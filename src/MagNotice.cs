/*
 * Shows a one-time notice panel on each local player's HUD once that player's body matches
 * Plugin.Body, carries at least one SecondarySkillMagazine, and Tuning.Forks is on. Install
 * creates a single persistent host, and its Update drives Tick every frame. Tick resets all state
 * whenever Run.instance changes, queues notices for newly qualifying users, then builds, fades,
 * positions and retires each panel. Panels are built in code under the HUD's mainContainer. The
 * item icon comes from the ItemDef or from an Addressables load, coordinated through the static
 * magIcon and loading fields shared by Preload, SetIcon, IconWait and StartLoad.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.UI;

namespace ShikamaruMod
{
    // One-time notice when a local player on this survivor carries the backup
    // magazine. Lives on the per-player HUD; won't show unless the shadow split
    // is on, since the fork is the whole point of having extra charges.
    public sealed class MagNotice : MonoBehaviour
    {
        public const string TitleText = "BACKUP MAGAZINE";
        public const string BodyText = "Each extra charge forks your shadow toward another enemy when it catches one. One cast uses every charge.";

        /// <summary>
        /// Times are in seconds; with these defaults a notice lives FadeIn + Hold + FadeOut = 6.0
        /// seconds of unpaused, unfaded time.
        /// </summary>
        public static float FadeIn = 0.25f, Hold = 5.25f, FadeOut = 0.5f;
        /// <summary>
        /// Lift is a fraction of the container height used as the panel's vertical offset from
        /// centre; Rise is how far the panel slides up during fade-in; Width and Height size the
        /// panel.
        /// </summary>
        public static float Lift = 0.20f, Rise = 10f, Width = 640f, Height = 78f;
        /// <summary>
        /// IconWaitMax is how many unscaled seconds a new panel stays invisible while waiting for
        /// the icon before it shows without one.
        /// </summary>
        public static float DeathFade = 0.30f, IconWaitMax = 0.5f;

        static MagNotice inst;
        RoR2.Run run;
        /// <summary>
        /// Holds live notices keyed by local user; at most one per user.
        /// </summary>
        readonly Dictionary<LocalUser, Show> showing = new Dictionary<LocalUser, Show>();
        /// <summary>
        /// Users already notified in the current run, so a notice appears at most once per user per
        /// run, even after it has ended.
        /// </summary>
        readonly HashSet<LocalUser> done = new HashSet<LocalUser>();
        /// <summary>
        /// Scratch list reused each tick, because showing cannot be modified while it is being
        /// enumerated.
        /// </summary>
        readonly List<LocalUser> ended = new List<LocalUser>();
        /// <summary>
        /// warned limits exception logging to the first failure; forksOffLogged logs the skip
        /// message once per run.
        /// </summary>
        bool warned, forksOffLogged;
        static Sprite back;

        /// <summary>
        /// fadeInit is set before the lookup, so a lookup that finds nothing is never repeated.
        /// </summary>
        static MethodInfo fadeM; static FieldInfo fadeF; static bool fadeInit;
        /// <summary>
        /// loading stays true while an Addressables request is pending, which keeps a second
        /// StartLoad from being issued.
        /// </summary>
        static Sprite magIcon; static bool loading;

        public static void Install()
        {
            // Repeated calls reuse the existing host; only Preload runs again.
            if (!inst)
            {
                var go = new GameObject("ShikamaruMagNotice");
                UnityEngine.Object.DontDestroyOnLoad(go);
                inst = go.AddComponent<MagNotice>();
            }
            Preload();
        }
        public static int Showing { get { return inst ? inst.showing.Count : 0; } }

        sealed class Show
        {
            /// <summary>
            /// t is elapsed notice time; wait is unscaled time spent waiting for the icon.
            /// </summary>
            public float t, wait;
            public float dyingFrom;
            public HUD hud;
            public GameObject root;
            public CanvasGroup cg;
            public RectTransform rt;
            public Image icon;
            public string user;
            /// <summary>
            /// body and stage are remembered so a destroyed body on the same stage can be told
            /// apart from a stage change.
            /// </summary>
            public CharacterBody body;
            public RoR2.Stage stage;
            /// <summary>
            /// -1 means no death fade yet; otherwise it counts seconds since the death fade began,
            /// and dyingFrom is the alpha at that moment.
            /// </summary>
            public float dying = -1f;
        }

        /// <summary>
        /// Reads the fade-to-black amount through GetFadeAmount, or else a static alpha field. Any
        /// exception or missing member yields false, e.g. 0.5 returns true and 0.01 returns false.
        /// </summary>
        static bool Faded()
        {
            try
            {
                if (!fadeInit)
                {
                    fadeInit = true;
                    var t = typeof(FadeToBlackManager);
                    fadeM = t.GetMethod("GetFadeAmount", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, Type.EmptyTypes, null);
                    if (fadeM == null) fadeF = t.GetField("alpha", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static);
                    if (Tuning.Verbose.Value) Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE fade source=" + (fadeM != null ? "GetFadeAmount" : fadeF != null ? "alpha" : "none"));
                }
                var v = fadeM != null ? (float)fadeM.Invoke(null, null) : fadeF != null ? (float)fadeF.GetValue(null) : 0f;
                return v > 0.02f;
            }
            catch { return false; }
        }

        void Update()
        {
            try { Tick(); }
            catch (Exception e) { if (!warned) { warned = true; Plugin.Log.LogWarning("SHIKAMARU_MAGNOTICE " + e); } }
        }

        void Tick()
        {
            var r = RoR2.Run.instance;
            // A null run also counts as a change, so ending a run clears every panel and the done
            // set.
            if (r != run)
            {
                run = r;
                done.Clear();
                foreach (var s in showing.Values) Kill(s);
                showing.Clear();
                forksOffLogged = false;
                Preload();
            }
            if (!r || !Plugin.Body) return;

            var item = RoR2.RoR2Content.Items.SecondarySkillMagazine;
            var idx = item ? item.itemIndex : ItemIndex.None;
            if (idx == ItemIndex.None) return;
            var body = RoR2.BodyCatalog.FindBodyIndex(Plugin.Body);

            foreach (var lu in RoR2.LocalUserManager.readOnlyLocalUsersList)
            {
                if (lu == null || done.Contains(lu)) continue;
                var b = lu.cachedBody;
                if (!b || b.bodyIndex != body || !b.inventory || b.inventory.GetItemCount(idx) <= 0) continue;
                // A skipped user is not added to done, so enabling the option mid-run still lets
                // the notice appear.
                if (!Tuning.Forks.Value)
                {
                    if (!forksOffLogged)
                    {
                        forksOffLogged = true;
                        Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE skipped: 'Extra charges split the shadow' is off");
                    }
                    continue;
                }
                // Marking the user done here stops the same user from being queued again on the
                // next frame.
                done.Add(lu);
                showing[lu] = new Show { user = lu.userProfile != null ? lu.userProfile.name : "?" };
                Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE show user=" + showing[lu].user + " count=" + b.inventory.GetItemCount(idx) + " stage=" + ((RoR2.Stage.instance && RoR2.Stage.instance.sceneDef) ? RoR2.Stage.instance.sceneDef.cachedName : "?") + " server=" + UnityEngine.Networking.NetworkServer.active);
            }
            if (showing.Count == 0) return;

            float total = FadeIn + Hold + FadeOut;
            bool paused = RoR2.PauseManager.isPaused, faded = Faded();
            bool frozen = paused || faded;

            ended.Clear();
            foreach (var kv in showing)
            {
                Show s = kv.Value;
                var hud = FindHud(kv.Key);
                // The panel is rebuilt when the user's HUD instance changes or the panel was
                // destroyed. t is kept, so a rebuilt panel resumes where it left off.
                if (s.hud != hud || !s.root)
                {
                    Kill(s);
                    s.hud = hud;
                    // Without a usable HUD, root stays null and the panel is skipped below, so its
                    // timer does not advance.
                    if (hud && hud.mainContainer) Build(s, hud);
                }
                if (!s.root) continue;
                // Only before the timer starts, the panel is held at alpha 0 until the icon
                // arrives or IconWaitMax unscaled seconds (0.5 by default) pass, after which it
                // shows without the icon.
                if (s.t <= 0f && s.icon && !s.icon.enabled && s.wait < IconWaitMax)
                {
                    if (magIcon) { s.icon.sprite = magIcon; s.icon.enabled = true; }
                    else { s.wait += Time.unscaledDeltaTime; s.cg.alpha = 0f; continue; }
                }

                var cb = kv.Key.cachedBody;
                if (cb) { s.body = cb; s.stage = RoR2.Stage.instance; }
                // Death is either a dead health component or a remembered body that Unity has
                // destroyed (non-null reference, false as a bool) while the same stage is still
                // active. Losing the body through a stage change does not count.
                if (((cb && cb.healthComponent && !cb.healthComponent.alive)
                     || (!cb && s.body != null && !s.body && RoR2.Stage.instance && s.stage == RoR2.Stage.instance))
                    && s.dying < 0f)
                {
                    // The fade starts from the current alpha, so a half-faded panel does not flash
                    // to full.
                    s.dying = 0f; s.dyingFrom = s.cg.alpha;
                    Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE death fade from=" + s.dyingFrom.ToString("0.00"));
                }
                if (s.dying >= 0f)
                {
                    s.dying += Time.unscaledDeltaTime;
                    if (s.dying >= DeathFade) ended.Add(kv.Key);
                    else s.cg.alpha = s.dyingFrom * (1f - s.dying / DeathFade);
                    continue;
                }

                // Scaled delta is capped at 0.1, so a long frame advances the notice by at most
                // 0.1 seconds.
                if (!frozen) s.t += Mathf.Min(Time.deltaTime, 0.1f);
                if (s.t >= total) { ended.Add(kv.Key); continue; }
                // Piecewise ramp: with the defaults, t = 0.125 gives 0.5 and t = 5.75 (0.25 into
                // the fade-out) also gives 0.5.
                float a = s.t < FadeIn ? s.t / FadeIn : s.t < FadeIn + Hold ? 1f : 1f - (s.t - FadeIn - Hold) / FadeOut;
                a = Mathf.Clamp01(a);
                // Smoothstep easing: 0.5 stays 0.5 and 0.25 becomes 0.15625.
                a = a * a * (3f - 2f * a);
                // A hidden HUD only zeroes alpha; unlike a pause, it does not stop the timer.
                bool hidden = paused || !hud.isActiveAndEnabled || !hud.mainContainer.activeInHierarchy
                    || (HUD.cvHudEnable != null && !HUD.cvHudEnable.value);
                s.cg.alpha = hidden ? 0f : a;

                var parent = hud.mainContainer.transform as RectTransform;
                float hh = parent ? parent.rect.height : 1080f;
                // The offset goes from -Rise at t = 0 to 0 at FadeIn; t = 0.125 gives -5.
                float off = s.t < FadeIn ? (1f - s.t / FadeIn) * -Rise : 0f;
                // With a 1080-high container and Lift 0.2, the panel sits 216 units above centre.
                s.rt.anchoredPosition = new Vector2(0f, hh * Lift + off);
            }
            foreach (var k in ended)
            {
                Kill(showing[k]); showing.Remove(k);
                Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE end rt=" + Time.realtimeSinceStartup.ToString("0.00"));
            }
        }

        /// <summary>
        /// Returns the first live HUD viewed by this user, or null.
        /// </summary>
        static HUD FindHud(LocalUser lu)
        {
            foreach (var h in HUD.readOnlyInstanceList)
                if (h && h.localUserViewer == lu) return h;
            return null;
        }
        /// <summary>
        /// Clearing root and hud makes the next Tick rebuild the panel.
        /// </summary>
        static void Kill(Show s) { if (s != null && s.root) UnityEngine.Object.Destroy(s.root); if (s != null) { s.root = null; s.hud = null; } }

        /// <summary>
        /// Generated once and cached: a 128x32 white texture whose alpha ramps from the edges over
        /// fx pixels horizontally and fy pixels vertically, then smoothsteps. It is tinted for both
        /// the background and the edge line. At x = 0, ax = 0.5 / 17.92, about 0.028.
        /// </summary>
        static Sprite Back
        {
            get
            {
                if (back) return back;
                const int w = 128, h = 32; const float fx = 17.92f, fy = 5.76f;
                var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
                var px = new Color32[w * h];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        float ax = Mathf.Clamp01((Mathf.Min(x + 0.5f, w - x - 0.5f)) / fx);
                        float ay = Mathf.Clamp01((Mathf.Min(y + 0.5f, h - y - 0.5f)) / fy);
                        float a = ax * ay; a = a * a * (3f - 2f * a);
                        // Rows are stored bottom-up in row-major order, y * w + x.
                        px[y * w + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                    }
                tex.SetPixels32(px); tex.Apply();
                tex.wrapMode = TextureWrapMode.Clamp;
                return back = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f));
            }
        }

        static RectTransform Rect(string n, Transform parent)
        {
            // The child uses the parent's layer, and SetParent with false keeps local layout
            // values, not world ones.
            var go = new GameObject(n, typeof(RectTransform)) { layer = parent.gameObject.layer };
            go.transform.SetParent(parent, false);
            return (RectTransform)go.transform;
        }

        static void Build(Show s, HUD hud)
        {
            var parent = hud.mainContainer.transform;
            var root = Rect("ShikamaruMagNotice", parent);
            // Last sibling draws above the HUD's other children.
            root.SetAsLastSibling();
            root.anchorMin = root.anchorMax = root.pivot = new Vector2(0.5f, 0.5f);
            root.sizeDelta = new Vector2(Width, Height);
            var cg = root.gameObject.AddComponent<CanvasGroup>();
            // Alpha starts at 0 so nothing is visible until Tick sets it; the panel never blocks
            // clicks.
            cg.alpha = 0f; cg.interactable = false; cg.blocksRaycasts = false; cg.ignoreParentGroups = false;

            var bk = Rect("Back", root).gameObject.AddComponent<Image>();
            bk.sprite = Back; bk.color = new Color(0.020f, 0.020f, 0.035f, 0.70f); bk.raycastTarget = false;
            // A negative pad extends the background 22 units past each side of the panel.
            Stretch(bk.rectTransform, -22f, 0);

            var edge = Rect("Edge", root).gameObject.AddComponent<Image>();
            edge.sprite = Back; edge.color = new Color(0.72f, 0.66f, 1f, 0.55f); edge.raycastTarget = false;
            var er = edge.rectTransform; er.anchorMin = new Vector2(0, 0); er.anchorMax = new Vector2(1, 0);
            er.pivot = new Vector2(0.5f, 0f); er.sizeDelta = new Vector2(-60f, 2f); er.anchoredPosition = new Vector2(0, 3f);

            var icon = Rect("Icon", root).gameObject.AddComponent<Image>();
            // SetIcon may leave the icon disabled, and Tick's icon wait depends on that state.
            icon.raycastTarget = false; icon.preserveAspect = true; SetIcon(icon); s.icon = icon;
            var ir = icon.rectTransform;
            ir.anchorMax = ir.anchorMin = new Vector2(0f, 0.5f); ir.pivot = new Vector2(0f, 0.5f);
            ir.sizeDelta = new Vector2(58f, 58f); ir.anchoredPosition = new Vector2(10f, 0);

            // Takes the first HUD text, including inactive ones, as a font source. If none is
            // found, the labels keep the TextMeshPro default.
            var template = hud.mainContainer.GetComponentInChildren<HGTextMeshProUGUI>(true);

            var title = Text(root, "Title", template, TitleText, 23f, ColorCatalog.GetColor(ColorCatalog.ColorIndex.Tier1Item), FontStyles.Bold);
            var tr = title.rectTransform;
            tr.anchorMin = new Vector2(0, 1); tr.anchorMax = new Vector2(1, 1); tr.pivot = new Vector2(0, 1);
            // The title sits between 7 and 30 units below the top and starts at x 80, clear of the
            // 58-unit icon.
            tr.offsetMin = new Vector2(80f, -30f); tr.offsetMax = new Vector2(-14f, -7f);

            var body = Text(root, "Body", template, BodyText, 16.5f, new Color(0.86f, 0.86f, 0.88f), FontStyles.Normal);
            var br = body.rectTransform;
            br.anchorMin = new Vector2(0, 0); br.anchorMax = new Vector2(1, 1); br.pivot = new Vector2(0, 1);
            // The body fills from 31 units below the top down to 7 above the bottom.
            br.offsetMin = new Vector2(80f, 7f); br.offsetMax = new Vector2(-14f, -31f);

            // Setting root marks the panel as built for Tick.
            s.root = root.gameObject; s.cg = cg; s.rt = root;

            if (Tuning.Verbose.Value)
            {
                var scaler = hud.GetComponentInParent<UnityEngine.UI.CanvasScaler>();
                var pr = parent as RectTransform;
                Plugin.Log.LogInfo("SHIKAMARU_MAGNOTICE built rt=" + Time.realtimeSinceStartup.ToString("0.00")
                    + " fade=" + Faded() + " under " + parent.name + " rect=" + (pr ? pr.rect.size.ToString() : "?")
                    + " scaler=" + (scaler ? scaler.uiScaleMode + "/" + scaler.referenceResolution + "/" + scaler.matchWidthOrHeight : "none")
                    + " font=" + (template && template.font ? template.font.name : "default")
                    + " screen=" + Screen.width + "x" + Screen.height);
            }
        }

        /// <summary>
        /// Returns early when the item is missing, the icon is already known, or a load is pending.
        /// It is called from Install and on every run change.
        /// </summary>
        public static void Preload()
        {
            try
            {
                var def = RoR2.RoR2Content.Items.SecondarySkillMagazine;
                if (!def || magIcon || loading) return;
                magIcon = def.pickupIconSprite;
                if (!magIcon) StartLoad(def);
            }
            catch (Exception e) { Plugin.Log.LogWarning("SHIKAMARU_MAGNOTICE preload " + e.Message); }
        }

        static void SetIcon(Image icon)
        {
            // The icon stays disabled until a sprite is known. Otherwise a load is started if none
            // is pending, and IconWait polls for the result.
            icon.enabled = false;
            var def = RoR2.RoR2Content.Items.SecondarySkillMagazine;
            if (!def) return;
            if (!magIcon) magIcon = def.pickupIconSprite;
            if (magIcon) { icon.sprite = magIcon; icon.enabled = true; return; }
            if (!loading) StartLoad(def);
            icon.gameObject.AddComponent<IconWait>();
        }
        /// <summary>
        /// Polls each frame. It applies the sprite once it arrives, and removes itself either then
        /// or when loading finishes without a sprite.
        /// </summary>
        sealed class IconWait : MonoBehaviour
        {
            Image im;
            void Update()
            {
                if (!im) im = GetComponent<Image>();
                if (magIcon) { im.sprite = magIcon; im.enabled = true; Destroy(this); return; }
                if (!loading) Destroy(this);
            }
        }
        static void StartLoad(ItemDef def)
        {
            object key = null;
            try
            {
                // Reads the RuntimeKey of pickupIconSpriteReference, whether it is a field or a
                // property. An empty string or any failure falls back to the fixed address below.
                var f = def.GetType().GetField("pickupIconSpriteReference")
                    ?? (object)def.GetType().GetProperty("pickupIconSpriteReference");
                var r = f is FieldInfo fi ? fi.GetValue(def) : (f as PropertyInfo)?.GetValue(def);
                key = r?.GetType().GetProperty("RuntimeKey")?.GetValue(r);
                if (key is string ks && ks.Length == 0) key = null;
            }
            catch { key = null; }
            const string path = "RoR2/Base/SecondarySkillMagazine/texSecondarySkillMagazineIcon.png";
            // Set before the request so overlapping callers skip starting another.
            loading = true;
            var h = Addressables.LoadAssetAsync<Sprite>(key ?? path);
            h.Completed += (AsyncOperationHandle<Sprite> x) =>
            {
                // Cleared even on failure, so a later Preload can retry.
                loading = false;
                if (x.Status == AsyncOperationStatus.Succeeded) magIcon = x.Result;
                if (!magIcon) Plugin.Log.LogWarning("SHIKAMARU_MAGNOTICE item icon not found");
            };
        }

        /// <summary>
        /// A positive pad insets the rect; a negative pad extends it past the parent.
        /// </summary>
        static void Stretch(RectTransform r, float padX, float padY)
        {
            r.anchorMin = Vector2.zero; r.anchorMax = Vector2.one;
            r.offsetMin = new Vector2(padX, padY); r.offsetMax = new Vector2(-padX, -padY);
        }

        static TextMeshProUGUI Text(RectTransform root, string n, TextMeshProUGUI src, string text, float size, Color c, FontStyles style)
        {
            var go = Rect(n, root).gameObject;
            var label = go.AddComponent<HGTextMeshProUGUI>();
            // Font and material are copied together only when the template has a font.
            if (src && src.font) { label.font = src.font; label.fontSharedMaterial = src.fontSharedMaterial; }
            label.text = text; label.fontSize = size; label.color = c; label.fontStyle = style;
            // Text wraps within the width and spills past the bottom instead of being cut off.
            label.raycastTarget = false; label.enableWordWrapping = true;
            label.alignment = TextAlignmentOptions.TopLeft; label.overflowMode = TextOverflowModes.Overflow;
            return label;
        }
    }
}
