/*
 * Gives the spinning player a chance at each vehicle key item in turn. Each key is rolled on its
 * own against the stake-scaled weight divided by the configured one-in value. A key whose prefab
 * is found is handed over through Payout.Give with a centre-screen message, and any exception goes
 * to Safety.Failed so the spin itself carries on.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace BRATAVIK.Huskarl
{
    // Each spin has a small chance, scaled by the gold staked against the configured
    // stake, of awarding a vehicle key. The keys belong to another mod and are only
    // given when their prefabs are installed.
    internal static class RareDrop
    {
        private sealed class Key
        {
            public string Prefab;
            public string Won;
            /// <summary>
            /// Set the first time a key comes up without its prefab. Because Keys is static, the
            /// notice is logged at most once per key for the session.
            /// </summary>
            public bool Missing;
        }

        private static readonly Key[] Keys = new Key[]
        {
            new Key { Prefab = "SK_CarKey",      Won = "A car key!" },
            new Key { Prefab = "SK_LowriderKey", Won = "A lowrider key!" },
            new Key { Prefab = "SK_PlaneKey",    Won = "An aeroplane key!" },
            new Key { Prefab = "SK_BikeKey",     Won = "A motorcycle key!" }
        };

        internal static void Roll(Player player, int wagerGold)
        {
            try
            {
                if (player == null || wagerGold <= 0) return;
                int oneIn = HuskarlPlugin.CarKeyOneIn?.Value ?? 0;
                // An unset config entry reads as 0, so a missing entry or a non-positive value
                // turns drops off entirely.
                if (oneIn <= 0) return;

                // Example: staking 50 against a stake of 100 gives a weight of 0.5, and with oneIn
                // 200 each key's chance is 0.0025. Max(1, …) keeps a zero or negative stake from
                // dividing by zero.
                float weight = (float)wagerGold / Mathf.Max(1, ConfigSync.Stake);

                foreach (Key key in Keys)
                {
                    // Each key is rolled separately, so one spin can award more than one key.
                    if (Random.value >= weight / oneIn) continue;

                    GameObject reward = ObjectDB.instance == null ? null : ObjectDB.instance.GetItemPrefab(key.Prefab);
                    if (reward == null)
                    {
                        if (!key.Missing)
                        {
                            key.Missing = true;
                            HuskarlPlugin.Log.LogInfo(
                                "Huskarl: " + key.Prefab + " came up but is not installed here, so nothing was given. " +
                                "This is not a problem.");
                        }
                        continue;
                    }

                    Payout.Give(player, reward, 1);
                    player.Message(MessageHud.MessageType.Center, key.Won);
                    HuskarlPlugin.Log.LogInfo("Huskarl: " + key.Prefab + " was won.");
                }
            }
            catch (System.Exception ex) { Safety.Failed("RareDrop.Roll", ex); }
        }
    }
}
