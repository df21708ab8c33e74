// Stand-in for the game's camera rig: CameraRigController follows its target body, asking its
// camera mode for the view each LateUpdate (behind the body along its aim, from the body's
// CameraTargetParams) and placing the scene camera there; Raycast runs
// On.RoR2.CameraRigController.Raycast's hook chain. RoR2.CameraModes holds the player camera mode.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using HG;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public class CameraRigController : MonoBehaviour
    {
        static readonly List<CameraRigController> instances = new List<CameraRigController>();
        public static readonly ReadOnlyCollection<CameraRigController> readOnlyInstancesList = instances.AsReadOnly();

        public Camera sceneCam;
        public float baseFov = 60f;
        [NonSerialized] public CameraState currentCameraState;
        [NonSerialized] public HurtBox lastCrosshairHurtBox;
        [NonSerialized] public Vector3 crosshairWorldPosition;
        [NonSerialized] public LocalUser localUserViewer;
        [NonSerialized] public UI.HUD hud;

        [NonSerialized] GameObject _target;
        [NonSerialized] CameraModeBase _cameraMode;

        public CharacterBody targetBody { get; private set; }
        public CameraTargetParams targetParams { get; private set; }

        public GameObject target
        {
            get => _target;
            set
            {
                if (_target == value) return;
                _target = value;
                targetBody = value ? value.GetComponent<CharacterBody>() : null;
                targetParams = value ? value.GetComponent<CameraTargetParams>() : null;
                if (_cameraMode != null) _cameraMode.OnTargetChanged(this);
                if (hud) hud.OnTargetChanged();
            }
        }

        public CameraModeBase cameraMode
        {
            get => _cameraMode;
            set
            {
                if (_cameraMode == value) return;
                _cameraMode?.OnUninstall(this);
                _cameraMode = value;
                _cameraMode?.OnInstall(this);
            }
        }

        void Awake()
        {
            if (_cameraMode == null) cameraMode = CameraModePlayerBasic.playerBasic;
            currentCameraState = new CameraState { position = transform.position, rotation = transform.rotation, fov = baseFov };
        }

        void OnEnable() { instances.Add(this); }
        void OnDisable() { instances.Remove(this); }
        void OnDestroy() { cameraMode = null; }

        void LateUpdate()
        {
            // A destroyed target leaves the camera where it is.
            if (_target == null || !_target) { if (!ReferenceEquals(_target, null)) target = null; }
            if (_cameraMode == null || !_target) return;
            currentCameraState = _cameraMode.Update(this, currentCameraState);
            transform.SetPositionAndRotation(currentCameraState.position, currentCameraState.rotation);
            if (sceneCam)
            {
                sceneCam.transform.SetPositionAndRotation(currentCameraState.position, currentCameraState.rotation);
                sceneCam.fieldOfView = currentCameraState.fov;
            }
            UpdateCrosshair();
        }

        // What the centre of the view looks at: the nearest world or hurt box hit that is not the target's own.
        void UpdateCrosshair()
        {
            Vector3 from = currentCameraState.position, dir = currentCameraState.rotation * Vector3.forward;
            int mask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;
            RaycastHit[] hits = Physics.RaycastAll(new Ray(from, dir), 1000f, mask, QueryTriggerInteraction.Ignore);
            Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));
            lastCrosshairHurtBox = null;
            crosshairWorldPosition = from + dir * 1000f;
            foreach (RaycastHit h in hits)
            {
                if (!h.collider || (_target && h.collider.transform.IsChildOf(_target.transform))) continue;
                HurtBox hb = h.collider.GetComponent<HurtBox>();
                if (hb && targetBody && hb.healthComponent && hb.healthComponent == targetBody.healthComponent) continue;
                lastCrosshairHurtBox = hb;
                crosshairWorldPosition = h.point;
                break;
            }
        }

        /// <summary>How far the camera may sit from ray.origin along ray.direction, up to maxDistance, kept wallCushion off walls.</summary>
        public float Raycast(Ray ray, float maxDistance, float wallCushion)
        {
            return global::On.RoR2.CameraRigController.RunRaycast(this, ray, maxDistance, wallCushion,
                (self, r, max, cushion) => self.RaycastBody(r, max, cushion));
        }

        float RaycastBody(Ray ray, float maxDistance, float wallCushion)
        {
            if (Physics.Raycast(ray, out RaycastHit hit, maxDistance + wallCushion, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                return Mathf.Clamp(hit.distance - wallCushion, 0f, maxDistance);
            return maxDistance;
        }

        /// <summary>
        /// Host entry: a camera rig ("CameraRig" with a child "Scene Camera") that views the local
        /// user's body, and its HUD.
        /// </summary>
        public static CameraRigController Create(LocalUser viewer, GameObject targetBody)
        {
            var go = new GameObject("CameraRig");
            var camGo = new GameObject("Scene Camera");
            camGo.transform.SetParent(go.transform, false);
            Camera cam = camGo.AddComponent<Camera>();
            camGo.AddComponent<SceneCamera>();
            cam.fieldOfView = 60f;
            camGo.tag = "MainCamera";
            CameraRigController rig = go.AddComponent<CameraRigController>();
            rig.sceneCam = cam;
            rig.localUserViewer = viewer;
            rig.hud = UI.HUD.Create(rig);
            rig.target = targetBody;
            return rig;
        }
    }
}

namespace RoR2.CameraModes
{
    /// <summary>A way of placing the camera; keeps one instance-data object per rig that uses it.</summary>
    public abstract class CameraModeBase
    {
        private readonly Dictionary<UnityObjectWrapperKey<CameraRigController>, object> camToRawInstanceData
            = new Dictionary<UnityObjectWrapperKey<CameraRigController>, object>();

        protected abstract object CreateInstanceData(CameraRigController rig);
        protected abstract CameraState UpdateInternal(CameraRigController rig, object instanceData, CameraState previous);

        internal void OnInstall(CameraRigController rig) { camToRawInstanceData[new UnityObjectWrapperKey<CameraRigController>(rig)] = CreateInstanceData(rig); }
        internal void OnUninstall(CameraRigController rig) { camToRawInstanceData.Remove(new UnityObjectWrapperKey<CameraRigController>(rig)); }
        internal virtual void OnTargetChanged(CameraRigController rig) { OnInstall(rig); }

        internal CameraState Update(CameraRigController rig, CameraState previous)
        {
            var key = new UnityObjectWrapperKey<CameraRigController>(rig);
            if (!camToRawInstanceData.TryGetValue(key, out object data)) camToRawInstanceData[key] = data = CreateInstanceData(rig);
            return UpdateInternal(rig, data, previous);
        }
    }

    /// <summary>The survivor camera: behind the body along its aim, from its camera parameters.</summary>
    public class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();

        public class InstanceData
        {
            public float currentCameraDistance = -1f;
            public float cameraDistanceVelocity;
        }

        protected override object CreateInstanceData(CameraRigController rig) => new InstanceData();

        protected override CameraState UpdateInternal(CameraRigController rig, object instanceData, CameraState previous)
        {
            var inst = (InstanceData)instanceData;
            CharacterBody body = rig.targetBody;
            CameraTargetParams ctp = rig.targetParams;
            CharacterCameraParamsData data = ctp ? ctp.currentCameraParamsData : CharacterCameraParamsData.basic;

            // The view follows the body's aim, plus the camera's recoil (which the game adds on top).
            Vector3 aim = body && body.inputBank ? body.inputBank.aimDirection : previous.rotation * Vector3.forward;
            if (aim.sqrMagnitude < 1e-6f) aim = rig.target.transform.forward;
            aim.Normalize();
            float yaw = Mathf.Atan2(aim.x, aim.z) * Mathf.Rad2Deg;
            float pitch = -Mathf.Asin(Mathf.Clamp(aim.y, -1f, 1f)) * Mathf.Rad2Deg;
            pitch = Mathf.Clamp(pitch, data.minPitch.value, data.maxPitch.value);
            if (ctp)
            {
                pitch += ctp.recoil.y;
                yaw += ctp.recoil.x;
            }
            Quaternion rot = Quaternion.Euler(pitch, yaw, 0f);

            Transform pivotT = ctp && ctp.cameraPivotTransform ? ctp.cameraPivotTransform : rig.target.transform;
            Vector3 pivot = pivotT.position + Vector3.up * data.pivotVerticalOffset.value;
            Vector3 offset = rot * data.idealLocalCameraPos.value;
            float ideal = offset.magnitude;
            Vector3 dir = ideal > 1e-4f ? offset / ideal : rot * Vector3.back;
            float allowed = rig.Raycast(new Ray(pivot, dir), ideal, data.wallCushion.value);
            // Pulled in at once by walls, eased back out when free.
            if (inst.currentCameraDistance < 0f || allowed < inst.currentCameraDistance) { inst.currentCameraDistance = allowed; inst.cameraDistanceVelocity = 0f; }
            else inst.currentCameraDistance = CameraTargetParams.SmoothDamp(inst.currentCameraDistance, allowed, ref inst.cameraDistanceVelocity, 0.5f, Time.deltaTime);

            Vector3 pos = pivot + dir * inst.currentCameraDistance;
            pos += ShakeEmitter.ComputeTotalShakeAtPoint(pos);
            float fov = Mathf.Lerp(rig.baseFov, data.fov.value, data.fov.alpha);
            return new CameraState { position = pos, rotation = rot, fov = fov };
        }
    }
}
