/*
 * Reads, stores and applies a character look: body model, hair, beard, skin and hair colour, and
 * four worn items. The hair, beard and wearable lists come from the live ObjectDB. They are cached
 * per ObjectDB instance, so a new database rebuilds them on the next request. Read and Write map a
 * Look onto ZDO fields under fixed hashed keys, and WasSet tells whether those fields exist. Apply
 * turns a Look into VisEquipment calls, using the barber customization component's colour ramps
 * when one is found and the built-in ramps otherwise.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    internal static class Appearance
    {
        /// <summary>
        /// Fallback ends of the skin and hair colour ramps, used only when no PlayerCustomizaton
        /// component can be found.
        /// </summary>
        private static readonly Color SkinRampA = new Color(0.98f, 0.87f, 0.77f);
        private static readonly Color SkinRampB = new Color(0.44f, 0.3f, 0.22f);
        private static readonly Color HairRampA = new Color(0.95f, 0.88f, 0.7f);
        private static readonly Color HairRampB = new Color(0.2f, 0.13f, 0.09f);

        /// <summary>
        /// ZDO keys, hashed once with the stable hash so the same name always gives the same
        /// integer key.
        /// </summary>
        private static readonly int KeySkinHue = "bratavik.hk.skin".GetStableHashCode();
        private static readonly int KeyHairTone = "bratavik.hk.tone".GetStableHashCode();
        private static readonly int KeyHairLevel = "bratavik.hk.level".GetStableHashCode();
        private static readonly int KeyHair = "bratavik.hk.hair".GetStableHashCode();
        private static readonly int KeyBeard = "bratavik.hk.beard".GetStableHashCode();
        private static readonly int KeyModel = "bratavik.hk.model".GetStableHashCode();
        private static readonly int KeyChest = "bratavik.hk.chest".GetStableHashCode();
        private static readonly int KeyLegs = "bratavik.hk.legs".GetStableHashCode();
        private static readonly int KeyHelmet = "bratavik.hk.helm".GetStableHashCode();
        private static readonly int KeyCape = "bratavik.hk.cape".GetStableHashCode();

        /// <summary>
        /// Hair and beard lists filled by Build; null until the first successful build. _builtForDb
        /// holds the instance ID of the ObjectDB they came from.
        /// </summary>
        private static List<ItemDrop> _hairs;
        private static List<ItemDrop> _beards;
        private static int _builtForDb;

        internal static List<ItemDrop> Hairs()
        {
            // Build does nothing when the cache matches the current ObjectDB; if no ObjectDB
            // exists yet and nothing was built, the caller gets a fresh empty list.
            Build();
            return _hairs ?? new List<ItemDrop>();
        }

        internal static List<ItemDrop> Beards()
        {
            Build();
            return _beards ?? new List<ItemDrop>();
        }

        internal static List<ItemDrop> Chests()
        {
            return Wearable(ItemDrop.ItemData.ItemType.Chest);
        }

        internal static List<ItemDrop> Legs()
        {
            return Wearable(ItemDrop.ItemData.ItemType.Legs);
        }

        internal static List<ItemDrop> Helmets()
        {
            return Wearable(ItemDrop.ItemData.ItemType.Helmet);
        }

        internal static List<ItemDrop> Capes()
        {
            return Wearable(ItemDrop.ItemData.ItemType.Shoulder);
        }

        /// <summary>
        /// Per-type cache of wearable lists, cleared when ObjectDB.instance has a different
        /// instance ID. Callers receive the cached list itself, so changes they make to it persist
        /// for later calls.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData.ItemType, List<ItemDrop>> _worn = new Dictionary<ItemDrop.ItemData.ItemType, List<ItemDrop>>();
        private static int _wornForDb;

        private static List<ItemDrop> Wearable(ItemDrop.ItemData.ItemType type)
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return new List<ItemDrop>();
                }

                int id = db.GetInstanceID();
                if (_wornForDb != id)
                {
                    _worn.Clear();
                    _wornForDb = id;
                }

                List<ItemDrop> got;
                if (_worn.TryGetValue(type, out got))
                {
                    return got;
                }

                // An empty prefix asks for every item of the type; a null result is cached as an
                // empty list so the query is not repeated.
                got = db.GetAllItems(type, "") ?? new List<ItemDrop>();
                _worn[type] = got;
                return got;
            }
            catch (Exception ex)
            {
                Safety.Failed("Appearance.Wearable", ex);
                return new List<ItemDrop>();
            }
        }

        private static void Build()
        {
            try
            {
                ObjectDB db = ObjectDB.instance;
                if (db == null)
                {
                    return;
                }

                int id = db.GetInstanceID();
                // Rebuild only when nothing is built yet or the ObjectDB has changed. _builtForDb
                // is written last, so a throw part-way leaves the old ID and the next call tries
                // again.
                if (_hairs != null && _builtForDb == id)
                {
                    return;
                }

                _hairs = db.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Hair");
                _beards = db.GetAllItems(ItemDrop.ItemData.ItemType.Customization, "Beard");
                // Drops null entries and any prefab whose name contains an underscore, before
                // sorting.
                _hairs.RemoveAll(delegate (ItemDrop item) { return item == null || item.name.Contains("_"); });
                _beards.RemoveAll(delegate (ItemDrop item) { return item == null || item.name.Contains("_"); });
                Sort(_hairs);
                Sort(_beards);
                _builtForDb = id;
            }
            catch (Exception ex)
            {
                Safety.Failed("Appearance.Build", ex);
            }
        }

        private static void Sort(List<ItemDrop> items)
        {
            // Puts entries whose prefab name contains "None" ahead of all others, then orders the
            // rest by localized display name ignoring case; a hair named HairNone comes first
            // whatever its display name.
            items.Sort(delegate (ItemDrop a, ItemDrop b)
            {
                bool noneA = IsNone(a);
                bool noneB = IsNone(b);
                if (noneA != noneB)
                {
                    return noneA ? -1 : 1;
                }

                return string.Compare(DisplayName(a), DisplayName(b), StringComparison.OrdinalIgnoreCase);
            });
        }

        private static bool IsNone(ItemDrop item)
        {
            // Case-insensitive substring test on the prefab name, not the display name.
            return item != null && (item.name.IndexOf("None", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        internal static string DisplayName(ItemDrop item)
        {
            if (item == null)
            {
                return "";
            }

            try
            {
                // Shows the localized shared item name, or the raw token when Localization is not
                // ready; any exception falls back to the prefab name.
                string key = item.m_itemData.m_shared.m_name;
                return (Localization.instance == null) ? key : Localization.instance.Localize(key);
            }
            catch
            {
                return item.name;
            }
        }

        private static PlayerCustomizaton Barber()
        {
            try
            {
                // Prefers the active barber instance; otherwise takes the first PlayerCustomizaton
                // Unity has loaded, including inactive ones. A null result or any exception makes
                // the colour methods use the built-in ramps.
                if (PlayerCustomizaton.m_barberInstance != null)
                {
                    return PlayerCustomizaton.m_barberInstance;
                }

                PlayerCustomizaton[] all = Resources.FindObjectsOfTypeAll<PlayerCustomizaton>();
                return (all != null && all.Length > 0) ? all[0] : null;
            }
            catch
            {
                return null;
            }
        }

        internal static Color SkinColour(float hue)
        {
            PlayerCustomizaton c = Barber();
            Color a = (c != null) ? c.m_skinColor0 : SkinRampA;
            Color b = (c != null) ? c.m_skinColor1 : SkinRampB;
            // hue is clamped to 0..1 and blends between the two ramp ends; with the fallback ramp,
            // hue 0.5 gives (0.71, 0.585, 0.495).
            return Color.Lerp(a, b, Mathf.Clamp01(hue));
        }

        internal static Color HairColour(float tone, float level)
        {
            PlayerCustomizaton c = Barber();
            Color a = (c != null) ? c.m_hairColor0 : HairRampA;
            Color b = (c != null) ? c.m_hairColor1 : HairRampB;
            float lo = (c != null) ? c.m_hairMinLevel : 0.1f;
            float hi = (c != null) ? c.m_hairMaxLevel : 1f;
            // tone picks the colour along the ramp and level picks a brightness factor between lo
            // and hi; with the fallbacks, level 0.75 gives 0.1 + 0.9 × 0.75 = 0.775. Multiplying a
            // Color by a float scales alpha as well as RGB.
            return Color.Lerp(a, b, Mathf.Clamp01(tone)) * Mathf.Lerp(lo, hi, Mathf.Clamp01(level));
        }

        internal static void Apply(VisEquipment vis, Look look)
        {
            if (vis == null)
            {
                return;
            }

            try
            {
                // The model index is clamped into the model array, so a stored 5 with two models
                // becomes 1; with no models SetModel is skipped.
                int maxModel = (vis.m_models == null) ? 0 : vis.m_models.Length;
                if (maxModel > 0)
                {
                    vis.SetModel(Mathf.Clamp(look.Model, 0, maxModel - 1));
                }

                // Missing prefab names are sent as hash 0 through Hash.
                vis.SetHairItem(Hash(look.Hair));
                vis.SetBeardItem(Hash(look.Beard));
                vis.SetSkinColor(Utils.ColorToVec3(SkinColour(look.SkinHue)));
                vis.SetHairColor(Utils.ColorToVec3(HairColour(look.HairTone, look.HairLevel)));
                vis.SetChestItem(Hash(look.Chest));
                vis.SetLegItem(Hash(look.Legs));
                vis.SetHelmetItem(Hash(look.Helmet));
                vis.SetShoulderItem(Hash(look.Cape), 0, 1);
            }
            catch (Exception ex)
            {
                Safety.Failed("Appearance.Apply", ex);
            }
        }

        private static int Hash(string prefabName)
        {
            // Null or empty maps to 0; anything else maps to the same stable hash used for the ZDO
            // keys.
            return string.IsNullOrEmpty(prefabName) ? 0 : prefabName.GetStableHashCode();
        }

        internal static Look Read(ZDO zdo)
        {
            Look look = Look.Default();
            if (zdo == null)
            {
                return look;
            }

            // Absent fields take these defaults: model 0, skin hue and hair tone 0.5, hair level
            // 0.75. Empty hair or beard strings come back as null, while absent chest and legs
            // keep whatever Look.Default supplied.
            look.Model = zdo.GetInt(KeyModel, 0);
            look.Hair = NullIfEmpty(zdo.GetString(KeyHair, ""));
            look.Beard = NullIfEmpty(zdo.GetString(KeyBeard, ""));
            look.SkinHue = zdo.GetFloat(KeySkinHue, 0.5f);
            look.HairTone = zdo.GetFloat(KeyHairTone, 0.5f);
            look.HairLevel = zdo.GetFloat(KeyHairLevel, 0.75f);
            look.Chest = zdo.GetString(KeyChest, look.Chest ?? "");
            look.Legs = zdo.GetString(KeyLegs, look.Legs ?? "");
            look.Helmet = zdo.GetString(KeyHelmet, "");
            look.Cape = zdo.GetString(KeyCape, "");
            return look;
        }

        internal static void Write(ZDO zdo, Look look)
        {
            if (zdo == null)
            {
                return;
            }

            // Null strings are stored as empty strings; Read turns empty hair and beard back into
            // null but leaves empty item names as empty strings.
            zdo.Set(KeyModel, look.Model, false);
            zdo.Set(KeyHair, look.Hair ?? "");
            zdo.Set(KeyBeard, look.Beard ?? "");
            zdo.Set(KeySkinHue, look.SkinHue);
            zdo.Set(KeyHairTone, look.HairTone);
            zdo.Set(KeyHairLevel, look.HairLevel);
            zdo.Set(KeyChest, look.Chest ?? "");
            zdo.Set(KeyLegs, look.Legs ?? "");
            zdo.Set(KeyHelmet, look.Helmet ?? "");
            zdo.Set(KeyCape, look.Cape ?? "");
        }

        private static string NullIfEmpty(string s)
        {
            return string.IsNullOrEmpty(s) ? null : s;
        }

        internal static bool WasSet(ZDO zdo)
        {
            // The skin hue key is the marker: an absent key reads as -1, and any stored
            // non-negative hue counts as set.
            return zdo != null && zdo.GetFloat(KeySkinHue, -1f) >= 0f;
        }
    }
}
