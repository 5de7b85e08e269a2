/*
 * Redraws a player's visible equipment so a disguised item shows the look of another item. After
 * the game sets up the player's visual gear, the postfix reads the nine equipped-item fields and
 * asks Guise which item each one imitates. It then checks that the imitated item is a compatible
 * kind and writes that item's hash, a mapped variant and the real item's quality into the matching
 * VisEquipment slot. Ragdolls and Huskarl NPCs are left as the game drew them. Items with no
 * disguise, or whose imitation cannot be found or worn in that slot, keep their normal look.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    [HarmonyPatch]
    internal static class PlayerSetupVisEquipmentPatch
    {
        private static MethodBase TargetMethod()
        {
            // Resolved by reflection with exact parameter types, so the overload taking a
            // VisEquipment and a bool is the one patched.
            return AccessTools.Method(typeof(Player), "SetupVisEquipment", new[] { typeof(VisEquipment), typeof(bool) });
        }

        private static bool Prepare()
        {
            // When the method is not found, Prepare returns false and Harmony skips this patch
            // instead of failing.
            return TargetMethod() != null;
        }

        [HarmonyPostfix]
        private static void Postfix(Player __instance, VisEquipment visEq, bool isRagdoll)
        {
            try
            {
                if (__instance == null || visEq == null)
                {
                    return;
                }

                if (isRagdoll)
                {
                    return;
                }

                if (__instance.GetComponent<HuskarlNpc>() != null)
                {
                    return;
                }

                Dress(__instance, visEq);
            }
            catch (Exception error)
            {
                Safety.Failed("Player.SetupVisEquipment", error);
            }
        }

        private static void Dress(Player player, VisEquipment visEq)
        {
            Wear(visEq, Field(player, "m_rightItem"), Slot.RightHand);
            Wear(visEq, Field(player, "m_leftItem"), Slot.LeftHand);
            Wear(visEq, Field(player, "m_hiddenRightItem"), Slot.RightBack);
            Wear(visEq, Field(player, "m_hiddenLeftItem"), Slot.LeftBack);
            Wear(visEq, Field(player, "m_helmetItem"), Slot.Helmet);
            Wear(visEq, Field(player, "m_chestItem"), Slot.Chest);
            Wear(visEq, Field(player, "m_legItem"), Slot.Legs);
            Wear(visEq, Field(player, "m_shoulderItem"), Slot.Shoulder);
            Wear(visEq, Field(player, "m_utilityItem"), Slot.Utility);
        }

        private static readonly Dictionary<string, FieldInfo> Fields = new Dictionary<string, FieldInfo>();

        /// <summary>
        /// Field infos are cached by name, including a null for a missing field, so each reflection
        /// lookup happens only once. A missing field yields a null item, and that slot is skipped.
        /// </summary>
        private static ItemDrop.ItemData Field(Player player, string name)
        {
            FieldInfo field;
            if (!Fields.TryGetValue(name, out field))
            {
                field = AccessTools.Field(typeof(Humanoid), name);
                Fields[name] = field;
            }
            return field == null ? null : field.GetValue(player) as ItemDrop.ItemData;
        }

        private static void Wear(VisEquipment visEq, ItemDrop.ItemData item, Slot slot)
        {
            if (item == null)
            {
                return;
            }

            // An empty name means the item is not disguised and keeps its normal look.
            var imitated = Guise.LookOf(item.m_customData);
            if (imitated.Length == 0)
            {
                return;
            }

            if (Guise.IsHidden(item.m_customData))
            {
                // A hidden disguise writes 0 for the hash, variant and quality, replacing what the
                // game put in that slot.
                Put(visEq, slot, 0, 0, 0);
                return;
            }

            var prefab = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(imitated);
            if (prefab == null)
            {
                return;
            }

            var source = prefab.GetComponent<ItemDrop>();
            if (source == null || source.m_itemData == null || source.m_itemData.m_shared == null)
            {
                return;
            }

            var want = GuiseKind.Of(item.m_shared);
            var have = GuiseKind.Of(source.m_itemData.m_shared);
            // Guise.CanWear decides from the kinds of the real and imitated items whether the
            // imitation fits. If it does not, the slot keeps the real item's look.
            if (!Guise.CanWear(want, have))
            {
                return;
            }

            // VisEquipment slots take a stable hash of the prefab name rather than the name
            // itself.
            var hash = imitated.GetStableHashCode();
            var variants = source.m_itemData.m_shared.m_variants;
            // Guise.Variant maps the real item's variant onto the imitated item's variant list,
            // while the quality stays that of the real item.
            var variant = Guise.Variant(item.m_variant, variants);
            var quality = item.m_quality;
            Put(visEq, slot, hash, variant, quality);
        }

        private static void Put(VisEquipment visEq, Slot slot, int hash, int variant, int quality)
        {
            // The setters take different arguments. The hands, backs and shoulder take quality,
            // and some of them also take a variant. Helmet, chest, legs and utility take only the
            // hash.
            switch (slot)
            {
                case Slot.RightHand:
                    visEq.SetRightItem(hash, quality);
                    break;
                case Slot.LeftHand:
                    visEq.SetLeftItem(hash, variant, quality);
                    break;
                case Slot.RightBack:
                    visEq.SetRightBackItem(hash, quality);
                    break;
                case Slot.LeftBack:
                    visEq.SetLeftBackItem(hash, variant, quality);
                    break;
                case Slot.Helmet:
                    visEq.SetHelmetItem(hash);
                    break;
                case Slot.Chest:
                    visEq.SetChestItem(hash);
                    break;
                case Slot.Legs:
                    visEq.SetLegItem(hash);
                    break;
                case Slot.Shoulder:
                    visEq.SetShoulderItem(hash, variant, quality);
                    break;
                case Slot.Utility:
                    visEq.SetUtilityItem(hash);
                    break;
            }
        }

        private enum Slot
        {
            RightHand, LeftHand, RightBack, LeftBack, Helmet, Chest, Legs, Shoulder, Utility
        }
    }
}
