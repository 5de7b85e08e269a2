namespace BRATAVIK.Huskarl
{
    internal static class GuiseKind
    {
        /// <summary>Reads the look from what an item's shared data says it is.</summary>
        internal static Guise.Kind Of(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) { return default(Guise.Kind); }

            return Guise.KindOf((int)shared.m_itemType, (int)shared.m_skillType, (int)shared.m_animationState,
                (int)shared.m_attachOverride);
        }

        /// <summary>
        /// Can a Huskarl put this on as part of its kit rather than hold it?
        ///
        /// Helmets, chest pieces, leg pieces, shoulder pieces and utility items.
        /// </summary>
        internal static bool Hideable(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) { return false; }

            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.Helmet
                   || type == ItemDrop.ItemData.ItemType.Chest
                   || type == ItemDrop.ItemData.ItemType.Legs
                   || type == ItemDrop.ItemData.ItemType.Shoulder
                   || type == ItemDrop.ItemData.ItemType.Utility;
        }

        /// <summary>
        /// Can a Huskarl hold this in its hands?
        ///
        /// Weapons, bows, shields, torches and tools.
        /// </summary>
        internal static bool Holdable(ItemDrop.ItemData.SharedData shared)
        {
            if (shared == null) { return false; }

            ItemDrop.ItemData.ItemType type = shared.m_itemType;
            return type == ItemDrop.ItemData.ItemType.OneHandedWeapon
                   || type == ItemDrop.ItemData.ItemType.Bow
                   || type == ItemDrop.ItemData.ItemType.Shield
                   || type == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                   || type == ItemDrop.ItemData.ItemType.Torch
                   || type == ItemDrop.ItemData.ItemType.Tool
                   || type == ItemDrop.ItemData.ItemType.Attach_Atgeir
                   || type == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }
    }
}
