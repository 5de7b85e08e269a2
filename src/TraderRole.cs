using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // The trader opens the game's own store. Its wares are stored as "prefab stack price"
    // entries joined by ';' ("Wood 20 10": 20 Wood for 10 gold) and edited one per line.
    internal static class TraderRole
    {
        static HuskarlNpc _npc;
        static bool _open;

        // The game's store, over a Trader holding this NPC's wares. The NPC's own Trader, if its
        // prefab had one, was removed so that it does not take the Use key; this one is switched
        // off and only holds the list.
        internal static void Open(HuskarlNpc npc)
        {
            if (npc == null || StoreGui.instance == null) return;

            // The true argument includes inactive children, so the holder made on an earlier open
            // is found again and no second one is added.
            var trader = npc.GetComponentInChildren<Trader>(true);
            if (trader == null)
            {
                var holder = new GameObject("HuskarlWares");
                holder.transform.SetParent(npc.transform, false);
                trader = holder.AddComponent<Trader>();
                trader.enabled = false;
            }
            trader.m_name = npc.NpcName;
            trader.m_items = Items(npc);

            _npc = npc;
            _open = true;
            StoreGui.instance.Show(trader);
        }

        // Closes the store when its NPC is gone or has stopped trading.
        internal static void Tick()
        {
            if (!_open) return;
            // If the player closed the store themselves, it is only forgotten; Hide is not called
            // again.
            if (!StoreGui.IsVisible())
            {
                _open = false;
                return;
            }
            if (_npc == null || _npc.Role != "trader")
            {
                StoreGui.instance.Hide();
                _open = false;
            }
        }

        static List<Trader.TradeItem> Items(HuskarlNpc npc)
        {
            var items = new List<Trader.TradeItem>();
            // Empty wares split into one empty entry, which Parse rejects, so the store opens with
            // no items.
            foreach (var entry in npc.Wares.Split(';'))
            {
                if (!Parse(entry, out var prefab, out var stack, out var price)) continue;
                // Without an ObjectDB, or for an unknown prefab, the entry is logged and skipped
                // and the rest still load.
                var item = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(prefab);
                var drop = item == null ? null : item.GetComponent<ItemDrop>();
                if (drop == null)
                {
                    HuskarlPlugin.Log.LogWarning("Huskarl: " + npc.NpcName + " sells '" + prefab + "', which is no item in this world, so it is left out of the store.");
                    continue;
                }
                items.Add(new Trader.TradeItem { m_prefab = drop, m_stack = stack, m_price = price });
            }
            return items;
        }

        // The edited text back to stored wares: lines that are not a name and two numbers are dropped.
        internal static string FromEditable(string text)
        {
            var kept = new List<string>();
            // Splits on both '\n' and ';', so a pasted stored string is accepted as well as one
            // ware per line.
            foreach (var line in (text ?? "").Split('\n', ';'))
            {
                // Fields are written back with single spaces and numbers in canonical form: "
                // Wood  020 10" is stored as "Wood 20 10".
                if (Parse(line, out var prefab, out var stack, out var price)) kept.Add(prefab + " " + stack + " " + price);
            }
            return string.Join(";", kept);
        }

        internal static string ToEditable(string wares)
        {
            // Entries are not validated here, so even unparseable stored entries show up for
            // editing.
            return (wares ?? "").Replace(";", "\n");
        }

        // One line for the admin: how many wares and which.
        internal static string Describe(string wares)
        {
            var names = new List<string>();
            foreach (var entry in (wares ?? "").Split(';'))
            {
                // Names are listed without checking the ObjectDB, so wares the store will leave
                // out still appear here.
                if (Parse(entry, out var prefab, out _, out _)) names.Add(prefab);
            }
            if (names.Count == 0) return "no wares, so the store will be empty.";
            return names.Count + (names.Count == 1 ? " ware: " : " wares: ") + string.Join(", ", names) + ".";
        }

        /// <summary>
        /// Any run of whitespace separates fields, and blank runs are dropped, so "  Wood\t20   10
        /// " parses the same as "Wood 20 10". A trailing '\r' from Windows line endings is removed
        /// the same way.
        /// </summary>
        static bool Parse(string line, out string prefab, out int stack, out int price)
        {
            prefab = null;
            stack = price = 0;
            var parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            // Exactly three fields are required, so a prefab name that contains a space can never
            // be stored.
            if (parts.Length != 3) return false;
            prefab = parts[0];
            // Stack must be at least 1 and price at least 0, so free wares are allowed. Invariant
            // culture means the same text parses on every locale. Values past int.MaxValue fail
            // TryParse and drop the line.
            return int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out stack) && stack > 0
                && int.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out price) && price >= 0;
        }
    }
}
