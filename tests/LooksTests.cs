/*
 * Checks the mod's sound and look in a running game: a kunai kill posting its throw and
 * boss-callout events in each voice set, the lobby selection voice following language and skin,
 * and the rig's clips, outline, empty item rules and its switch between rig families. Tests drive
 * play through text commands and timed waits, then restore language, skin and the model table in
 * finally blocks so later tests start from the defaults.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using Xunit;

/// <summary>
/// Tests in the "game" collection share one fixture and never run in parallel with each other.
/// </summary>
[Collection("game")]
public class LooksTests
{
    readonly GameFixture f;
    public LooksTests(GameFixture f) { this.f = f; }

    /// <summary>
    /// Names of the events playing on the given object, skipping entries whose id is 0.
    /// </summary>
    static string[] Posted(GameObject on) =>
        AkSoundEngine.Playing.Where(p => p.target == on && p.id != 0).Select(p => p.eventName).ToArray();

    // Job 13: a kunai throw posts its sound; the kill it makes is credited through the damage
    // notice and Lines speaks the boss callout, in the voice set that the voice loadout picks.
    [Fact]
    public void KunaiKillPostsThrowSoundAndTheBossCalloutInTheChosenLanguage()
    {
        try
        {
            // Each pair maps a language command to the prefix of its voice events: jp gives "V_",
            // en gives "VE_".
            foreach (var (lang, set) in new[] { ("jp", "V_"), ("en", "VE_") })
            {
                var me = f.Game.Restart();
                f.Game.Command("lang " + lang);
                f.Game.Command("spawn Titan 0 0 10");
                var titan = CharacterBody.readOnlyInstancesList.Single(b => b != me);
                // At 1 health, the single kunai is enough to kill the boss and trigger the
                // callout.
                titan.healthComponent.health = 1f;
                f.Game.Command("aim 0 2 10");
                f.Game.Command("press 1");
                f.Game.Command("wait 0.8");
                Assert.False(titan.healthComponent.alive);
                var posted = Posted(me.gameObject);
                Assert.Contains(posted, e => e.StartsWith("Play_Shikamaru_S_KThrow"));
                // With en, for example, the expected event is "Play_Shikamaru_VE_KillBoss".
                Assert.Contains("Play_Shikamaru_" + set + "KillBoss", posted);
            }
        }
        finally { f.Game.Command("lang jp"); }
    }

    // Job 13: in the lobby the selection voice plays, and follows the language and the kid skin.
    [Fact]
    public void SelectionVoiceFollowsLanguageAndSkinInTheLobby()
    {
        f.Game.Restart();
        var lobby = PreGameController.Begin();
        try
        {
            var heard = new List<string>();
            foreach (var cmd in new[] { "lang jp", "lang en", "skin 1" })
            {
                f.Game.Command(cmd);
                f.Game.Command("wait 0.2");
                // Single requires exactly one event on the selection voice target, so each new
                // line must replace the last one.
                heard.Add(AkSoundEngine.Playing.Single(p => p.targetName == "Shikamaru selection voice").eventName);
            }
            // The English kid skin swaps "Select" for "GSelect" within the English set.
            Assert.Equal(new[] { "Play_Shikamaru_V_Select", "Play_Shikamaru_VE_Select", "Play_Shikamaru_VE_GSelect" }, heard);
        }
        finally
        {
            // Clean-up resets language and skin, and the wait gives the skin change time to apply
            // before the next test.
            Object.Destroy(lobby.gameObject);
            f.Game.Command("lang jp");
            f.Game.Command("skin 0");
            f.Game.Command("wait 0.2");
        }
    }

    // Job 14: the rig from the model pack stands at the body's feet with its outline and empty
    // item rules, plays idle, run, jump, fall, land and the throw gesture; `skin 1` shows the S1 rig.
    [Fact]
    public void RigPlaysMovementClipsAndSkinSwitchesTheRigFamily()
    {
        var me = f.Game.Restart();
        var v = CharVisual.Find(me);
        Assert.Equal("nut0", v.Current);
        Assert.True(v.Anim.IsPlaying("nut0"));
        Assert.True(Vector3.Distance(v.Presentation.position, me.footPosition) < 0.05f);
        Assert.Contains(v.Rig.GetComponentsInChildren<SkinnedMeshRenderer>(), r => r.name == "sik00_kao_0 outline" && r.sharedMaterial.name == "ShikamaruOutline");
        var rules = v.GetComponent<CharacterModel>().itemDisplayRuleSet;
        Assert.Same(CharVisual.NoRules, rules);
        Assert.All(rules.runtimeItemRuleGroups, g => Assert.Empty(g.rules));

        var seen = new List<string>();
        // Steps 60 frames per second, so 0.3 s is 18 steps, and records a clip only when it
        // differs from the last one seen.
        void Watch(float s) { for (int i = 0; i < Mathf.RoundToInt(s * 60f); i++) { UnityEngine.Host.Step(); if (seen.LastOrDefault() != v.Current) seen.Add(v.Current); } }
        f.Game.Command("move 1 0");
        Watch(0.3f);
        f.Game.Command("move 0 0");
        Watch(0.3f);
        f.Game.Command("jump");
        Watch(1.5f);
        Assert.Equal("nut0,wlk0,run1,wlk0,nut0,jmp0,dow0,lan0,nut0", string.Join(",", seen));
        f.Game.Command("aim 0 1 10");
        f.Game.Command("press 1");
        // The null-conditional makes an absent gesture fail the check instead of throwing.
        Assert.Equal("cmb00", v.Gest?.clip);

        try
        {
            f.Game.Command("skin 1");
            f.Game.Command("wait 0.1");
            Assert.Equal(1, v.Family);
            // Only one rig root is active at a time, and Anim follows the active rig.
            Assert.True(v.RigRoots[1].gameObject.activeSelf && !v.RigRoots[0].gameObject.activeSelf);
            Assert.Same(v.RigRoots[1].GetComponent<Animation>(), v.Anim);
            Assert.True(v.Anim.IsPlaying("nut0"));
            Assert.Contains(f.Logs, l => l == "SHIKAMARU_SKIN show index=1 skin=ShikamaruSkinGenin rig=S1 display=False");
        }
        finally { f.Game.Command("skin 0"); }

        // A pack without family 0's model still builds, showing family 1.
        var models = (Dictionary<string, ModelData>)typeof(Media).GetField("models", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // The S2 entry is kept before removal so the finally block can put it back for later
        // tests.
        var s2 = models["S2"];
        var lone = new GameObject("lone");
        models.Remove("S2");
        try
        {
            // With S2 gone, Build falls back to family 1 and uses its root as the rig.
            var built = CharVisual.Build(lone, true);
            Assert.Equal(1, built.Family);
            Assert.Same(built.RigRoots[1], built.Rig);
        }
        finally { models["S2"] = s2; Object.DestroyImmediate(lone); }
    }
}
