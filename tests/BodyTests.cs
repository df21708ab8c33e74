using System;
using System.Collections.Generic;
using System.Linq;
using RoR2;
using RoR2.CharacterAI;
using ShikamaruMod;
using UnityEngine;
using Xunit;

[Collection("game")]
public class BodyTests
{
    readonly GameFixture f;
    public BodyTests(GameFixture f) { this.f = f; }

    static string State(CharacterBody b, string machine) => EntityStateMachine.FindByCustomName(b.gameObject, machine).state?.GetType().Name;

    // Job 10: running into a wall attaches, climbs at WallSpeed; a jump pushes off the wall and he lands.
    [Fact]
    public void WallRunClimbsAtWallSpeedAndJumpPushesOff()
    {
        var me = f.Game.Restart();
        var wall = me.GetComponent<WallRun>();
        f.Game.Command("box 0 5 4 20 10 1");   // face at z = 3.5, top at y = 10
        f.Game.Command("move 0 1");
        f.Game.Command("wait 1");
        Assert.True(wall.ViewRunning);
        Assert.Equal(Vector3.back, wall.ViewNormal);
        Assert.Equal(Tuning.WallSpeed.Value * me.moveSpeed / me.baseMoveSpeed, me.characterMotor.velocity.y, 2);
        Assert.True(me.transform.position.y > 3f);
        var vis = CharVisual.Find(me);   // the run clip, the figure laid on the wall
        Assert.Equal("run1", vis.Current);
        Assert.True(Vector3.Dot(vis.Presentation.up, Vector3.back) > 0.95f);
        f.Game.Command("move 0 0");
        f.Game.Command("wait 0.1");
        Assert.True(wall.ViewStanding);
        Assert.Equal("nut0", vis.Current);
        f.Game.Command("jump");
        Assert.False(wall.ViewRunning);
        Assert.True(me.characterMotor.velocity.z < -5f && me.characterMotor.velocity.y > 5f);
        f.Game.Command("wait 2");
        Assert.True(me.characterMotor.isGrounded);
        Assert.True(me.transform.position.y < 1.5f);
    }

    // Job 10 rule: Shadow Possession is cast from the wall; he stays on it and catches.
    [Fact]
    public void PossessionCastFromWall()
    {
        var me = f.Game.Restart();
        var wall = me.GetComponent<WallRun>();
        f.Game.Command("box 0 5 4 20 10 1");
        f.Game.Command("move 0 1");
        f.Game.Command("wait 1");
        f.Game.Command("move 0 0");
        f.Game.Command("spawn Lemurian 5 0 -3");
        var lem = CharacterBody.readOnlyInstancesList.Single(b => b != me);
        f.Game.Command("aim 5 0 -3");
        f.Game.Command("hold 2");
        f.Game.Command("wait 0.8");
        Assert.Equal("PossessionStance", State(me, "Weapon"));
        Assert.True(wall.ViewRunning);
        Assert.True(lem.HasBuff(ShikaBuffs.Possessed));
        f.Game.Command("release 2");
    }

    // Job 15: at zero HP the death state runs, the death voice plays, and the ragdoll falls to the ground.
    [Fact]
    public void DeathRunsDeathStateVoiceAndRagdollFalls()
    {
        var me = f.Game.Restart();
        var pelvis = CharVisual.Find(me).Bone("pelvis");
        f.Game.Command("jump");
        f.Game.Command("wait 0.25");
        float top = pelvis.position.y;
        Assert.True(top > 2.5f);
        me.healthComponent.TakeDamage(new DamageInfo { damage = 10000f, position = me.corePosition });
        f.Game.Command("wait 0.05");
        Assert.Equal("ShikamaruDeath", State(me, "Body"));
        Assert.Contains(AkSoundEngine.Playing, p => p.eventName == "Play_Shikamaru_V_Death" && p.target == me.gameObject);
        var rb = pelvis.GetComponent<Rigidbody>();
        Assert.NotNull(rb);
        Assert.False(pelvis.IsChildOf(me.transform));
        f.Game.Command("wait 1.5");
        Assert.True(pelvis.position.y < top - 2f && pelvis.position.y > 0f);
        Assert.True(rb.velocity.magnitude < 0.5f);
        UnityEngine.Object.Destroy(pelvis.root.gameObject);   // leave the next test a live player and no corpse
        f.Game.Restart();
    }

    // Job 16: the mod's monster master spawns an enemy Shikamaru with all the mod's parts; the plain AI
    // presses its skills and its Shadow Sewing hits the player for SewHits x SewDamage.
    [Fact]
    public void AiMasterSpawnsEnemyShikamaruWhoseSkillsHitThePlayer()
    {
        var me = f.Game.Restart();
        var hits = new List<DamageReport>();
        Action<DamageReport> on = r => hits.Add(r);
        GlobalEventManager.onServerDamageDealt += on;
        try
        {
            f.Game.Command("spawn Shikamaru 0 0 12");
            var ai = CharacterBody.readOnlyInstancesList.Single(b => b != me);
            Assert.Equal(TeamIndex.Monster, ai.teamComponent.teamIndex);
            Assert.Equal(me.bodyIndex, ai.bodyIndex);
            Assert.Equal(Plugin.Master.name + "(Clone)", ai.master.name);
            Assert.NotNull(ai.master.GetComponent<BaseAI>());
            Assert.True(ai.GetComponent<WallRun>() && ai.GetComponent<Possession>() && ai.GetComponent<ShadowPassive>() && CharVisual.Find(ai));
            f.Game.Command("wait 2");
            var sew = hits.Where(r => r.attackerBody == ai && r.victimBody == me).ToList();
            Assert.Equal(Tuning.SewHits.Value, sew.Count);
            Assert.All(sew, r => Assert.Equal(Tuning.SewDamage.Value * ai.damage * (r.damageInfo.crit ? 2f : 1f), r.damageDealt, 2));
        }
        finally { GlobalEventManager.onServerDamageDealt -= on; }
    }
}
