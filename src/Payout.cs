using UnityEngine;

// BRATAVIK Huskarl - Payout.
//
// Moves items between the local player's pack and the games. A symbol is
// paid in the item Currency resolves for it in this world, and counted and
// taken the way the bank does it, so a locked runemark is never staked.

namespace BRATAVIK.Huskarl
{
    internal static class Payout
    {
        // Gives in whole stacks. What the pack has no room for is dropped at the
        // player's feet rather than lost: the caller has already paid for it.
        internal static void Give(Player player, GameObject prefab, int count)
        {
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            if (player == null || drop == null) return;

            // Max(1, …) keeps the loop finite for a prefab with no stack size. Example: 250 at a
            // stack of 100 goes in as 100, 100 and 50.
            int stack = Mathf.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
            Inventory inventory = player.GetInventory();
            while (count > 0)
            {
                int chunk = Mathf.Min(stack, count);
                count -= chunk;
                // A chunk is spilled when the pack reports no room or AddItem returns null. A
                // count of 0 or less gives nothing.
                if (inventory != null && inventory.CanAddItem(prefab, chunk) && inventory.AddItem(prefab, chunk) != null) continue;

                // One metre above the player. Save stores the stack count set on the dropped item.
                GameObject spilled = Object.Instantiate(prefab, player.transform.position + Vector3.up, Quaternion.identity);
                spilled.GetComponent<ItemDrop>().m_itemData.m_stack = chunk;
                spilled.GetComponent<ItemDrop>().Save();
            }
        }

        internal static void GiveOf(Player player, Symbol symbol, int count)
        {
            Give(player, Bank.Prefab(Currency.Of(symbol)), count);
        }

        internal static int CountOf(Player player, Symbol symbol)
        {
            return Bank.InPack(player, Of(symbol));
        }

        // All or nothing: when the pack is short, nothing is taken.
        internal static bool TakeOf(Player player, Symbol symbol, int count)
        {
            Bank.Currency currency = Of(symbol);
            if (Bank.InPack(player, currency) < count) return false;
            // Also false when Bank.Take removes a different number than asked.
            return Bank.Take(player, currency, count) == count;
        }

        internal static int Gold(Player player)
        {
            return CountOf(player, Symbol.Coin);
        }

        internal static bool TakeGold(Player player, int count)
        {
            return TakeOf(player, Symbol.Coin, count);
        }

        // Pays a pull its gold in coins and its items in the prize symbol's item,
        // and says what that came to, named as what was really given.
        internal static string Pay(Player player, SpinResult spin)
        {
            string paid = "";
            if (spin.Items > 0)
            {
                GiveOf(player, spin.Prize.Symbol, spin.Items);
                paid = spin.Items + " " + (Has(spin.Prize.Symbol) ? Slots.Name(spin.Prize.Symbol) : Currency.Of(spin.Prize.Symbol));
            }
            if (spin.Gold > 0)
            {
                GiveOf(player, Symbol.Coin, spin.Gold);
                paid += (paid.Length > 0 ? " and " : "") + spin.Gold + " gold";
            }
            // "nothing" when the pull paid neither items nor gold.
            return paid.Length > 0 ? paid : "nothing";
        }

        // Whether this world pays the symbol in its own item rather than a fallback.
        internal static bool Has(Symbol symbol)
        {
            // The symbol's value indexes PreferredPrefab, so that array must follow the enum's
            // order.
            return Currency.Of(symbol) == Slots.PreferredPrefab[(int)symbol];
        }

        // The bank matches pack items by their shared name.
        private static Bank.Currency Of(Symbol symbol)
        {
            GameObject prefab = Bank.Prefab(Currency.Of(symbol));
            ItemDrop drop = prefab == null ? null : prefab.GetComponent<ItemDrop>();
            // Display is null when the item cannot be resolved.
            return new Bank.Currency { Display = drop == null ? null : drop.m_itemData.m_shared.m_name };
        }
    }
}
