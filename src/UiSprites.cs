using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace ShikamaruMod;

public static class PlaceholderIcons
{
    // Red disc on dark red = unmistakably temporary. Loud log is the safety net.
    public static Texture2D Make(string role)
    {
        Texture2D t = new(128, 128, TextureFormat.RGBA32, false);
        Color[] px = new Color[128 * 128];
        for (int y = 0; y < 128; y++) for (int x = 0; x < 128; x++)
        {
            // 63.5 is the centre between pixels 63 and 64, so the disc is symmetric; dx and dy run
            // from -1 to 1.
            float dx = (x - 63.5f) / 63.5f, dy = (y - 63.5f) / 63.5f;
            // A squared radius of 0.30 gives a radius of about 0.55, roughly 35 pixels.
            bool disc = dx * dx + dy * dy < 0.30f;
            px[y * 128 + x] = disc ? new Color(0.9f, 0.15f, 0.12f) : new Color(0.12f, 0.05f, 0.05f);
        }
        t.SetPixels(px); t.Apply();
        Plugin.Log.LogWarning("SHIKAMARU_ICON missing " + role + " (placeholder used)");
        return t;
    }
}

// Tracks a held button: the cast may fire once the hold has lasted HoldMin
// and the caller is past its buffer, or at once on a press that follows a release.
public sealed class OneClick
{
    public static float HoldMin = 0.22f;
    /// <summary>
    /// Static, so the hold clock is shared by all instances; that is what lets a chained instance
    /// keep the previous press's time.
    /// </summary>
    static float downSince;
    /// <summary>
    /// wasDown starts true so a button already held at construction is not taken as a new press and
    /// keeps the existing clock.
    /// </summary>
    bool released, wasDown = true;

    // chained ⇒ the hold clock from the previous press is kept.
    public OneClick(bool chained) { if (!chained) downSince = Time.fixedTime; }

    // Feed every tick. True when the cast may fire now.
    public bool Queue(InputBankTest.ButtonState b, bool pastBuffer)
    {
        if (!b.down)
        {
            released = true; wasDown = false; // re-press ⇒ new press, new clock
            return false;
        }
        if (!wasDown) { wasDown = true; downSince = Time.fixedTime; }
        // Once released, every later down tick returns true at once, with no buffer or hold check.
        if (released) return true;
        return pastBuffer && Time.fixedTime - downSince >= HoldMin;
    }
}

// Per-body stamp: the gate stays closed until fixed time reaches readyAt.
public sealed class M1Gate : MonoBehaviour
{
    public float readyAt;

    public static void Set(CharacterBody b, float fixedTime)
    {
        if (!b) return;
        (b.GetComponent<M1Gate>() ?? b.gameObject.AddComponent<M1Gate>()).readyAt = fixedTime;
    }

    public static bool Open(CharacterBody b)
    {
        M1Gate gate = b ? b.GetComponent<M1Gate>() : null;
        // No body or no gate counts as open.
        return !gate || Time.fixedTime >= gate.readyAt;
    }
}

// A skill that cannot execute while its body's M1Gate is closed.
public sealed class HandsSkillDef : SkillDef
{
    public override bool CanExecute(GenericSkill skillSlot) =>
        base.CanExecute(skillSlot) &&
        M1Gate.Open(skillSlot ? skillSlot.characterBody : null);
}
