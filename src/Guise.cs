using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // The keys for the Guise, and the one test that decides whether a wearable stayed
    // what it was.
    //
    // A Guise is two independent things: the LOOK borrows the mesh of another item, and
    // the EFFECT is worn on top of whatever the item is.
    internal static class Guise
    {
        // Both keys live in the item's `data` dictionary.
        internal const string LookKey = "bratavik.hk.g";
        /// <summary>
        /// Look and effect use separate keys, so either can be set or removed without the other.
        /// </summary>
        internal const string EffectKey = "bratavik.hk.gfx";

        // A look that hides the item.
        internal const string LookHidden = "*hidden";

        // The empty effect. SetEffect removes the key rather than storing it empty.
        internal const string EffectNone = "";

        internal const string EffectEmber = "ember";
        internal const string EffectRime = "rime";
        internal const string EffectStorm = "storm";
        internal const string EffectVenom = "venom";
        internal const string EffectBarrow = "barrow";

        // The built-in effects, in order.
        internal static readonly string[] Effects =
        {
            EffectNone,
            "ember",
            "rime",
            "storm",
            "venom",
            "barrow"
        };

        /// <summary>
        /// Any string that is not built in, the empty one included, shows as "None".
        /// </summary>
        internal static string EffectLabel(string effect)
        {
            switch (effect)
            {
                case "ember": return "Ember";
                case "rime": return "Rime";
                case "storm": return "Storm";
                case "venom": return "Venom";
                case "barrow": return "Barrow";
                default: return "None";
            }
        }

        // Null reads as "".
        internal static string CleanEffect(string effect)
        {
            // Null and "" both become "". Any other string passes through unchanged, even one that
            // is not built in.
            if (string.IsNullOrEmpty(effect)) return EffectNone;
            return effect;
        }

        // Whether an effect string is one of the built-in ones. An empty effect is not.
        internal static bool IsBuiltIn(string effect)
        {
            // Effects holds EffectNone at index 0, so without this check the loop would accept "".
            if (string.IsNullOrEmpty(effect)) return false;
            for (int i = 0; i < Effects.Length; i++)
                if (Effects[i] == effect) return true;
            return false;
        }

        internal static bool HasEffect(string effect)
        {
            // True for any non-empty string, built in or not.
            return CleanEffect(effect) != EffectNone;
        }

        internal static string LookOf(Dictionary<string, string> data)
        {
            if (data == null) return EffectNone;
            string result;
            // A stored empty look counts as no look.
            if (!data.TryGetValue(LookKey, out result) || string.IsNullOrEmpty(result))
                return EffectNone;
            return result;
        }

        internal static string EffectOf(Dictionary<string, string> data)
        {
            if (data == null) return EffectNone;
            string result;
            if (!data.TryGetValue(EffectKey, out result)) return EffectNone;
            return CleanEffect(result);
        }

        internal static bool IsGuised(Dictionary<string, string> data)
        {
            // Either half is enough: a look with no effect, or an effect with no look.
            return LookOf(data).Length > 0 || HasEffect(EffectOf(data));
        }

        internal static bool IsHidden(Dictionary<string, string> data)
        {
            // Hidden is matched exactly, case and all.
            return string.Equals(LookOf(data), LookHidden, StringComparison.Ordinal);
        }

        // Writing, cleaning, and removing, in one place.

        internal static void SetLook(Dictionary<string, string> data, string prefabName)
        {
            if (data == null) return;
            // An empty or null name removes the look instead of storing it.
            if (string.IsNullOrEmpty(prefabName)) { data.Remove(LookKey); return; }
            data[LookKey] = prefabName;
        }

        // An empty effect removes the key. Only a null dictionary is left untouched.
        internal static void SetEffect(Dictionary<string, string> data, string effect)
        {
            if (data == null) return;
            string clean = CleanEffect(effect);
            if (clean == EffectNone) { data.Remove(EffectKey); return; }
            data[EffectKey] = clean;
        }

        internal static void Clear(Dictionary<string, string> data)
        {
            if (data == null) return;
            // Removing a key that is not there is harmless, so this works on any item.
            data.Remove(LookKey);
            data.Remove(EffectKey);
        }

        // What counts as "the same sort of item", for the refusal. Type, SkillType,
        // AnimationState and AttachOverride, and nothing else.
        internal struct Kind
        {
            internal int Type;
            internal int Skill;
            internal int Animation;
            internal int Attach;

            /// <summary>
            /// All four must be equal, so the test is symmetric and does not depend on which side
            /// is the real item.
            /// </summary>
            internal bool Matches(Kind other)
            {
                return Type == other.Type
                    && Skill == other.Skill
                    && Animation == other.Animation
                    && Attach == other.Attach;
            }
        }

        internal static Kind KindOf(int type, int skill, int animation, int attach)
        {
            return new Kind
            {
                Type = type,
                Skill = skill,
                Animation = animation,
                Attach = attach
            };
        }

        // The refusal: a disguise must be the same sort of item as the real one.
        internal static bool CanWear(Kind real, Kind disguise)
        {
            return real.Matches(disguise);
        }

        // A stored index may be out of range for the pool it is used against.
        // Clamp at the point of use.
        internal static int Variant(int wanted, int available)
        {
            if (available <= 0) return 0;
            if (wanted < 0) return 0;
            // Wanted 5 of 3 gives 2, and wanted -1 gives 0. An empty pool also gives 0, which is
            // not a valid index, so check available first.
            return wanted < available ? wanted : available - 1;
        }

        // No stack and equipable, and nothing about the item's type.
        internal static bool CanBeGuised(int maxStackSize, bool equipable)
        {
            // Exactly one. Any item that stacks is refused, whatever its type.
            return maxStackSize == 1 && equipable;
        }

        // The line the tooltip gets, or nothing.
        internal static string TooltipMark(Dictionary<string, string> data)
        {
            // Hidden is tested first because a hidden look also counts as guised.
            if (IsHidden(data)) return "Hidden";
            if (!IsGuised(data)) return null;
            return "Guised";
        }
    }

    // Once per distinct string. Never a log line per call: the thing being
    // observed is usually very hot.
    internal static class GuiseDiag
    {
        private static readonly HashSet<string> Said = new HashSet<string>();

        internal static void Say(string what)
        {
            // HashSet.Add returns false for a string it already holds, so each line is logged only
            // once until Forget.
            if (!Said.Add(what)) return;
            HuskarlPlugin.Log.LogInfo("Huskarl guise: " + what);
        }

        internal static void Forget() { Said.Clear(); }

        // The host's renderers and what each one draws.
        internal static void Describe(string where, GameObject host)
        {
            if (host == null)
            {
                Say(where + ": no model to put it on");
                return;
            }

            Say(where + ": host is " + host.name);
            // Inactive children are included, so renderers that are switched off are still listed.
            foreach (var r in host.GetComponentsInChildren<Renderer>(true))
            {
                if (r == null) continue;
                Mesh mesh = null;
                // A skinned renderer holds its own mesh. Any other renderer's mesh comes from its
                // MeshFilter.
                var skinned = r as SkinnedMeshRenderer;
                if (skinned != null) mesh = skinned.sharedMesh;
                else
                {
                    var filter = r.GetComponent<MeshFilter>();
                    if (filter != null) mesh = filter.sharedMesh;
                }
                Say(where + ":   " + r.GetType().Name
                    + " " + r.name
                    + " enabled=" + r.enabled
                    + " active=" + r.gameObject.activeInHierarchy
                    + " verts=" + (mesh == null ? 0 : mesh.vertexCount)
                    + " ours=" + (r.GetComponentInParent<GuisePart>() != null));
            }
        }
    }
}
