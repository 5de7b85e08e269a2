using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The mannequin of the guise window: the player's own body, parked and drawn by the rig of
    /// <see cref="Preview"/>, wearing what the player wears with the look being tried on one slot,
    /// and the effect being tried on what it holds, built as GuiseGlow builds it.
    /// </summary>
    internal static class ItemPreview
    {
        // What each slot was last dressed in, so only a change does work.
        private static readonly Dictionary<string, string> _dressed = new Dictionary<string, string>();

        /// <summary>
        /// This is the rig's current subject. When the rig hands back a different body, the dress
        /// cache is emptied.
        /// </summary>
        private static VisEquipment _vis;

        private static GameObject _fx;
        private static GameObject _fxHost;
        private static string _effect = "";
        private static readonly List<Material> _materials = new List<Material>();

        /// <summary>Puts a look on one slot of the figure; "" leaves the slot empty.</summary>
        internal static void Dress(string slot, string prefab)
        {
            try
            {
                VisEquipment vis = Figure();
                if (vis == null) return;

                string was;
                // Dressing a slot again with the same prefab does nothing.
                if (_dressed.TryGetValue(slot, out was) && was == prefab) return;
                _dressed[slot] = prefab;

                // Null or "" gives hash 0, which empties the slot.
                int hash = string.IsNullOrEmpty(prefab) ? 0 : prefab.GetStableHashCode();
                // An unknown slot name is recorded in the cache but changes nothing on the figure.
                switch (slot)
                {
                    case "m_helmetItem": vis.SetHelmetItem(hash); break;
                    case "m_chestItem": vis.SetChestItem(hash); break;
                    case "m_legItem": vis.SetLegItem(hash); break;
                    case "m_shoulderItem": vis.SetShoulderItem(hash, 0, 1); break;
                    case "m_utilityItem": vis.SetUtilityItem(hash); break;
                    case "m_rightItem": vis.SetRightItem(hash, 1); break;
                    case "m_leftItem": vis.SetLeftItem(hash, 0, 1); break;
                }
            }
            catch (Exception ex)
            {
                Safety.Failed("ItemPreview.Dress", ex);
            }
        }

        /// <summary>
        /// The parked body, shown the first time it is wanted and again whenever the rig was let go.
        /// </summary>
        private static VisEquipment Figure()
        {
            Player player = Player.m_localPlayer;
            if (player == null) return null;

            Preview.Show(Utils.GetPrefabName(player.gameObject));
            // This is a new or re-made body, so every slot has to be dressed again. The cache is
            // cleared.
            if (Preview.Subject != _vis)
            {
                _vis = Preview.Subject;
                _dressed.Clear();
            }
            return _vis;
        }

        /// <summary>
        /// Plays an effect ("" none, a built-in key or a donor prefab) on the held item, and follows
        /// the hand instance when VisEquipment builds a new one.
        /// </summary>
        internal static void SetEffect(string effect)
        {
            try
            {
                effect = Guise.CleanEffect(effect);

                GameObject host = null;
                if (_vis != null)
                {
                    // The effect goes on the right-hand item. The left hand is used only when the
                    // right is empty.
                    host = GuiseGlow.RightInstance(_vis);
                    if (host == null) host = GuiseGlow.LeftInstance(_vis);
                }

                // A new hand instance from VisEquipment counts as a change even when the effect is
                // the same, so the effect is rebuilt on it.
                if (effect == _effect && (object)host == _fxHost) return;

                ClearEffect();
                _effect = effect;
                _fxHost = host;
                // Effect and host are recorded even when nothing is built. Repeating the same call
                // then returns early.
                if (effect == "" || host == null) return;

                // Only the built-in path adds materials to _materials. ClearEffect destroys those
                // materials.
                _fx = Guise.IsBuiltIn(effect)
                    ? GuiseVisuals.Build(host, effect, _materials)
                    : GuiseEffects.Wear(host, effect, GuiseVisuals.ScaleAgainst(host, effect));
            }
            catch (Exception ex)
            {
                Safety.Failed("ItemPreview.SetEffect", ex);
            }
        }

        internal static void Draw(Rect r)
        {
            Preview.Draw(r);
        }

        /// <summary>The camera back to where it started.</summary>
        internal static void Reset()
        {
            Preview.Recenter();
        }

        /// <summary>Lets go of the figure, its effect and the rig.</summary>
        internal static void Release()
        {
            // The effect is cleared before _vis is dropped, so nothing is left on a body the rig
            // lets go.
            ClearEffect();
            _effect = "";
            _fxHost = null;
            _vis = null;
            _dressed.Clear();
            Preview.Release();
        }

        private static void ClearEffect()
        {
            if (_fx != null) UnityEngine.Object.Destroy(_fx);
            _fx = null;

            // Material is the one asset here that is not destroyed with its object.
            foreach (Material material in _materials)
                if (material != null) UnityEngine.Object.Destroy(material);
            _materials.Clear();
        }
    }
}
