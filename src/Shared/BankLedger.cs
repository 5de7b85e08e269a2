using System;
using System.Globalization;
using System.Text;

namespace BRATAVIK.Shared
{
    // The bank ledger: one whole-number balance per prefab and world, stored as
    // an invariant string at key bratavik.hk.bank.{worldUid}.{prefabName} and held
    // between zero and the ceiling.
    internal static class BankLedger
    {
        internal const string Prefix = "bratavik.hk.bank.";
        internal const long Ceiling = 1000000000000L;

        internal static string KeyFor(long worldUid, string prefabName)
        {
            // There is no key without a prefab name; callers get null.
            if (string.IsNullOrEmpty(prefabName)) return null;
            return Prefix + worldUid.ToString(CultureInfo.InvariantCulture) + "." + prefabName;
        }

        // a missing, unreadable or non-positive value reads as 0; anything above
        // the ceiling reads as the ceiling
        internal static long Parse(string stored)
        {
            if (string.IsNullOrEmpty(stored)) return 0L;
            long v;
            if (!long.TryParse(stored, NumberStyles.Integer, CultureInfo.InvariantCulture, out v)) return 0L;
            if (v <= 0L) return 0L;
            return v <= Ceiling ? v : Ceiling;
        }

        // the stored form. 0 stays absent: an empty key and a 0 read identically.
        internal static string Format(long balance)
        {
            if (balance <= 0L) return null;
            return (balance > Ceiling ? Ceiling : balance).ToString(CultureInfo.InvariantCulture);
        }

        internal static long Room(long balance)
        {
            long b = balance < 0L ? 0L : balance;
            // Negative balances count as zero, and a balance at or above the ceiling has no room.
            return b >= Ceiling ? 0L : Ceiling - b;
        }

        // how much of `wanted` still fits under the ceiling
        internal static int Accepts(long balance, int wanted)
        {
            if (wanted <= 0) return 0;
            long room = Room(balance);
            if (room <= 0L) return 0;
            // The cast only runs when room is under wanted, so it fits in an int.
            return room >= wanted ? wanted : (int)room;
        }

        // balance + amount, saturating at the ceiling
        internal static long Credit(long balance, int amount)
        {
            long b = balance < 0L ? 0L : balance;
            if (amount <= 0) return b;
            // The sum is taken in long; with b at most the ceiling, adding any int stays far from
            // long's limit.
            long next = b + amount;
            return next <= Ceiling ? next : Ceiling;
        }

        // how much of `wanted` the balance can pay out
        internal static int Grants(long balance, int wanted)
        {
            if (wanted <= 0) return 0;
            long b = balance < 0L ? 0L : balance;
            if (b <= 0L) return 0;
            // Likewise b is below wanted here, so the cast cannot overflow.
            return b >= wanted ? wanted : (int)b;
        }

        // balance - amount, never below 0
        internal static long Debit(long balance, int amount)
        {
            long b = balance < 0L ? 0L : balance;
            if (amount <= 0) return b;
            long next = b - amount;
            return next > 0L ? next : 0L;
        }

        // the shown figure: 1234567 -> "1 234 567"; up to four digits stay bare
        internal static string Pretty(long balance)
        {
            if (balance <= 0L) return "0";
            string digits = balance.ToString(CultureInfo.InvariantCulture);
            if (digits.Length <= 4) return digits;
            var sb = new StringBuilder(digits.Length + digits.Length / 3);
            // The leading group takes the leftover digits: 12345 has length 5, so first is 2,
            // giving "12 345"; a length that is a multiple of three starts with a full group.
            int first = digits.Length % 3;
            if (first == 0) first = 3;
            sb.Append(digits, 0, first);
            for (int i = first; i < digits.Length; i += 3)
            {
                sb.Append(' ');
                sb.Append(digits, i, 3);
            }
            return sb.ToString();
        }

        internal static bool IsBankKey(string key)
        {
            return !string.IsNullOrEmpty(key) && key.StartsWith(Prefix, StringComparison.Ordinal);
        }

        internal static string PrefabIn(string key)
        {
            if (!IsBankKey(key)) return null;
            // The search starts past the prefix, so the first dot found ends the world uid; a
            // prefab name containing dots comes back whole.
            int dot = key.IndexOf('.', Prefix.Length);
            if (dot < 0 || dot + 1 >= key.Length) return null;
            return key.Substring(dot + 1);
        }
    }
}
