/*
 * Redraws the line as a jittering arc between From and To at random intervals and hides it on some
 * ticks so it flickers; the seed set in Start makes separate arcs jitter differently.
 */
using UnityEngine;

namespace BRATAVIK.Huskarl;

/// <summary>An arc between two points: a filament that jitters and sometimes blinks out.</summary>
internal sealed class GuiseArc : MonoBehaviour
{
    internal LineRenderer Line;
    internal Vector3 From, To;
    internal float Amplitude;
    private float _next;
    private float _seed;

    private void Start() { _seed = Random.value * 100f; }

    private void Update()
    {
        if (Line == null) return;
        if (Time.time < _next) return;
        // Irregular update interval.
        _next = Time.time + Random.Range(0.035f, 0.11f);
        bool off = Random.value < 0.30f;
        Line.enabled = !off;
        if (off) return;

        int n = Line.positionCount;
        if (n < 2) return;
        for (int i = 0; i < n; i++)
        {
            float t = i / (float)(n - 1);
            var p = Vector3.Lerp(From, To, t);
            // The sine envelope is 0 at both ends and 1 at t = 0.5, so the endpoints stay pinned
            // and the jitter peaks mid-arc.
            float env = Mathf.Sin(t * Mathf.PI);
            float jx = (Mathf.PerlinNoise(_seed + t * 6f, Time.time * 9f) - 0.5f) * 2f;
            float jy = (Mathf.PerlinNoise(_seed + 31f + t * 6f, Time.time * 9f) - 0.5f) * 2f;
            var dir = Vector3.Cross(To - From, Vector3.up).normalized;
            // A vertical segment makes the cross product with up zero, so fall back to right.
            if (dir.sqrMagnitude < .01f) dir = Vector3.right;
            var perp = Vector3.Cross(To - From, dir).normalized;
            Line.SetPosition(i, p + dir * (jx * Amplitude * env) + perp * (jy * Amplitude * env));
        }
    }
}
