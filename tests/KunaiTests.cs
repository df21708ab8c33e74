using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using Xunit;

[Collection("game")]
public class KunaiTests
{
    readonly GameFixture f;
    public KunaiTests(GameFixture f) { this.f = f; }

    // No crits (1% by default), so every hit deals the tuned amount.
    static void NoCrit(CharacterBody me) { me.baseCrit = 0f; me.RecalculateStats(); }

    CharacterBody Spawn(string name, float x, float z)
    {
        f.Game.Command("spawn " + name + " " + x + " 0 " + z);
        return CharacterBody.readOnlyInstancesList.Last();
    }

    // The AI chases the player: aim where the enemy is now.
    void Throw(CharacterBody me, CharacterBody at)
    {
        me.inputBank.AimAt(at.corePosition);
        f.Game.Command("press 1");
        f.Game.Step(0.3f);
    }

    static float Hp(CharacterBody b) => b.healthComponent.combinedHealth;
    static EntityState Weapon(CharacterBody me) => EntityStateMachine.FindByCustomName(me.gameObject, "Weapon").state;
    static GameObject[] Named(string n) => Host.SceneObjects().Where(o => o && o.name == n).ToArray();

    // Job 2: press 1 shows the blade in hand and throws it; the hit deals M1Damage x damage with its
    // sound; the next press is the next beat.
    [Fact]
    public void KunaiThrowHitsTheAimedEnemyForM1Damage()
    {
        var me = f.Game.Restart();
        NoCrit(me);
        var lem = Spawn("Lemurian", 0, 12);
        for (int i = 0; i < 2; i++)
        {
            float hp = Hp(lem);
            me.inputBank.AimAt(lem.corePosition);
            f.Game.Command("press 1");
            Assert.Equal(i, Assert.IsType<KunaiThrow>(Weapon(me)).step);
            Assert.Contains(Named("ShikamaruHeldKunai"), o => o.transform.parent.name.EndsWith("hand"));
            f.Game.Step(0.3f);
            Assert.Equal(hp - me.damage * Tuning.M1Damage.Value, Hp(lem), 0.5f);
            Assert.Contains(AkSoundEngine.Playing, p => p.eventName == "Play_Shikamaru_S_KunaiHit" && p.startTime > Time.time - 0.3f);
        }
    }

    // Held for 10 s, some throws (not all) add the beat's attack grunt; each line waits 4 s.
    [Fact]
    public void HeldThrowsSometimesGruntTheirBeatsAttackLine()
    {
        var me = f.Game.Restart();
        f.Game.Command("aim 0 1 20");
        f.Game.Command("hold 1");
        var grunts = new Dictionary<uint, AkSoundEngine.Play>();
        int throws = 0;
        EntityState last = null;
        for (int i = 0; i < 600; i++)
        {
            f.Game.Step(0.01f);
            if (Weapon(me) is KunaiThrow k && k != last) { last = k; throws++; }
            foreach (var p in AkSoundEngine.Playing.Where(p => p.eventName.StartsWith("Play_Shikamaru_V_Atk"))) grunts[p.id] = p;
        }
        f.Game.Command("release 1");
        Assert.InRange(grunts.Count, 1, throws - 1);
        foreach (var line in grunts.Values.GroupBy(p => p.eventName))
            Assert.All(line.Zip(line.Skip(1)), p => Assert.True(p.Second.startTime - p.First.startTime >= 4f));
    }

    // A miss into a wall stops there; a closed M1 gate holds the throw; a pause restarts the round.
    [Fact]
    public void KunaiMissStopsAtTheWallAndTheGateHoldsTheThrow()
    {
        var me = f.Game.Restart();
        var before = Named("ShikamaruKunai");
        f.Game.Command("aim 0 5 29.5");      // the stage wall's face
        f.Game.Command("press 1");
        f.Game.Step(0.5f);
        var k = Named("ShikamaruKunai").Except(before).Single();
        Assert.Equal(29.5f, k.transform.position.z, 0.1f);

        M1Gate.Set(me, Time.fixedTime + 1f);
        f.Game.Command("press 1");
        Assert.IsNotType<KunaiThrow>(Weapon(me));
        f.Game.Step(1f);
        f.Game.Command("press 1");
        Assert.Equal(0, Assert.IsType<KunaiThrow>(Weapon(me)).step);
    }

    // Job 3: the BombEvery-th hit sticks a bomb (buff, stick effect, card over the target); the fuse
    // blasts after BombSeconds for BombDamage x damage in BombRadius; the blast effect has its
    // origin and scale and goes away after its life.
    [Fact]
    public void ThirdHitSticksABombThatBlastsAfterItsFuse()
    {
        var me = f.Game.Restart();
        NoCrit(me);
        var titan = Spawn("Titan", 0, 16);
        var lem = Spawn("Lemurian", 3, 16);
        var fx = new List<(GameObject go, EffectData d, Vector3 core)>();
        System.Action<GameObject, EffectData> on = (g, d) => fx.Add((g, d, titan.corePosition));
        EffectManager.onEffectSpawned += on;
        try
        {
            for (int i = 0; i < Tuning.BombEvery.Value; i++)
            {
                Assert.False(titan.HasBuff(ShikaBuffs.Bombed));
                Throw(me, titan);
            }
            Assert.True(titan.HasBuff(ShikaBuffs.Bombed));
            Assert.Contains(fx, e => e.go.name.StartsWith("ShikamaruBombStick") && e.d.rootObject == titan.gameObject);
            f.Game.Step(0.1f);
            var card = Named("ShikamaruPaperBomb").Single();
            Assert.InRange(Vector3.Distance(card.transform.position, titan.corePosition), 0f, titan.radius + 2f);

            f.Game.Step(Tuning.BombSeconds.Value - 0.45f);   // stuck at most 0.4 s ago
            Assert.True(titan.HasBuff(ShikaBuffs.Bombed));
            float t = Hp(titan), l = Hp(lem), dmg = me.damage * Tuning.BombDamage.Value;
            f.Game.Step(0.5f);
            Assert.False(titan.HasBuff(ShikaBuffs.Bombed));
            Assert.Equal(t - dmg, Hp(titan), 1f);
            Assert.Equal(l - dmg, Hp(lem), 1f);
            var blast = fx.Single(e => e.go.name.StartsWith("ShikamaruBombBlast"));
            Assert.Equal(Tuning.BombRadius.Value, blast.d.scale);
            Assert.Equal(blast.core, blast.d.origin);
            f.Game.Step(1.5f);
            Assert.True(blast.go);
            Assert.False(card);
            f.Game.Step(0.5f);
            Assert.False(blast.go);
        }
        finally { EffectManager.onEffectSpawned -= on; }
    }

    // A bomb goes off at once when its target dies (a neighbour takes BombDamage); the detonation
    // entry (Sewing, Neck Binding) sets a stuck bomb off on the next step, once.
    [Fact]
    public void BombGoesOffOnDeathAndOnSignal()
    {
        var me = f.Game.Restart();
        NoCrit(me);
        var lem = Spawn("Lemurian", 0, 12);
        var titan = Spawn("Titan", 0, 18);
        float dmg = me.damage * Tuning.BombDamage.Value;
        for (int i = 0; i < Tuning.BombEvery.Value; i++) Throw(me, lem);
        Assert.True(lem.HasBuff(ShikaBuffs.Bombed));
        float t = Hp(titan);
        Throw(me, lem);
        Assert.False(lem.healthComponent.alive);
        Assert.Equal(t - dmg, Hp(titan), 1f);

        Assert.False(PaperBombTag.Detonate(me, titan));
        PaperBombTag.Stick(me, titan);
        Assert.True(PaperBombTag.Detonate(me, titan));
        Assert.False(PaperBombTag.Detonate(me, titan));
        t = Hp(titan);
        f.Game.Command("wait 0.05");
        Assert.False(titan.HasBuff(ShikaBuffs.Bombed));
        Assert.Equal(t - dmg, Hp(titan), 0.5f);
    }
}
