/*
 * Each frame scales the tint's RGB by a slow sine and applies it to the target's material, keeping
 * alpha; the seed offsets each instance's phase.
 */
using UnityEngine;

namespace BRATAVIK.Huskarl;

/// <summary>Slow pulse of the target renderer's tint brightness.</summary>
internal sealed class GuisePulse : MonoBehaviour
{
    internal Renderer Target;
    internal Color Tint;
    private float _seed;

    private void Start() { _seed = Random.value * 10f; }

    private void Update()
    {
        if (Target == null || Target.material == null) return;
        // k swings between 0.64 and 1.0, once about every 3 seconds.
        float k = 0.82f + 0.18f * Mathf.Sin((Time.time + _seed) * 2.1f);
        var c = new Color(Tint.r * k, Tint.g * k, Tint.b * k, Tint.a);
        GuiseArt.Tint(Target.material, c);
    }
}
