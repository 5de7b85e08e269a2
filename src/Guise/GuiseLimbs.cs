using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl;

/// <summary>Detachable body parts, destroyed together with this component.</summary>
internal sealed class GuiseLimbs : MonoBehaviour
{
    internal readonly List<GameObject> Limbs = new();

    /// <summary>True while at least one limb is still active, or when there are no limbs at all.</summary>
    internal bool Intact
    {
        get
        {
            for (int i = 0; i < Limbs.Count; i++)
            {
                var l = Limbs[i];
                if (l != null && l.activeInHierarchy) return true;
            }
            return Limbs.Count == 0;
        }
    }

    private void OnDestroy()
    {
        foreach (var l in Limbs) if (l != null) Destroy(l);
        Limbs.Clear();
    }
}
