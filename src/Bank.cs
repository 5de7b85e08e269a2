using UnityEngine;

// BRATAVIK Huskarl - The Bank.
//
// Stores gold and the runemarks in the player's custom data, one balance per
// currency and world. A deposit only ever moves runemarks that are not
// locked; withdrawal is unrestricted.

namespace BRATAVIK.Huskarl
{
    internal static class Bank
    {
        // The built-in coin prefab name.
        internal const string CoinPrefab = "Coins";

        private const string RunemarkPrefix = "RM_";

        // Ochre is the plain RM_ runemark.
        private const string OchrePrefab = "RM_Ochre";

        // Custom-data flag marking a runemark that may not be banked.
        private const string RunemarkLockKey = "bratavik.rm.lock";

        // ------------------------------------------------------------- currency

        // Built once per ObjectDB and handed out by reference.
        private static System.Collections.Generic.List<Currency> _currencies;
        /// <summary>
        /// The list is only reused while this matches the current ObjectDB's instance id. -1
        /// together with a null list means nothing has been resolved.
        /// </summary>
        private static int _resolvedFor = -1;

        // Resolved off ObjectDB rather than hand-listed: coins, Ochre, then
        // every item prefab whose name starts with the runemark prefix.
        internal static System.Collections.Generic.List<Currency> Currencies()
        {
            var db = ObjectDB.instance;
            // With no ObjectDB this hands back the last list, or a fresh empty one that is not
            // cached.
            if (db == null) return _currencies ?? new System.Collections.Generic.List<Currency>();

            int dbId = db.GetInstanceID();
            // A different ObjectDB instance rebuilds the list even if Forget was never called.
            if (_currencies != null && dbId == _resolvedFor) return _currencies;

            var found = new System.Collections.Generic.List<Currency>();
            try
            {
                // Coins are added first and Ochre second. Add ignores repeats, so RM_Ochre is not
                // listed again by the prefix scan below.
                Add(found, db, CoinPrefab, true);
                Add(found, db, OchrePrefab, false);

                if (db.m_items != null)
                {
                    foreach (GameObject prefab in db.m_items)
                    {
                        if (prefab == null) continue;
                        // The prefix match is ordinal and case-sensitive.
                        if (!prefab.name.StartsWith(RunemarkPrefix, System.StringComparison.Ordinal)) continue;
                        Add(found, db, prefab.name, false);
                    }
                }
            }
            catch (System.Exception e) { Safety.Failed("Bank.Currencies", e); }

            // The list is cached even after a failure, holding whatever was found before it. It is
            // only rebuilt for a new ObjectDB or after Forget.
            _resolvedFor = dbId;
            _currencies = found;
            return _currencies;
        }

        private static void Add(System.Collections.Generic.List<Currency> into, ObjectDB db, string prefabName, bool gold)
        {
            if (string.IsNullOrEmpty(prefabName)) return;

            // Names are compared exactly, and the first entry for a prefab wins.
            foreach (Currency existing in into)
                if (string.Equals(existing.Prefab, prefabName, System.StringComparison.Ordinal)) return;

            GameObject prefab = db.GetItemPrefab(prefabName);
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // A prefab without an ItemDrop, item data or shared data never becomes a currency, so
            // every listed currency has a Display.
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;

            string display = drop.m_itemData.m_shared.m_name;
            if (string.IsNullOrEmpty(display)) return;

            Sprite[] icons = drop.m_itemData.m_shared.m_icons;
            into.Add(
                new Currency
                {
                    Prefab = prefabName,
                    Display = display,
                    Label = Localise(display),
                    Icon = icons != null && icons.Length > 0 ? icons[0] : null,
                    IsGold = gold,
                });
        }

        // ItemShared.m_name is a localisation key, not an English name, so the
        // label is translated and the key is kept for matching pack items.
        private static string Localise(string name)
        {
            try
            {
                if (Localization.instance == null) return name;
                string localized = Localization.instance.Localize(name);
                // An empty translation falls back to the key itself.
                return string.IsNullOrEmpty(localized) ? name : localized;
            }
            catch (System.Exception e)
            {
                Safety.Failed("Bank.Localise", e);
                return name;
            }
        }

        // For a new world: the ObjectDB is rebuilt and the list must be
        // resolved again.
        internal static void Forget()
        {
            _currencies = null;
            _resolvedFor = -1;
        }

        internal static long WorldUid()
        {
            // Returns 0 when there is no ZNet or the call throws, and that 0 is handed to KeyFor
            // like any other uid.
            try { return ZNet.instance == null ? 0L : ZNet.instance.GetWorldUID(); }
            catch (System.Exception e) { Safety.Failed("Bank.WorldUid", e); return 0L; }
        }

        // ---------------------------------------------------------------- reads

        internal static long Balance(Player player, string prefabName)
        {
            try
            {
                if (player == null || player.m_customData == null) return 0L;

                string key = BRATAVIK.Shared.BankLedger.KeyFor(WorldUid(), prefabName);
                // A null key means there is nowhere to look, so the balance reads as zero.
                if (key == null) return 0L;

                string stored;
                return player.m_customData.TryGetValue(key, out stored) ? BRATAVIK.Shared.BankLedger.Parse(stored) : 0L;
            }
            catch (System.Exception e) { Safety.Failed("Bank.Balance", e); return 0L; }
        }

        private static void Store(Player player, string prefabName, long balance)
        {
            if (player == null || player.m_customData == null) return;
            string key = BRATAVIK.Shared.BankLedger.KeyFor(WorldUid(), prefabName);
            if (key == null) return;

            string value = BRATAVIK.Shared.BankLedger.Format(balance);
            // A null from Format removes the entry instead of storing a value.
            if (value == null) player.m_customData.Remove(key);
            else player.m_customData[key] = value;
        }

        // What is in the pack and free to bank; locked runemarks do not count.
        internal static int InPack(Player player, Currency currency)
        {
            try
            {
                // A default Currency has a null Display and counts nothing.
                if (player == null || string.IsNullOrEmpty(currency.Display)) return 0;
                Inventory inventory = player.GetInventory();
                if (inventory == null) return 0;

                int total = 0;
                foreach (ItemDrop.ItemData item in inventory.GetAllItems())
                {
                    if (!Spendable(item, currency.Display)) continue;
                    total += item.m_stack;
                }
                return total;
            }
            catch (System.Exception e) { Safety.Failed("Bank.InPack", e); return 0; }
        }

        private static bool Spendable(ItemDrop.ItemData item, string display)
        {
            if (item == null || item.m_shared == null) return false;
            // Items are matched on the shared name key, not the prefab name, so the comparison
            // uses Display.
            if (!string.Equals(item.m_shared.m_name, display, System.StringComparison.Ordinal)) return false;
            return !IsLocked(item);
        }

        private static bool IsLocked(ItemDrop.ItemData item)
        {
            if (item.m_customData == null) return false;
            string locked;
            // Only the exact value "1" locks an item. A missing key or any other value leaves it
            // bankable.
            return item.m_customData.TryGetValue(RunemarkLockKey, out locked) && locked == "1";
        }

        // --------------------------------------------------------------- moves

        // Returns what was actually banked: the ledger, locks and the pack all
        // have a say, and the caller reports the truth rather than what was asked.
        internal static int Deposit(Player player, Currency currency, int wanted)
        {
            try
            {
                if (player == null || wanted <= 0) return 0;

                long balance = Balance(player, currency.Prefab);
                // Accepts caps how much the ledger will take on top of the current balance.
                int room = BRATAVIK.Shared.BankLedger.Accepts(balance, wanted);
                if (room <= 0) return 0;

                int available = InPack(player, currency);
                // With room for 500 and 120 in the pack, 120 are taken.
                int count = Mathf.Min(room, available);
                if (count <= 0) return 0;

                // Items leave the pack before the ledger is written, and the credit uses what was
                // taken rather than what was asked. The balance only grows by items that actually
                // left.
                int taken = Take(player, currency, count);
                if (taken <= 0) return 0;

                Store(player, currency.Prefab, BRATAVIK.Shared.BankLedger.Credit(balance, taken));
                return taken;
            }
            catch (System.Exception e) { Safety.Failed("Bank.Deposit", e); return 0; }
        }

        internal static int Withdraw(Player player, Currency currency, int wanted)
        {
            try
            {
                if (player == null || wanted <= 0) return 0;

                long balance = Balance(player, currency.Prefab);
                // Grants caps the withdrawal at what the ledger will release.
                int count = BRATAVIK.Shared.BankLedger.Grants(balance, wanted);
                if (count <= 0) return 0;

                // The prefab is checked for existence BEFORE the ledger is
                // touched. A world that no longer knows this item keeps its
                // balance - taking the number first would destroy it silently.
                GameObject prefab = Prefab(currency.Prefab);
                if (prefab == null)
                {
                    HuskarlPlugin.Log.LogWarning("Huskarl: " + currency.Prefab + " is banked but no longer exists in this world, so it cannot be withdrawn. The balance is untouched.");
                    return 0;
                }

                // The ledger is debited before the items are given, and the reported count is the
                // amount debited.
                Store(player, currency.Prefab, BRATAVIK.Shared.BankLedger.Debit(balance, count));
                Payout.Give(player, prefab, count);
                return count;
            }
            catch (System.Exception e) { Safety.Failed("Bank.Withdraw", e); return 0; }
        }

        // Removes free items of this kind and reports how many left the pack.
        internal static int Take(Player player, Currency currency, int count)
        {
            // Assumes a non-null player; Deposit checks for one before calling.
            Inventory inventory = player.GetInventory();
            if (inventory == null) return 0;

            // GetAllItems hands back the inventory's own list. Iterate a COPY
            // and let RemoveItem edit the real one - mutating the collection
            // you are walking is how a run of moved items gets skipped.
            var snapshot = new System.Collections.Generic.List<ItemDrop.ItemData>(inventory.GetAllItems());

            int remaining = count;
            foreach (ItemDrop.ItemData item in snapshot)
            {
                if (remaining <= 0) break;
                if (!Spendable(item, currency.Display)) continue;

                // Taking 120 from stacks of 50, 50 and 50 removes 50, 50 and then 20.
                int take = Mathf.Min(item.m_stack, remaining);
                inventory.RemoveItem(item, take);
                remaining -= take;
            }
            // Less than count when the pack runs short. A count of zero or below removes nothing
            // and returns 0.
            return count - remaining;
        }

        internal static GameObject Prefab(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return null;
            ObjectDB db = ObjectDB.instance;
            return db == null ? null : db.GetItemPrefab(prefabName);
        }

        // Every currency this character has a positive balance in.
        internal static System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Currency, long>> Holdings(Player player)
        {
            var list = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Currency, long>>();
            foreach (Currency currency in Currencies())
            {
                long balance = Balance(player, currency.Prefab);
                // Zero balances are left out, and the order follows Currencies().
                if (balance > 0) list.Add(new System.Collections.Generic.KeyValuePair<Currency, long>(currency, balance));
            }
            return list;
        }

        // --------------------------------------------------------------- admin

        // Writes a balance directly. Negative floors at zero.
        internal static void Set(Player player, Currency currency, long balance)
        {
            // Only the lower bound is applied here. The console command clamps to the ledger
            // ceiling before calling.
            Store(player, currency.Prefab, balance < 0L ? 0L : balance);
        }

        // Resolved against the same list the panel draws, matching the prefab,
        // raw name or label while ignoring case. Returns false when there is
        // no currency to meet.
        internal static bool Find(string token, out Currency currency)
        {
            // Left as a default Currency when nothing matches, so callers must check the return
            // value.
            currency = default(Currency);
            if (string.IsNullOrEmpty(token)) return false;

            foreach (Currency candidate in Currencies())
            {
                // The first match in list order wins, so coins beat any runemark with the same
                // label.
                if (string.Equals(candidate.Prefab, token, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.Display, token, System.StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(candidate.Label, token, System.StringComparison.OrdinalIgnoreCase))
                {
                    currency = candidate;
                    return true;
                }
            }
            return false;
        }

        // A currency worth banking is one that resolved to a real item.
        internal struct Currency
        {
            internal string Prefab;
            internal string Display; // raw name, for matching pack items
            internal string Label;   // shown to the player, localised
            internal Sprite Icon;
            internal bool IsGold;
        }
    }
}
