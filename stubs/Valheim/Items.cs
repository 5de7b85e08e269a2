// A plain stand-in for Valheim: items (ObjectDB, ItemDrop and its ItemData) and the inventory they
// stack in.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// Every item prefab of the game.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    void Awake() => instance = this;
    void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name) => m_items.Find(p => p != null && p.name == name);
    public GameObject GetItemPrefab(int hash) => m_items.Find(p => p != null && p.name.GetStableHashCode() == hash);

    public List<ItemDrop> GetAllItems(ItemDrop.ItemData.ItemType type, string startWith)
    {
        var found = new List<ItemDrop>();
        foreach (GameObject prefab in m_items)
        {
            var drop = prefab.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData.m_shared.m_itemType == type && prefab.name.StartsWith(startWith)) found.Add(drop);
        }
        return found;
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // Writes the item to its networked object. Items on the stand-in's ground are not networked, so
    // m_itemData is already all there is.
    public void Save() { }

    public class ItemData
    {
        public int m_stack = 1;
        public int m_quality = 1;
        public int m_variant;
        public bool m_equipped;
        public SharedData m_shared = new SharedData();
        public Dictionary<string, string> m_customData = new Dictionary<string, string>();
        public GameObject m_dropPrefab;

        public enum ItemType
        {
            None = 0, Material = 1, OneHandedWeapon = 3, Bow = 4, Shield = 5, Helmet = 6, Chest = 7, Customization = 10,
            Legs = 11, TwoHandedWeapon = 14, Torch = 15, Shoulder = 17, Utility = 18, Tool = 19, Attach_Atgeir = 20,
            TwoHandedWeaponLeft = 22
        }

        public enum AnimationState { Unarmed, OneHanded, Torch = 5 }

        // What every item of one kind has in common.
        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_value;
            public float m_weight = 1f;
            public Sprite[] m_icons = new Sprite[0];
            public int m_variants;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
            public AnimationState m_animationState;
            public ItemType m_attachOverride;
        }

        public ItemData Clone()
        {
            var copy = (ItemData)MemberwiseClone();
            copy.m_customData = new Dictionary<string, string>(m_customData);
            return copy;
        }

        public bool IsEquipable()
        {
            var t = m_shared.m_itemType;
            return t != ItemType.None && t != ItemType.Material && t != ItemType.Customization;
        }

        // The text the inventory shows when the item is pointed at.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetTooltip(int stackOverride = -1)
        {
            int stack = stackOverride >= 0 ? stackOverride : m_stack;
            string text = "<b>" + m_shared.m_name + "</b>\n$item_weight: " +
                          (m_shared.m_weight * stack).ToString("0.0");
            if (m_shared.m_value > 0) text += "\n$item_value: " + (m_shared.m_value * stack);
            if (m_shared.m_maxStackSize > 1) text += "\n$item_stack: " + stack + "/" + m_shared.m_maxStackSize;
            return Localization.instance.Localize(text);
        }
    }
}

// A grid of slots; items of one kind stack up to their m_maxStackSize.
public class Inventory
{
    public int m_width, m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// The name and background are dropped here. The game's inventory keeps both.
    /// </summary>
    public Inventory(string name, Sprite bkg, int w, int h)
    {
        m_width = w;
        m_height = h;
    }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public bool HaveEmptySlot() => m_inventory.Count < m_width * m_height;

    // Room for that many of the prefab's item: in its stacks here and in empty slots.
    public bool CanAddItem(GameObject prefab, int stack = -1)
    {
        var data = prefab.GetComponent<ItemDrop>().m_itemData;
        int max = data.m_shared.m_maxStackSize, room = (m_width * m_height - m_inventory.Count) * max;
        foreach (var have in m_inventory) if (have.m_shared.m_name == data.m_shared.m_name) room += max - have.m_stack;
        return room >= (stack < 0 ? data.m_stack : stack);
    }

    // The item added, or null when some of it did not fit.
    public ItemDrop.ItemData AddItem(GameObject prefab, int amount)
    {
        var item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        return AddItem(item) ? item : null;
    }

    // Fills the stacks already there, then empty slots; false when some of it did not fit.
    public bool AddItem(ItemDrop.ItemData item)
    {
        int max = item.m_shared.m_maxStackSize, left = item.m_stack;
        foreach (var have in m_inventory)
        {
            if (left == 0 || have.m_shared.m_name != item.m_shared.m_name || have.m_quality != item.m_quality) continue;
            int put = Mathf.Min(left, max - have.m_stack);
            if (put <= 0) continue;
            have.m_stack += put;
            left -= put;
        }
        while (left > 0 && HaveEmptySlot())
        {
            var part = left == item.m_stack && left <= max ? item : item.Clone();
            part.m_stack = Mathf.Min(left, max);
            left -= part.m_stack;
            m_inventory.Add(part);
        }
        return left == 0;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= amount;
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }

    public int CountItems(string name)
    {
        int count = 0;
        foreach (var item in m_inventory) if (item.m_shared.m_name == name) count += item.m_stack;
        return count;
    }
}
