// Stand-in for UnityEngine.RectTransformUtility: plain plane math on RectTransforms; with no camera (overlay canvases) screen pixels are world units.
namespace UnityEngine
{
    public static class RectTransformUtility
    {
        static Ray ScreenRay(Camera cam, Vector2 screenPos)
        {
            if (cam != null) return cam.ScreenPointToRay(new Vector3(screenPos.x, screenPos.y, 0f));
            return new Ray(new Vector3(screenPos.x, screenPos.y, -100f), Vector3.forward);
        }

        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = Vector3.zero;
            if (rect == null) return false;
            Ray ray = ScreenRay(cam, screenPoint);
            Vector3 normal = rect.rotation * Vector3.back;
            float denom = Vector3.Dot(ray.direction, normal);
            if (Mathf.Abs(denom) < 1e-6f) return false;
            float dist = Vector3.Dot(rect.position - ray.origin, normal) / denom;
            if (dist < 0f) return false;
            worldPoint = ray.origin + ray.direction * dist;
            return true;
        }

        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            localPoint = Vector2.zero;
            if (!ScreenPointToWorldPointInRectangle(rect, screenPoint, cam, out Vector3 world)) return false;
            Vector3 local = rect.InverseTransformPoint(world);
            localPoint = new Vector2(local.x, local.y);
            return true;
        }
    }
}
