// A plain stand-in for Unity (UnityEngine): physics is a flat ground at y = 0, on the Default layer.
using System;

namespace UnityEngine
{
    public struct RaycastHit
    {
        public Vector3 point, normal;
        public float distance;
    }

    public static class LayerMask
    {
        static readonly string[] s_layers = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (var n in layerNames) { int i = Array.IndexOf(s_layers, n); if (i >= 0 && n != "") mask |= 1 << i; }
            return mask;
        }
    }

    public static class Physics
    {
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float maxDistance, int layerMask)
        {
            hit = default;
            Vector3 d = direction.normalized;
            // A ray whose mask lacks the Default layer always misses here; Unity would still test
            // colliders on the layers the mask does include.
            if ((layerMask & 1) == 0 || Math.Abs(d.y) < 1e-6f) return false;
            float t = -origin.y / d.y;
            if (t < 0 || t > maxDistance) return false;
            hit = new RaycastHit { point = origin + d * t, normal = Vector3.up, distance = t };
            return true;
        }
    }
}
