// Stand-in for UnityEngine.Camera: plain settings plus real perspective/orthographic projection math
// between world, viewport and screen space (screen origin bottom-left, size from Screen).
using System;
using System.Linq;

namespace UnityEngine
{
    public class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        /// <summary>Normalized viewport rectangle on the screen.</summary>
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        float m_Aspect = -1f;

        // ---- the camera list ----
        /// <summary>The first enabled camera tagged "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                Camera[] all = allCameras;
                return all.FirstOrDefault(c => c.CompareTag("MainCamera")) ?? all.FirstOrDefault();
            }
        }
        public static Camera[] allCameras => FindObjectsByType<Camera>(FindObjectsInactive.Exclude, FindObjectsSortMode.InstanceID);

        // ---- screen size ----
        public Rect pixelRect
        {
            get { Rect r = rect; return new Rect(r.x * Screen.width, r.y * Screen.height, r.width * Screen.width, r.height * Screen.height); }
            set => rect = new Rect(value.x / Screen.width, value.y / Screen.height, value.width / Screen.width, value.height / Screen.height);
        }
        public int pixelWidth => Math.Max(1, (int)Math.Round(pixelRect.width));
        public int pixelHeight => Math.Max(1, (int)Math.Round(pixelRect.height));
        public float aspect { get => m_Aspect > 0f ? m_Aspect : (float)pixelWidth / pixelHeight; set => m_Aspect = value; }

        // ---- projection ----
        // View space here: x right, y up, z forward (distance in front of the camera), from position and rotation only.
        Vector3 ToView(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        Vector3 FromView(Vector3 view) => transform.position + transform.rotation * view;

        /// <summary>Half-extents of the view rectangle at distance <paramref name="z"/> in front of the camera.</summary>
        Vector2 HalfExtentsAt(float z)
        {
            float halfH = orthographic ? orthographicSize : Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad) * z;
            return new Vector2(halfH * aspect, halfH);
        }

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 v = ToView(position);
            float zx = orthographic ? 1f : v.z;
            Vector2 half = HalfExtentsAt(1f);
            if (!orthographic && Math.Abs(zx) < 1e-7f) zx = 1e-7f;
            return new Vector3(0.5f + 0.5f * v.x / (half.x * zx), 0.5f + 0.5f * v.y / (half.y * zx), v.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            Vector2 half = HalfExtentsAt(position.z);
            return FromView(new Vector3((position.x * 2f - 1f) * half.x, (position.y * 2f - 1f) * half.y, position.z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z);
        }
        public Vector3 ScreenToViewportPoint(Vector3 position)
        {
            Rect r = pixelRect;
            return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z);
        }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));

        /// <summary>A ray from the near plane through the viewport point (x, y); z is ignored.</summary>
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            Vector3 direction = orthographic ? transform.forward : origin - transform.position;
            if (direction.sqrMagnitude < 1e-12f) direction = transform.forward;
            return new Ray(origin, direction);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));
    }
}
