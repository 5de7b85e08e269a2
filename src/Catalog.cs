/*
 * Gathers every ZNetScene prefab that has a Character component into a name-sorted list and caches
 * it against the scene's instance ID. Filter and Find both read through All, so they rebuild the
 * cache when the scene changes. Invalidate drops the cache so that the next All builds it again.
 */
using UnityEngine;

// BRATAVIK Huskarl - body catalogue.
//
// Every Character prefab the scene registered, gathered once.

namespace BRATAVIK.Huskarl
{
    internal sealed class BodyEntry
    {
        internal string Prefab;
        internal string Display;
        internal bool IsPerson;
        /// <summary>
        /// The prefab name and the localised name, joined by a space and lowercased, for substring
        /// search. It uses the raw localised name, which may be empty, rather than the Display
        /// fallback.
        /// </summary>
        internal string Search;
    }

    internal static class Catalog
    {
        private static System.Collections.Generic.List<BodyEntry> _all;
        /// <summary>
        /// Reset to 0 by Invalidate. A stale match on 0 cannot return old data, because All also
        /// requires _all to be non-null.
        /// </summary>
        private static int _builtForScene;

        // Empty until the ZNetScene exists, and rebuilt if a different scene
        // is loaded - prefabs from one world are not valid in the next.
        internal static System.Collections.Generic.List<BodyEntry> All()
        {
            try
            {
                ZNetScene scene = ZNetScene.instance;
                // With no scene yet, it returns the last cached list if there is one; otherwise it
                // returns a new empty list that is not cached.
                if (scene == null || scene.m_prefabs == null) return _all ?? new System.Collections.Generic.List<BodyEntry>();

                int sceneId = scene.GetInstanceID();
                if (_all != null && _builtForScene == sceneId) return _all;

                var list = new System.Collections.Generic.List<BodyEntry>(256);
                foreach (GameObject gameObject in scene.m_prefabs)
                {
                    if (gameObject == null) continue;

                    Character character = gameObject.GetComponent<Character>();
                    if (character == null) continue;

                    // An empty m_name gives "", and Display then falls back to the prefab name.
                    string display = Localize(character.m_name);

                    list.Add(
                        new BodyEntry
                        {
                            Prefab = gameObject.name,
                            Display = string.IsNullOrEmpty(display) ? gameObject.name : display,
                            IsPerson = CanWearAFace(gameObject),
                            Search = (gameObject.name + " " + display).ToLowerInvariant(),
                        });
                }

                // Sorted by the name shown, ignoring case.
                list.Sort((a, b) => string.Compare(a.Display, b.Display, System.StringComparison.OrdinalIgnoreCase));

                _all = list;
                _builtForScene = sceneId;
                HuskarlPlugin.Log.LogInfo("Huskarl: catalogued " + list.Count + " bodies.");
                return _all;
            }
            catch (System.Exception e)
            {
                Safety.Failed("Catalog.All", e);
                return _all ?? new System.Collections.Generic.List<BodyEntry>();
            }
        }

        // A body counts as a person when it carries a player VisEquipment
        // with models to dress.
        private static bool CanWearAFace(GameObject prefab)
        {
            VisEquipment vis = prefab.GetComponent<VisEquipment>();
            // Prefabs without such a VisEquipment, or with an empty model array, get IsPerson
            // false and are dropped when Filter is asked for people only.
            return vis != null && vis.m_isPlayer && vis.m_models != null && vis.m_models.Length > 0;
        }

        private static string Localize(string token)
        {
            try
            {
                if (string.IsNullOrEmpty(token)) return "";
                // Any exception during translation falls back to the untranslated token.
                return Localization.instance == null ? token : Localization.instance.Localize(token);
            }
            catch { return token; }
        }

        internal static System.Collections.Generic.List<BodyEntry> Filter(string needle, bool peopleOnly)
        {
            var all = All();
            // With no needle and no people filter, it returns the cached list itself rather than a
            // copy.
            if (string.IsNullOrEmpty(needle) && !peopleOnly) return all;

            string lower = string.IsNullOrEmpty(needle) ? null : needle.ToLowerInvariant();
            var list = new System.Collections.Generic.List<BodyEntry>();

            foreach (BodyEntry entry in all)
            {
                if (peopleOnly && !entry.IsPerson) continue;
                // Both sides are lowercased, so this ordinal search ignores case: "BOAR" matches a
                // Search of "boar boar".
                if (lower != null && entry.Search.IndexOf(lower, System.StringComparison.Ordinal) < 0) continue;
                list.Add(entry);
            }
            return list;
        }

        /// <summary>
        /// Linear, case-sensitive match on the prefab name; it returns null when nothing matches.
        /// </summary>
        internal static BodyEntry Find(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            foreach (BodyEntry entry in All())
                if (string.Equals(entry.Prefab, prefabName, System.StringComparison.Ordinal)) return entry;
            return null;
        }

        internal static void Invalidate()
        {
            _all = null;
            _builtForScene = 0;
        }
    }
}
