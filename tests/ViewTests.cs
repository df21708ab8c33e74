using System.Linq;
using RoR2;
using ShikamaruMod;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

[Collection("game")]
public class ViewTests
{
    readonly GameFixture f;
    public ViewTests(GameFixture f) { this.f = f; }

    static GameObject Find(string name) => Host.SceneObjects().First(g => g && g.name == name);
    static Image Img(string name) => Find("ShikamaruHud").transform.Find(name).GetComponent<Image>();
    static T State<T>(CharacterBody b) where T : class => EntityStateMachine.FindByCustomName(b.gameObject, "Weapon").state as T;

    // Job 11: the possession stance tilts the camera onto the caught spot with its own FOV and lets
    // go after release; the choke then narrows the FOV and pulls the boom in.
    [Fact]
    public void StanceAndChokeMoveTheCamera()
    {
        var me = f.Game.Restart();
        var rig = f.Game.Rig;
        var ctp = me.GetComponent<CameraTargetParams>();
        f.Game.Command("spawn Lemurian 4 0 10");
        f.Game.Command("aim 4 1 10");
        f.Game.Command("wait 0.2");
        float pitch0 = rig.currentCameraState.rotation.eulerAngles.x;
        Assert.Equal(60f, rig.sceneCam.fieldOfView, 1);

        f.Game.Command("hold 2");
        f.Game.Command("wait 0.5");
        Assert.True(TacticalCamera.IsOn(me));
        Assert.Equal(TacticalCamera.Fov, rig.sceneCam.fieldOfView, 1);
        var cam = rig.sceneCam.transform;
        Assert.InRange(cam.eulerAngles.x, pitch0 + 20f, TacticalCamera.MaxPitch);
        // The view's centre lands on the caught enemy's spot.
        var look = cam.position + cam.forward * (-cam.position.y / cam.forward.y);
        Assert.InRange(Vector3.Distance(look, new Vector3(4f, 0f, 10f)), 0f, 3f);

        f.Game.Command("release 2");
        f.Game.Command("wait 0.6");
        Assert.False(TacticalCamera.IsOn(me));
        Assert.Equal(0, ctp.overrideCount);
        Assert.Equal(60f, rig.sceneCam.fieldOfView, 1);
        Assert.Equal(pitch0, rig.currentCameraState.rotation.eulerAngles.x, 1);

        f.Game.Command("hold 4");
        f.Game.Command("wait 1.5");
        Assert.NotNull(State<ShadowChoke>(me));
        Assert.InRange(rig.sceneCam.fieldOfView, 60f - ChokeCam.Fov, 59f);
        Assert.InRange(ctp.currentCameraParamsData.idealLocalCameraPos.value.magnitude, 10f * (1f - ChokeCam.Pull), 9.9f);
        f.Game.Command("release 4");
    }

    // The Raycast hook: Sewing from a wall lets the camera pass through the wall behind the player
    // (instead of being stopped at its face) and the near clip cuts the wall away.
    [Fact]
    public void WallHoldSeesThroughTheWall()
    {
        f.Game.Restart();
        var rig = f.Game.Rig;
        f.Game.Command("box 0 5 4 20 10 1");   // face at z = 3.5
        f.Game.Command("aim 0 2 10");
        f.Game.Command("move 0 1");
        f.Game.Command("wait 0.8");
        f.Game.Command("aim 0 5 -20");
        f.Game.Command("wait 0.1");
        Assert.InRange(rig.sceneCam.transform.position.z, 0f, 3.5f);
        f.Game.Command("press 4");
        f.Game.Command("wait 0.3");
        Assert.True(f.Game.Player.GetComponent<WallRun>().ViewRunning);
        Assert.True(rig.sceneCam.transform.position.z > 4.5f);
        Assert.True(rig.sceneCam.nearClipPlane > 1f);
        f.Game.Command("move 0 0");
    }

    // Job 12: the ring follows the stance's range and the choke's squeeze, the dots count the
    // possessed, the node board draws while the camera holds, the pip shows in shade, and the
    // magazine notice appears on the HUD.
    [Fact]
    public void HudFollowsPlay()
    {
        var me = f.Game.Restart();
        var board = Find("ShikamaruNodeBoard").GetComponent<MeshRenderer>();
        f.Game.Command("spawn Lemurian 4 0 10");
        f.Game.Command("aim 4 1 10");
        f.Game.Command("wait 0.2");
        Assert.False(Img("Ring").enabled);
        Assert.False(board.enabled);

        f.Game.Command("hold 2");
        f.Game.Command("wait 0.5");
        var stance = State<PossessionStance>(me);
        Assert.True(Img("Ring").enabled && Img("Back").enabled);
        Assert.Equal(stance.Length01, Img("Ring").fillAmount, 2);
        Assert.True(Img("Dot0").enabled);
        Assert.False(Img("Dot1").enabled);
        Assert.True(board.enabled);

        f.Game.Command("release 2");
        f.Game.Command("hold 4");
        f.Game.Command("wait 1");
        var choke = State<ShadowChoke>(me);
        Assert.InRange(Img("Ring").fillAmount, 0.1f, 0.9f);
        Assert.Equal(choke.Squeeze, Img("Ring").fillAmount, 2);
        Assert.True(Img("Ring").color.g < 0.66f);
        f.Game.Command("release 4");
        f.Game.Command("wait 0.5");
        Assert.False(Img("Ring").enabled || Img("Dot0").enabled);

        // The notice shows once a run: a fresh run, so an earlier magazine elsewhere does not count.
        Object.Destroy(Run.instance.gameObject);
        Run.Begin();
        var mag = RoR2Content.Items.SecondarySkillMagazine;
        me.inventory.GiveItem(mag);
        try
        {
            f.Game.Command("wait 0.5");
            var notice = Find("HUD").transform.Find("MainContainer/ShikamaruMagNotice");
            Assert.Equal(MagNotice.TitleText, notice.Find("Title").GetComponent<TMPro.TMP_Text>().text);
            Assert.Equal(1f, notice.GetComponent<CanvasGroup>().alpha, 2);
        }
        finally { me.inventory.RemoveItem(mag.itemIndex); }

        Assert.False(Img("Pip").enabled);
        f.Game.Command("box 1.7 4 -2.9 6 0.5 6");  // its shadow falls on the origin
        f.Game.Command("wait 0.5");
        Assert.True(me.HasBuff(ShikaBuffs.Shade));
        Assert.True(Img("Pip").enabled && Img("PipEdge").enabled);
    }
}
