// Stand-in for the game's HUD (RoR2.UI): a screen-space Canvas with RectTransforms
// (the HUD root, its main container and main UI panel) that follows a camera rig's target;
// HGTextMeshProUGUI is the game's text component; BoolConVar is a console setting.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.UI;

namespace RoR2.ConVar
{
    public class BoolConVar
    {
        public bool value;
        /// <summary>
        /// The name is dropped in this stub, so nothing can find this setting by name, and it keeps
        /// its default until code writes value. The game's console variables keep their names and
        /// can be set from the console.
        /// </summary>
        public BoolConVar(string name, bool defaultValue) { value = defaultValue; }
    }
}

namespace RoR2.UI
{
    public class HGTextMeshProUGUI : TMPro.TextMeshProUGUI
    {
    }

    public class HUD : MonoBehaviour
    {
        static readonly List<HUD> instances = new List<HUD>();
        public static readonly ReadOnlyCollection<HUD> readOnlyInstanceList = instances.AsReadOnly();
        public static ConVar.BoolConVar cvHudEnable = new ConVar.BoolConVar("hud_enable", true);
        public static event Action<HUD> onHudTargetChangedGlobal;

        public GameObject mainContainer;
        public GameObject mainUIPanel;
        [NonSerialized] public CameraRigController cameraRigController;

        public Canvas canvas => GetComponent<Canvas>();
        public LocalUser localUserViewer => cameraRigController ? cameraRigController.localUserViewer : null;
        public GameObject targetBodyObject => cameraRigController ? cameraRigController.target : null;

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }

        internal void OnTargetChanged() { onHudTargetChangedGlobal?.Invoke(this); }

        static RectTransform Panel(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.layer = LayerIndex.ui.intVal;
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Host entry (CameraRigController.Create calls it): "HUD" (Canvas, CanvasScaler 1920x1080)
        /// > "MainContainer" > "MainUIArea", with a level label made of the game's text component.
        /// </summary>
        public static HUD Create(CameraRigController rig)
        {
            var go = new GameObject("HUD", typeof(RectTransform));
            go.layer = LayerIndex.ui.intVal;
            var root = (RectTransform)go.transform;
            root.sizeDelta = new Vector2(1920f, 1080f);
            Canvas c = go.AddComponent<Canvas>();
            c.renderMode = RenderMode.ScreenSpaceOverlay;
            CanvasScaler s = go.AddComponent<CanvasScaler>();
            s.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            s.referenceResolution = new Vector2(1920f, 1080f);
            s.matchWidthOrHeight = 0.5f;
            RectTransform main = Panel("MainContainer", root);
            RectTransform area = Panel("MainUIArea", main);
            RectTransform label = Panel("LevelLabel", area);
            label.anchorMin = label.anchorMax = new Vector2(0f, 0f);
            label.sizeDelta = new Vector2(200f, 30f);
            label.anchoredPosition = new Vector2(120f, 40f);
            HGTextMeshProUGUI text = label.gameObject.AddComponent<HGTextMeshProUGUI>();
            text.text = "Lv. 1";
            HUD hud = go.AddComponent<HUD>();
            hud.mainContainer = main.gameObject;
            hud.mainUIPanel = area.gameObject;
            hud.cameraRigController = rig;
            return hud;
        }

        void Update()
        {
            // The level label follows the viewed body.
            GameObject t = targetBodyObject;
            CharacterBody b = t ? t.GetComponent<CharacterBody>() : null;
            HGTextMeshProUGUI label = mainUIPanel ? mainUIPanel.GetComponentInChildren<HGTextMeshProUGUI>(true) : null;
            if (label && b) label.text = "Lv. " + Mathf.FloorToInt(b.level);
        }
    }
}
