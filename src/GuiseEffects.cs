using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // Effects borrowed from items: a curated list of item display names, each mapped to
    // the name the picker shows, and the attach under each item that carries particles,
    // trails or lights.
    internal static class GuiseEffects
    {
        // The shown name for an item's display name, matched case-insensitively, or null.
        private static string Curation(string displayName)
        {
            if (string.IsNullOrEmpty(displayName)) return null;
            // Compared trimmed and case-insensitively, so spacing and case in the display name do
            // not matter.
            var wanted = displayName.Trim();
            for (int i = 0; i < Curated.GetLength(0); i++)
                if (string.Equals(Curated[i, 0], wanted, StringComparison.OrdinalIgnoreCase))
                    return Curated[i, 1];
            return null;
        }

        internal struct Donor
        {
            internal string Prefab;
            internal string Name;
            internal int Systems;
        }

        // The curated donors present in the ObjectDB, cached and rebuilt whenever the
        // ObjectDB instance changes.
        internal static List<Donor> All()
        {
            var db = ObjectDB.instance;
            // With no ObjectDB, the last list is returned unchanged. It may be empty.
            if (db == null || db.m_items == null) return Found;
            int instanceId = db.GetInstanceID();
            // The cache is keyed by the ObjectDB's instance id. A new instance triggers a full
            // rebuild.
            if (instanceId == _builtFor) return Found;
            _builtFor = instanceId;
            Found.Clear();
            try
            {
                foreach (var prefab in db.m_items)
                {
                    if (prefab == null) continue;
                    var item = prefab.GetComponent<ItemDrop>();
                    if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                        continue;
                    if (!GuiseKind.Holdable(item.m_itemData.m_shared)) continue;
                    // Matched against the localized display name, so which rows match follows the
                    // current language.
                    var effect = Curation(Localization.instance.Localize(item.m_itemData.m_shared.m_name));
                    if (effect == null) continue;
                    var attach = Attach(prefab);
                    if (attach == null) continue;
                    int systems = attach.GetComponentsInChildren<ParticleSystem>(true).Length;
                    // Under each shown name, the donor with the most particle systems wins.
                    int existing = -1;
                    for (int i = 0; i < Found.Count; i++)
                        if (Found[i].Name == effect)
                            existing = i;
                    if (existing >= 0)
                    {
                        // Strictly more systems are needed to replace a donor, so on a tie the one
                        // found first stays.
                        if (systems <= Found[existing].Systems) continue;
                        Found.RemoveAt(existing);
                    }
                    Found.Add(new Donor { Prefab = prefab.name, Name = effect, Systems = systems });
                }

                // Alphabetical by the shown name, so the order is the same every time.
                Found.Sort((a, b) => string.Compare(
                    a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
                // Logged once for each distinct count, not on every rebuild.
                GuiseDiag.Say("curated effects available: " + Found.Count + " of " + Curated.GetLength(0) + " listed");
            }
            catch (Exception e) { Safety.Failed("GuiseEffects.All", e); }
            return Found;
        }

        // The effect-bearing attach under the named item prefab, or null.
        internal static GameObject EffectSource(string prefabName)
        {
            var db = ObjectDB.instance;
            var prefab = db == null ? null : db.GetItemPrefab(prefabName);
            if (prefab == null) return null;
            return Attach(prefab);
        }

        // The first direct child named "attach" or "attach_skin" that has an effect
        // anywhere under it.
        private static GameObject Attach(GameObject prefab)
        {
            // Only direct children are searched. An attach nested deeper is not found.
            for (int i = 0; i < prefab.transform.childCount; i++)
            {
                var child = prefab.transform.GetChild(i);
                var name = child.gameObject.name;
                if (name != "attach" && name != "attach_skin") continue;
                if (HasEffect(child.gameObject)) return child.gameObject;
            }

            return null;
        }

        // A particle system, a trail or a light anywhere in the subtree.
        private static bool HasEffect(GameObject go)
        {
            // Particles are checked first because they decide Systems elsewhere. A trail or a
            // light alone still qualifies.
            if (go.GetComponentsInChildren<ParticleSystem>(true).Length > 0) return true;
            if (go.GetComponentsInChildren<TrailRenderer>(true).Length > 0) return true;
            foreach (var light in go.GetComponentsInChildren<Light>(true))
                if (light != null) return true;
            return false;
        }

        // The item display names the curated list looks for.
        internal static List<string> Wanted()
        {
            var names = new List<string>();
            for (int i = 0; i < Curated.GetLength(0); i++)
                names.Add(Curated[i, 0]);
            return names;
        }

        // Every holdable item with an effect under its attach, by its own display name,
        // sorted and not cached.
        internal static List<Donor> Candidates()
        {
            // Not curated and not de-duplicated: names are each item's own localized name and may
            // repeat.
            var candidates = new List<Donor>();
            var db = ObjectDB.instance;
            if (db == null || db.m_items == null) return candidates;
            foreach (var prefab in db.m_items)
            {
                if (prefab == null) continue;
                var item = prefab.GetComponent<ItemDrop>();
                if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
                    continue;
                if (!GuiseKind.Holdable(item.m_itemData.m_shared)) continue;
                var attach = Attach(prefab);
                if (attach == null) continue;
                candidates.Add(new Donor
                {
                    Prefab = prefab.name,
                    Name = Localization.instance.Localize(item.m_itemData.m_shared.m_name),
                    Systems = attach.GetComponentsInChildren<ParticleSystem>(true).Length
                });
            }
            candidates.Sort((a, b) => string.Compare(
                a.Name, b.Name, StringComparison.OrdinalIgnoreCase));
            return candidates;
        }

        // The shown name of a curated donor, or the prefab name itself.
        internal static string NameOf(string prefabName)
        {
            // Only curated donors have a shown name. Anything else, a Candidates entry included,
            // falls back to its prefab name.
            foreach (var donor in All())
                if (donor.Prefab == prefabName) return donor.Name;
            return prefabName;
        }

        /// <summary>
        /// Only donors on the curated list count. This can rebuild the cache through All.
        /// </summary>
        internal static bool Exists(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return false;
            foreach (var donor in All())
                if (donor.Prefab == prefabName) return true;
            return false;
        }

        internal static GameObject Wear(GameObject host, string donorPrefab, float scale)
        {
            return GuiseVisuals.BuildBorrowed(host, donorPrefab, scale);
        }

        // Item display name, then the name the picker shows.
        private static readonly string[,] Curated =
        {
            { "Blood Drinker", "Bloodthirst" },
            { "Buckshot", "Scattershot" },
            { "Cheat sword", "Gleam" },
            { "Cranium Basher", "Skullfire" },
            { "Dark Sword", "Gloom" },
            { "Dead Raiser", "Wraithcall" },
            { "Death Grip", "Gravehold" },
            { "Dragur Axe", "Draugr" },
            { "Dundr", "Thunderhead" },
            { "Dyrnwyn", "Flamebrand" },
            { "Evergrowth Staff", "Verdant" },
            { "Firestarter", "Kindle" },
            { "Heartrender", "Rend" },
            { "Himminafl", "Skybolt" },
            { "Klossen", "Hammerfall" },
            { "Nidhögg the Primal", "Nidhogg" },
            { "Nidhögg the Thundering", "Nidhogg's Storm" },
            { "SkeletonStaff", "Bonelight" },
            { "Skullcrusher", "Sunder" },
            { "Spirit Caller", "Spirit" },
            { "Tempest Staff", "Tempest" },
            { "Thunderblood Atgeir", "Thunderblood" },
            { "Torch", "Torchfire" },
            { "Blue Core Axe", "Azure Core" },
            { "Core Axe", "Emberstone" },
            { "Fire Skeleton Sword", "Pyre" },
            { "Firestaff", "Firebrand" },
            { "Flametal Axe", "Flametal" },
            { "Frostfire Dagger", "Frostfire" },
            { "Moder's Sorrow", "Moder's Breath" },
            { "Purple Core Axe", "Voidstone" },
            { "Sparkler", "Sparks" },
            { "Staff of the Wild", "Wildgrowth" },
            { "[item_torchmist]", "Mistfire" }
        };

        private static readonly List<Donor> Found = new List<Donor>();
        private static int _builtFor = -1;
    }
}
