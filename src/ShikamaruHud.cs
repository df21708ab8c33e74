/*
 * Draws a HUD overlay of its own for the local player's body when it is this mod's character. A
 * radial ring shows the stance's remaining length, the choke's squeeze or a held snap, a pip shows
 * the Shade buff, and a row of dots counts possessions. Install creates one persistent instance.
 * Each LateUpdate builds the canvas once through Ensure, finds the vanilla HUD for the same body
 * and hides everything when that HUD is suppressed. Otherwise it reads the "Weapon" state machine
 * to set fill, colour and visibility.
 */
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;

namespace ShikamaruMod
{
    // The stance on the HUD: one ring that drains as the range runs out.
    // While the choke squeezes it fills and turns red; a held snap shows it
    // full. The dots below count what is possessed.
    //
    // A ring, because a fill bar needs a square that likes being square, and
    // alpha gradients render a square as a box. The curve is computed per
    // pixel into the texture's alpha.
    public sealed class ShikamaruHud : MonoBehaviour
    {
        /// <summary>
        /// Install checks this, so at most one overlay object exists at a time.
        /// </summary>
        private static ShikamaruHud inst;
        private Canvas canvas;
        private Image ring;
        private Image back;
        private Image pip;
        private Image pipEdge;
        private HUD hud;

        public static void Install()
        {
            if (!inst) { GameObject go = new GameObject("ShikamaruHud"); DontDestroyOnLoad(go); inst = go.AddComponent<ShikamaruHud>(); }
        }

        /// <summary>
        /// Fills an N×N white texture whose alpha is f of the distance from the centre, scaled so r
        /// is 1 at the edge midpoints. Pixel centres are offset by half a pixel, so for N = 96, x =
        /// 0 gives dx = -47.5 and r ≈ 0.99.
        /// </summary>
        private static Sprite Make(int N, System.Func<float, float> f)
        {
            Texture2D t = new Texture2D(N, N, TextureFormat.RGBA32, false);
            Color32[] px = new Color32[N * N];
            for (int y = 0; y < N; y++)
                for (int x = 0; x < N; x++)
                {
                    float dx = x - N * 0.5f + 0.5f, dy = y - N * 0.5f + 0.5f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy) / (N * 0.5f);
                    px[y * N + x] = new Color32(255, 255, 255, (byte)(Mathf.Clamp01(f(r)) * 255));
                }
            t.SetPixels32(px);
            t.Apply();
            t.wrapMode = TextureWrapMode.Clamp;
            return Sprite.Create(t, new Rect(0, 0, N, N), new Vector2(0.5f, 0.5f));
        }
        private static Sprite thin;
        /// <summary>
        /// The alpha band peaks at r = 0.9 and reaches zero at 0.83 and 0.97. The ×2.5 is clamped
        /// in Make, so the band is fully opaque within about 0.043 of 0.9, giving a hard-edged
        /// ring.
        /// </summary>
        private static Sprite Thin => thin ? thin : (thin = Make(96, r => Mathf.Clamp01(1f - Mathf.Abs(r - 0.9f) / 0.07f) * 2.5f));
        private static Sprite dot;
        /// <summary>
        /// The ×4 saturates alpha for r ≤ 0.75, so the dot is solid with only a soft outer rim.
        /// </summary>
        private static Sprite Dot => dot ? dot : (dot = Make(32, r => Mathf.Clamp01(1f - r) * 4f));

        /// <summary>
        /// Every image is parented to this object and has raycasts off, so the overlay never blocks
        /// clicks on the game's UI.
        /// </summary>
        private Image Img(string n, Sprite s, Color c, float size)
        {
            GameObject go = new GameObject(n, typeof(RectTransform));
            go.transform.SetParent(transform, false);
            Image i = go.AddComponent<Image>();
            i.sprite = s; i.color = c; i.raycastTarget = false;
            i.rectTransform.sizeDelta = new Vector2(size, size);
            return i;
        }

        private void Ensure()
        {
            // The canvas doubles as the built flag, so the images and their sprites are created
            // only once.
            if (canvas) return;
            canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 40;                  // above the HUD, under pause
            CanvasScaler s = gameObject.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920, 1080);
            // A value of 1 scales by screen height alone, so the ring keeps its size across aspect
            // ratios.
            s.matchWidthOrHeight = 1f;

            const float ringSize = 42f;
            back = Img("Back", Thin, new Color(1, 1, 1, 0.10f), ringSize);
            ring = Img("Ring", Thin, Color.white, ringSize);
            ring.type = Image.Type.Filled;
            ring.fillMethod = Image.FillMethod.Radial360;
            ring.fillOrigin = (int)Image.Origin360.Top;
            ring.fillClockwise = true;
            pipEdge = Img("PipEdge", Dot, new Color(0.85f, 0.82f, 1f, 0.75f), 13f);
            // Pip is created after PipEdge, so it draws on top of it and the edge reads as an
            // outline.
            pip = Img("Pip", Dot, new Color(0.05f, 0.04f, 0.09f, 1f), 9f);
            for (int i = 0; i < dots.Length; i++) dots[i] = Img("Dot" + i, Dot, new Color(0.82f, 0.78f, 1f, 0.9f), 6f);
            // Starts hidden until the first LateUpdate decides what applies.
            Hide();
        }

        private void Hide()
        {
            // Before Ensure has run, the image fields are still unset.
            if (!canvas) return;
            ring.enabled = back.enabled = pip.enabled = pipEdge.enabled = false;
            foreach (Image d in dots) d.enabled = false;
        }

        // Paused, chat or map open, or an overlay closing out an inspection gets
        // here a frame late if only the mouse is polled.
        private static bool Suppressed(HUD h)
        {
            if (PauseManager.isPaused || !h || !h.isActiveAndEnabled || !h.mainContainer || !h.mainContainer.activeInHierarchy)
                return true;
            Canvas c = h.canvas;
            if (c && !c.enabled) return true; // sample mode hides HUD, but not our standalone canvas
            return HUD.cvHudEnable != null && !HUD.cvHudEnable.value;
        }

        private readonly Image[] dots = new Image[10];

        private void LateUpdate()
        {
            Ensure();
            LocalUser u = LocalUserManager.GetFirstLocalUser();
            CharacterBody b = u?.cachedBody;
            // Hidden unless the local body is this character, is controlled here and is alive.
            if (!b || !Plugin.Body || b.bodyIndex != BodyCatalog.FindBodyIndex(Plugin.Body) || !b.hasEffectiveAuthority
                || !b.healthComponent || !b.healthComponent.alive) { Hide(); return; }

            // The HUD list is scanned again only when the cached HUD no longer targets this body.
            if (!hud || hud.targetBodyObject != b.gameObject)
            {
                hud = null;
                foreach (HUD h in HUD.readOnlyInstanceList) if (h && h.targetBodyObject == b.gameObject) { hud = h; break; }
            }
            if (Suppressed(hud)) { Hide(); return; }

            EntityStateMachine sm = EntityStateMachine.FindByCustomName(b.gameObject, "Weapon");
            PossessionStance stance = sm ? sm.state as PossessionStance : null;
            ShadowChoke choke = sm ? sm.state as ShadowChoke : null;
            Possession p = Possession.For(b);
            bool shade = b.HasBuff(ShikaBuffs.Shade);
            pip.enabled = pipEdge.enabled = shade;
            pip.rectTransform.anchoredPosition = pipEdge.rectTransform.anchoredPosition = new Vector2(-34f, 0);
            ChokeRelease held = sm ? sm.state as ChokeRelease : null;
            // A snap is still held down when it is a snap and has not yet fired.
            bool down = held != null && held.IsSnap && !held.Fired;
            // The ring shows for any of the three states; the pip depends only on the buff.
            ring.enabled = back.enabled = stance != null || choke != null || down;

            if (stance != null)
            {
                ring.fillAmount = stance.Length01;
                // Uses t = Length01 × 3, clamped, so the colour is fully lavender from one third
                // of the length up and reddens only below that. At Length01 = 0.1, t = 0.3, which
                // is mostly red.
                ring.color = Color.Lerp(new Color(1f, 0.5f, 0.45f, 0.95f), new Color(0.86f, 0.84f, 1f, 0.9f),
                    Mathf.Clamp01(stance.Length01 * 3f));
            }
            else if (choke != null)
            {
                ring.fillAmount = choke.Squeeze;
                ring.color = Color.Lerp(new Color(0.72f, 0.66f, 1f, 0.9f), new Color(1f, 0.4f, 0.42f, 1f), choke.Squeeze);
            }
            else if (down)
            {
                ring.fillAmount = 1f;
                ring.color = new Color(1f, 0.92f, 0.92f, 1f);
            }

            // The count is capped at the ten dots that exist.
            int n = p ? Mathf.Min(p.Count, dots.Length) : 0;
            for (int i = 0; i < dots.Length; i++)
            {
                dots[i].enabled = i < n;
                // Centres the row under the ring, 9 px apart: for n = 3 the x offsets are -9, 0
                // and 9.
                if (i < n) dots[i].rectTransform.anchoredPosition = new Vector2((i - (n - 1) * 0.5f) * 9f, -32f);
            }
        }
    }
}
