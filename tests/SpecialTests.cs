using System.Linq;
using System.Reflection;
using EntityStates;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using Xunit;

[Collection("game")]
public class SpecialTests
{
    readonly GameFixture f;
    public SpecialTests(GameFixture f) { this.f = f; }

    // An enemy with the given max health, at the given share of it.
    CharacterBody Foe(string name, float x, float z, float max, float share)
    {
        var b = f.Game.Spawn(name, new Vector3(x, 0f, z));
        f.Game.Step(0.02f);
        b.baseMaxHealth = max; b.levelMaxHealth = 0f; b.RecalculateStats();
        b.healthComponent.health = b.maxHealth * share;
        return b;
    }

    static CharacterBody NoCrit(CharacterBody me) { me.baseCrit = 0f; me.RecalculateStats(); return me; }
    static float Hp(CharacterBody b) => b.healthComponent.combinedHealth;
    static EntityState Weapon(CharacterBody b) => EntityStateMachine.FindByCustomName(b.gameObject, "Weapon").state;
    static GameObject SewingObject() => Host.SceneObjects().First(g => g && g.name == "ShikamaruSewingFx");
    static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    // Job 7: a tap of the special stabs the enemy ahead SewHits x SewDamage, sets off its bomb,
    // draws the cords, spares the enemy behind, and starts the SewCooldown.
    [Fact]
    public void ShadowSewingStabsEnemiesAheadAndSetsOffTheirBombs()
    {
        var me = NoCrit(f.Game.Restart());
        var ahead = Foe("Lemurian", 0f, 8f, 1000f, 1f);
        var behind = Foe("Lemurian", 0f, -8f, 1000f, 1f);
        PaperBombTag.Stick(me, ahead);
        f.Game.Command("aim 0 1 8");
        f.Game.Command("press 4");
        f.Game.Step(0.15f);
        Assert.IsType<ShadowSewing>(Weapon(me));
        var cords = SewingObject().GetComponent<MeshFilter>().sharedMesh;
        Assert.True(cords.vertexCount > 0);
        f.Game.Step(0.5f);
        float dealt = (Tuning.SewHits.Value * Tuning.SewDamage.Value + Tuning.BombDamage.Value) * me.damage;
        Assert.InRange(1000f - Hp(ahead), dealt - 1f, dealt + 0.1f);
        Assert.False(PaperBombTag.Has(me, ahead));
        Assert.Equal(behind.maxHealth, Hp(behind), 0);
        Assert.InRange(me.skillLocator.special.cooldownRemaining, Tuning.SewCooldown.Value - 1f, Tuning.SewCooldown.Value);
        // Once the cords and pools are gone, the stabbed bodies are dropped too.
        f.Game.Step(5f);
        Assert.Empty(Field<System.Collections.IList>(SewingObject().GetComponent<SewingFx>(), "bodies"));
    }

    // Every recharge, not only the first, takes SewCooldown: tapped every 0.25 s, the special casts
    // at 0, SewCooldown and twice SewCooldown.
    [Fact]
    public void ShadowSewingTappedRechargesEverySewCooldown()
    {
        var s = f.Game.Restart().skillLocator.special;
        var casts = new System.Collections.Generic.List<float>();
        float start = Time.fixedTime;
        while (Time.fixedTime - start < 2.5f * Tuning.SewCooldown.Value)
        {
            int stock = s.stock;
            f.Game.Command("press 4");
            if (s.stock < stock) casts.Add(Time.fixedTime - start);
            f.Game.Step(0.25f);
        }
        Assert.Equal(3, casts.Count);
        Assert.InRange(casts[2] - casts[1], Tuning.SewCooldown.Value - 0.01f, Tuning.SewCooldown.Value + 0.3f);
    }

    // Job 8: held with an enemy possessed, the special squeezes it (view and camera run), and the
    // full squeeze executes a non-boss at or under ChokeExecute health; the cooldown is ChokeCooldown.
    [Fact]
    public void NeckBindingSqueezesThePossessedAndExecutesAtTheSnap()
    {
        var me = NoCrit(f.Game.Restart());
        // 45% of 1000: the ticks leave it under the line but above the snap's own damage.
        var v = Foe("Lemurian", 0f, 6f, 1000f, 0.45f);
        f.Game.Command("aim 0 0 6");
        f.Game.Command("hold 2");
        f.Game.Step(1f);
        f.Game.Command("release 2");
        f.Game.Step(0.3f);
        var p = Possession.For(me);
        Assert.True(p.Has(v));
        float before = Hp(v);
        f.Game.Command("hold 4");
        f.Game.Step(1.5f);
        Assert.IsType<ShadowChoke>(Weapon(me));
        Assert.True(Hp(v) < before);
        Assert.Equal(1, ChokeView.For(p).Count);
        Assert.True(f.Game.Rig.sceneCam.fieldOfView < 59.5f);
        f.Game.Step(1.6f);
        f.Game.Command("release 4");
        Assert.False(v.healthComponent.alive);
        // The snap bursts ink shards off the victim.
        var victim = Field<System.Collections.IList>(ChokeView.For(p), "victims")[0];
        Assert.NotEmpty(Field<System.Collections.IList>(victim, "shards"));
        Assert.Equal(0, p.Count);
        Assert.InRange(me.skillLocator.special.cooldownRemaining, Tuning.ChokeCooldown.Value - 1f, Tuning.ChokeCooldown.Value);
    }

    // The snap spares bosses and enemies above the line (each takes the snap's damage) and sets
    // off their bombs.
    [Fact]
    public void NeckBindingSnapSparesBossesAndTheHealthy()
    {
        var me = NoCrit(f.Game.Restart());
        var boss = Foe("Titan", 0f, 10f, 4000f, 0.2f);
        var healthy = Foe("Lemurian", 3f, 5f, 1000f, 1f);
        var p = Possession.For(me);
        p.Possess(boss); p.Possess(healthy);
        PaperBombTag.Stick(me, boss);
        f.Game.Command("hold 4");
        f.Game.Step(2.5f);
        float b0 = Hp(boss), h0 = Hp(healthy);
        f.Game.Step(0.6f);
        f.Game.Command("release 4");
        Assert.True(boss.healthComponent.alive && healthy.healthComponent.alive);
        float snap = Tuning.ChokeSnapDamage.Value * me.damage;
        Assert.True(h0 - Hp(healthy) >= snap);
        Assert.True(b0 - Hp(boss) >= snap + Tuning.BombDamage.Value * me.damage - 1f);
        Assert.False(PaperBombTag.Has(me, boss));
    }
    // Let go early, the release deals the squeezed share of the snap, frees the victim and costs a
    // cooldown between SewCooldown and ChokeCooldown.
    [Fact]
    public void NeckBindingReleasedEarlyCostsAShareOfTheCooldown()
    {
        var me = NoCrit(f.Game.Restart());
        var v = Foe("Lemurian", 0f, 5f, 1000f, 1f);
        var p = Possession.For(me);
        p.Possess(v);
        f.Game.Command("hold 4");
        f.Game.Step(1.2f);
        float before = Hp(v);
        f.Game.Command("release 4");
        f.Game.Step(0.05f);
        float cd = me.skillLocator.special.cooldownRemaining, share = (cd - Tuning.SewCooldown.Value) / (Tuning.ChokeCooldown.Value - Tuning.SewCooldown.Value);
        Assert.InRange(share, 0.3f, 0.5f);
        Assert.InRange(before - Hp(v), share * Tuning.ChokeSnapDamage.Value * me.damage, share * Tuning.ChokeSnapDamage.Value * me.damage + 40f);
        Assert.False(p.Has(v));
        Assert.True(v.healthComponent.alive);
    }
}
