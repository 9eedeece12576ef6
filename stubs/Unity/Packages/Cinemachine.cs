// Stand-in for Cinemachine 3 (Unity.Cinemachine): cameras hold their settings; the brain snaps its camera to the live one each LateUpdate (no damping).
using System;
using Unity.Cinemachine.TargetTracking;
using UnityEngine;

namespace Unity.Cinemachine.TargetTracking
{
    public enum BindingMode { LockToTargetOnAssign, LockToTargetWithWorldUp, LockToTargetNoRoll, LockToTarget, WorldSpace, LazyFollow }
    public enum AngularDampingMode { Euler, Quaternion }

    [Serializable]
    public struct TrackerSettings
    {
        public BindingMode BindingMode;
        public Vector3 PositionDamping;
        public AngularDampingMode AngularDampingMode;
        public Vector3 RotationDamping;
        public float QuaternionDamping;

        public static TrackerSettings Default => new TrackerSettings
        {
            BindingMode = BindingMode.WorldSpace, PositionDamping = Vector3.one, AngularDampingMode = AngularDampingMode.Euler,
            RotationDamping = Vector3.one, QuaternionDamping = 1f
        };
    }
}

namespace Unity.Cinemachine
{
    [Serializable]
    public struct PrioritySettings
    {
        public bool Enabled;
        public int m_Value;
        public int Value { get => Enabled ? m_Value : 0; set { m_Value = value; Enabled = value != 0; } }
    }

    [Serializable]
    public struct CameraTarget
    {
        public Transform TrackingTarget;
        public Transform LookAtTarget;
        public bool CustomLookAtTarget;
    }

    /// <summary>The pose a virtual camera computed (no corrections in the stand-in).</summary>
    public struct CameraState
    {
        public Vector3 RawPosition;
        public Quaternion RawOrientation;
        public Vector3 ReferenceUp;
        public Vector3 GetFinalPosition() => RawPosition;
        public Quaternion GetFinalOrientation() => RawOrientation;
    }

    public abstract class CinemachineVirtualCameraBase : MonoBehaviour
    {
        public PrioritySettings Priority;
        public abstract Transform Follow { get; set; }
        public abstract Transform LookAt { get; set; }
        public abstract CameraState State { get; }
        public abstract void InternalUpdateCameraState(Vector3 worldUp, float deltaTime);
        public virtual void ForceCameraPosition(Vector3 pos, Quaternion rot) => transform.SetPositionAndRotation(pos, rot);
    }

    public class CinemachineCamera : CinemachineVirtualCameraBase
    {
        public CameraTarget Target;

        public override Transform Follow { get => Target.TrackingTarget; set => Target.TrackingTarget = value; }
        public override Transform LookAt
        {
            get => Target.CustomLookAtTarget ? Target.LookAtTarget : Target.TrackingTarget;
            set { Target.CustomLookAtTarget = value != Target.TrackingTarget; Target.LookAtTarget = value; }
        }

        [NonSerialized] CameraState m_State;
        public override CameraState State => m_State;

        public override void ForceCameraPosition(Vector3 pos, Quaternion rot)
        {
            base.ForceCameraPosition(pos, rot);
            m_State.RawPosition = pos; m_State.RawOrientation = rot;
        }

        /// <summary>Places this camera (no damping): CinemachineFollow puts it at Follow + offset, CinemachineHardLookAt aims it at LookAt.</summary>
        public override void InternalUpdateCameraState(Vector3 worldUp, float deltaTime)
        {
            Vector3 pos = transform.position;
            Quaternion rot = transform.rotation;
            Transform follow = Follow;
            var body = GetComponent<CinemachineFollow>();
            if (body != null && body.enabled && follow != null)
            {
                // The damping values in TrackerSettings are never read, so the camera jumps
                // straight to its target pose each frame, while Cinemachine uses them to ease
                // toward that pose.
                Vector3 offset = body.FollowOffset;
                switch (body.TrackerSettings.BindingMode)
                {
                    case BindingMode.WorldSpace: case BindingMode.LazyFollow: break;
                    case BindingMode.LockToTargetWithWorldUp: offset = Quaternion.Euler(0f, follow.eulerAngles.y, 0f) * offset; break;
                    default: offset = follow.rotation * offset; break;
                }
                pos = follow.position + offset;
            }
            var aim = GetComponent<CinemachineHardLookAt>();
            Transform look = LookAt;
            if (aim != null && aim.enabled && look != null)
            {
                Vector3 dir = look.position - pos;
                if (dir.sqrMagnitude > 1e-8f) rot = Quaternion.LookRotation(dir, worldUp);
            }
            m_State = new CameraState { RawPosition = pos, RawOrientation = rot, ReferenceUp = worldUp };
            transform.SetPositionAndRotation(pos, rot);
        }
    }

    public abstract class CinemachineComponentBase : MonoBehaviour { }

    public class CinemachineFollow : CinemachineComponentBase
    {
        public Vector3 FollowOffset = Vector3.back * 10f;
        public TrackerSettings TrackerSettings = TrackerSettings.Default;
    }

    public class CinemachineHardLookAt : CinemachineComponentBase { }

    /// <summary>Sits on the Unity camera; after every LateUpdate it copies the pose of the live CinemachineCamera (highest Priority).</summary>
    [DefaultExecutionOrder(10000)]
    public class CinemachineBrain : MonoBehaviour
    {
        public bool IgnoreTimeScale;

        public CinemachineCamera ActiveVirtualCamera
        {
            get
            {
                CinemachineCamera best = null;
                // When several cameras share the highest Priority, the first one found in
                // instance-ID order is kept. Cinemachine prefers the one that was activated most
                // recently.
                foreach (CinemachineCamera c in FindObjectsByType<CinemachineCamera>(FindObjectsSortMode.InstanceID))
                    if (c.isActiveAndEnabled && (best == null || c.Priority.Value > best.Priority.Value)) best = c;
                return best;
            }
        }

        void LateUpdate()
        {
            CinemachineCamera live = ActiveVirtualCamera;
            if (live == null) return;
            // A change of live camera is an instant cut here, whereas the Cinemachine brain blends
            // between cameras according to its blend settings.
            live.InternalUpdateCameraState(Vector3.up, IgnoreTimeScale ? Time.unscaledDeltaTime : Time.deltaTime);
            transform.SetPositionAndRotation(live.transform.position, live.transform.rotation);
        }
    }
}
