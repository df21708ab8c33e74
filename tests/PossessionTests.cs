using System.Linq;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using Xunit;

[Collection("game")]
public class PossessionTests
{
    readonly GameFixture f;
    public PossessionTests(GameFixture f) { this.f = f; }

    void Run(params string[] lines) { foreach (var l in lines) f.Game.Command(l); }
    static string State(CharacterBody b, string machine) => EntityStateMachine.FindByCustomName(b.gameObject, machine).state?.GetType().Name;
    static bool Playing(string ev, CharacterBody on) => AkSoundEngine.Playing.Any(p => p.eventName == "Play_Shikamaru_" + ev && p.target == on.gameObject);

    // Job 4: holding the secondary steers the shadow onto an enemy, possessed for PossessSeconds, copying moves and jumps.
    [Fact]
    public void ShadowPossessionHoldsAnEnemyThatCopiesMovesAndJumps()
    {
        var me = f.Game.Restart();
        var lem = f.Game.Spawn("Lemurian", new Vector3(6f, 0f, 8f));
        Run("wait 0.5", "aim 6 0 8", "hold 2", "wait 0.6");
        Assert.Equal("PossessionStance", State(me, "Weapon"));
        Assert.True(lem.HasBuff(ShikaBuffs.Possessed));
        Assert.Equal("ShadowHeld", State(lem, "Body"));
        Assert.True(Playing("S_LockOn0", me) && Playing("S_ShadowLock", lem));   // lock cue (the voice lines are left to chance)
        float left = Possession.For(me).Find(lem).Left;
        Assert.InRange(left, Tuning.PossessSeconds.Value - 0.6f, Tuning.PossessSeconds.Value);

        Run("release 2");
        Vector3 me0 = me.transform.position, lem0 = lem.transform.position;
        Run("move 1 0", "wait 0.5", "move 0 0", "wait 0.3");
        Vector3 dMe = me.transform.position - me0, dLem = lem.transform.position - lem0;
        Assert.True(dMe.x > 2f);
        Assert.InRange(dLem.x, dMe.x - 0.5f, dMe.x + 0.5f);
        Assert.InRange(dLem.z, -0.2f, 0.2f);
        Run("jump", "wait 0.2");
        Assert.True(lem.transform.position.y > lem0.y + 1f);

        // Released when PossessSeconds have run out.
        f.Game.Step(Possession.For(me).Find(lem).Left - 0.1f);
        Assert.True(lem.HasBuff(ShikaBuffs.Possessed));
        f.Game.Step(0.2f);
        Assert.False(lem.HasBuff(ShikaBuffs.Possessed));
        Assert.NotEqual("ShadowHeld", State(lem, "Body"));
    }

    // A boss is only slowed, never held; jump and the utility cancel the stance.
    [Fact]
    public void BossIsOnlySlowedAndJumpOrUtilityCancels()
    {
        var me = f.Game.Restart();
        var titan = f.Game.Spawn("Titan", new Vector3(5f, 0f, 10f));
        Run("wait 0.5");
        float speed = titan.moveSpeed;
        Run("aim 5 0 10", "hold 2", "wait 0.6");
        Assert.True(Possession.For(me).Has(titan));
        Assert.True(titan.HasBuff(ShikaBuffs.Slowed));
        Assert.Equal(speed / 2f, titan.moveSpeed, 3);
        Assert.Equal("GenericCharacterMain", State(titan, "Body"));

        Run("jump", "wait 0.05");
        Assert.Equal("Idle", State(me, "Weapon"));
        Run("release 2", "wait 3.1", "hold 2", "wait 0.1");
        Assert.Equal("PossessionStance", State(me, "Weapon"));
        Run("press 3", "wait 0.05");
        Assert.Equal("Idle", State(me, "Weapon"));
        Assert.Equal("ChuteFlip", State(me, "Body"));
        Run("release 2", "wait 0.7");   // leave the flip over for later tests
    }

    // Each extra secondary charge (Backup Magazine) lets the shadow fork from a catch to more enemies.
    [Fact]
    public void ExtraChargesForkTheShadowToMoreEnemies()
    {
        var me = f.Game.Restart();
        var inv = f.Game.PlayerMaster.inventory;
        inv.GiveItem(RoR2Content.Items.SecondarySkillMagazine, 2);
        try
        {
            Run("wait 3.1");
            Assert.Equal(3, me.skillLocator.secondary.stock);
            var near = f.Game.Spawn("Lemurian", new Vector3(6f, 0f, 8f));
            var a = f.Game.Spawn("Lemurian", new Vector3(-6f, 0f, 14f));
            var b = f.Game.Spawn("Lemurian", new Vector3(16f, 0f, 12f));
            Run("aim 6 0 8", "hold 2", "wait 1");
            Assert.True(new[] { near, a, b }.All(x => x.HasBuff(ShikaBuffs.Possessed)));
            Run("release 2");
        }
        finally { inv.RemoveItem(RoR2Content.Items.SecondarySkillMagazine.itemIndex, 2); }
    }

    // Job 9: in a box's shade the Shade buff is on, regen rises by ShadeRegen and reach by ShadeReach; out of it they go.
    [Fact]
    public void ShadeGivesBuffRegenAndReach()
    {
        var me = f.Game.Restart();
        var passive = me.GetComponent<ShadowPassive>();
        float regen = me.regen;
        Assert.Equal(ShadeKind.None, ShadowEnvironment.At(me.footPosition));
        Run("box 1.1 3 -2 3 0.5 3", "wait 0.5");   // between the body and the sun
        Assert.Equal(ShadeKind.Sun, ShadowEnvironment.At(me.footPosition));
        Assert.True(me.HasBuff(ShikaBuffs.Shade));
        Assert.Equal(regen + Tuning.ShadeRegen.Value * (1f + 0.2f * (me.level - 1f)), me.regen, 3);
        Assert.Equal(1f + Tuning.ShadeReach.Value, passive.ReachMultiplier, 3);

        Run("move 1 0", "wait 1", "move 0 0", "wait 0.6");
        Assert.Equal(ShadeKind.None, ShadowEnvironment.At(me.footPosition));
        Assert.False(me.HasBuff(ShikaBuffs.Shade));
        Assert.Equal(regen, me.regen, 3);
        Assert.Equal(1f, passive.ReachMultiplier);
    }
}
