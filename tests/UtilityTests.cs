using System.Linq;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using Xunit;

[Collection("game")]
public class UtilityTests
{
    readonly GameFixture f;
    public UtilityTests(GameFixture f) { this.f = f; }

    static CharacterBody Enemy(CharacterBody me) => CharacterBody.readOnlyInstancesList.Single(b => b != me);

    static bool Hit(CharacterBody b)
    {
        var di = new DamageInfo { damage = 30f, position = b.corePosition };
        b.healthComponent.TakeDamage(di);
        return !di.rejected;
    }

    // Job 5: the backflip is untouchable for FlipIframes; the parachute's moving shadow zone links
    // the enemy under it, so Shadow Possession catches it; zone and chute end after ChuteSeconds.
    [Fact]
    public void KunaiParachuteFlipsUntouchableAndItsZoneLinksEnemiesForPossession()
    {
        var me = f.Game.Restart();
        f.Game.Command("loadout utility 0");
        f.Game.Command("spawn Lemurian -1 0 9");
        var foe = Enemy(me);
        f.Game.Command("aim 0 1 10");
        f.Game.Command("press 3");
        f.Game.Command("wait 0.1");
        Assert.IsType<ChuteFlip>(EntityStateMachine.FindByCustomName(me.gameObject, "Body").state);
        Assert.True(me.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        Assert.False(Hit(me));
        Assert.Equal(me.maxHealth, me.healthComponent.combinedHealth);
        f.Game.Step(Tuning.FlipIframes.Value);
        Assert.True(Hit(me));                          // the invulnerability has run out
        Assert.True(me.transform.position.z < -2f);    // he leapt back, away from the aim

        f.Game.Command("wait 1");                      // the canopy is open over the enemy
        var zone = Assert.Single(ShadowEnvironment.Zones);
        Assert.IsType<KunaiParachute>(zone.owner);
        Assert.Equal(Tuning.ChuteRadius.Value, zone.radius, 2);
        Assert.Equal(ShadeKind.Zone, ShadowEnvironment.At(foe.footPosition));
        f.Game.Command("hold 2");
        f.Game.Command("wait 0.5");
        f.Game.Command("release 2");
        Assert.True(foe.HasBuff(ShikaBuffs.Possessed));

        f.Game.Step(Tuning.ChuteSeconds.Value);        // the chute lands and is gone, with its zone
        Assert.Empty(ShadowEnvironment.Zones);
        Assert.DoesNotContain(Host.SceneObjects(), o => o && o.activeInHierarchy && o.GetComponent<KunaiParachute>());
    }

    // Job 6: the Flash Bomb variant flips and pops a low light whose range stretches the enemy's
    // shadow away from it (FlashStretch long, FlashWidth wide) for FlashSeconds.
    [Fact]
    public void FlashBombStretchesNearbyEnemyShadowsForFlashSeconds()
    {
        var me = f.Game.Restart();
        try
        {
            f.Game.Command("loadout utility 1");
            f.Game.Command("spawn Lemurian 0 0 14");
            var foe = Enemy(me);
            f.Game.Command("aim 0 1 10");
            f.Game.Command("press 3");
            f.Game.Command("wait 0.1");
            Assert.IsType<FlashFlip>(EntityStateMachine.FindByCustomName(me.gameObject, "Body").state);
            Assert.True(me.HasBuff(RoR2Content.Buffs.HiddenInvincibility));

            f.Game.Command("wait 0.6");                // past the fuse: the flash has popped
            var light = Assert.Single(ShadowEnvironment.LowLights);
            Assert.True(ShadowEnvironment.NodeOf(foe, out var n));
            Assert.True(n.flash);
            Assert.Equal(Tuning.FlashStretch.Value, n.length);
            Assert.True(n.radius >= Tuning.FlashWidth.Value);
            var away = foe.footPosition - light.position; away.y = 0f;
            Assert.True(Vector3.Dot(n.dir, away.normalized) > 0.99f);
            Assert.Contains(Host.SceneObjects(), o => o && o.name == "ShikamaruStretchedShadows");

            f.Game.Step(Tuning.FlashSeconds.Value);    // the light burns out
            Assert.Empty(ShadowEnvironment.LowLights);
            Assert.True(ShadowEnvironment.NodeOf(foe, out n));
            Assert.False(n.flash);
        }
        finally { f.Game.Command("loadout utility 0"); }
    }
}
