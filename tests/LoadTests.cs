using System.IO;
using System.Linq;
using RoR2;
using RoR2.Skills;
using ShikamaruMod;
using Xunit;

[Collection("game")]
public class LoadTests
{
    readonly GameFixture f;
    public LoadTests(GameFixture f) { this.f = f; }

    // Job 1: Plugin.Awake binds the config, loads media and sounds, registers all content, and logs with real counts.
    [Fact]
    public void PluginRegistersItsContentAndLogsRealCounts()
    {
        Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex(Plugin.Body));
        Assert.NotEqual(SurvivorIndex.None, SurvivorCatalog.FindSurvivorIndex("Shikamaru"));
        Assert.NotNull(MasterCatalog.FindMasterPrefab(Plugin.Master.name));
        Assert.All(Plugin.Skills, s => Assert.True(SkillCatalog.FindSkillIndex(s) >= 0));
        Assert.All(Plugin.Buffs, b => Assert.Equal(b, BuffCatalog.GetBuffDef(BuffCatalog.FindBuffIndex(b.name))));
        Assert.All(Plugin.StateTypes, t => Assert.True(EntityStateCatalog.GetStateIndex(t) >= 0));
        Assert.NotEmpty(Fx.Effects);
        Assert.All(Fx.Effects, e => Assert.NotEqual(EffectIndex.Invalid, EffectCatalog.FindEffectIndexFromPrefab(e.prefab)));
        Assert.Contains(f.Logs, l => l.StartsWith("SHIKAMARU_MEDIA models=S2,S1,Props"));
        Assert.Contains(f.Logs, l => l.StartsWith("SHIKAMARU_BUILD " + Plugin.Version));
        Assert.Contains(f.Logs, l => l.StartsWith("SHIKAMARU_PREWARM methods=") && !l.StartsWith("SHIKAMARU_PREWARM methods=0 "));
        string ready = f.Logs.Single(l => l.StartsWith("SHIKAMARU_READY"));
        Assert.Equal("SHIKAMARU_READY body=" + (int)BodyCatalog.FindBodyIndex(Plugin.Body) + " skills=" + Plugin.Skills.Count
            + " survivor=" + (int)SurvivorCatalog.FindSurvivorIndex("Shikamaru") + " skins=2", ready);
        Assert.Equal("Shikamaru Nara", Language.GetString("SHIKAMARU_NAME"));
        Assert.True(File.Exists(Path.Combine(BepInEx.Paths.ConfigPath, Plugin.Id + ".cfg")));
        // The player's body is the registered survivor, running the mod's main state.
        Assert.Equal(BodyCatalog.FindBodyIndex(Plugin.Body), f.Game.Player.bodyIndex);
        Assert.IsType<ShikamaruMain>(EntityStateMachine.FindByCustomName(f.Game.Player.gameObject, "Body").state);
    }

    // Tuning reads values edited in the .cfg back, clamping the wall-run entries to their ranges.
    [Fact]
    public void EditedConfigIsReadBackAndClamped()
    {
        string path = Path.Combine(Path.GetTempPath(), "shikamaru-" + System.Guid.NewGuid() + ".cfg");
        File.WriteAllText(path, "[Wall Run]\nSpeed at base movement = 40\nMinimum travel angle = -20\n\n[Body]\nBase health = 150\n");
        try
        {
            Tuning.Bind(new BepInEx.Configuration.ConfigFile(path, true));
            Assert.Equal(25f, Tuning.WallSpeed.Value);
            Assert.Equal(-20f, Tuning.WallMinimumAngle.Value);
            Assert.Equal(150f, Tuning.BaseHealth.Value);
        }
        finally
        {
            Tuning.Bind(Plugin.Instance.Config);
            File.Delete(path);
        }
    }

    // The host answers a harmless mistake in one line and goes on: an unknown language keeps the
    // chosen one, a missing variant changes nothing, and input commands without a body are refused.
    [Fact]
    public void HostRefusesHarmlessMistakesAndGoesOn()
    {
        var me = f.Game.Restart();
        f.Game.Command("lang en");
        Assert.True(f.Game.Command("lang fr") && f.Game.Command("loadout voice 2"));
        Assert.Equal(VoiceLoadout.Lang.English, VoiceLoadout.Get(me));
        f.Game.Command("lang jp");
        UnityEngine.Object.Destroy(me.gameObject);
        f.Game.Step(0.05f);
        Assert.All(new[] { "press 1", "hold 2", "release 2", "aim 0 0 5", "move 1 0", "jump" }, c => Assert.True(f.Game.Command(c)));
        f.Game.Restart();
    }
}
