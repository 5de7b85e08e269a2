using System;
using System.Globalization;
using System.IO;
using BRATAVIK.Shared;

namespace BRATAVIK.Huskarl
{
    /// <summary>
    /// The slot paytable, authoritative on the server.
    ///
    /// The machine itself is open SOURCE, so anyone with a copy of BepInEx can point a
    /// client at a file with different odds in it. The payouts are therefore chosen
    /// here, on the machine that has to pay for them.
    ///
    /// On a server the numbers come from the file this machine reads and, when a
    /// player signs on, are sent to them. On a client they come from what the
    /// server sent and nothing else.
    /// </summary>
    internal static class ConfigSync
    {
        /// <summary>
        /// Both ends register and send under this one name, so a server and a client must agree on
        /// it exactly or the paytable is never delivered.
        /// </summary>
        private const string RpcName = "BRATAVIK_Huskarl_Slots";
        internal const string FileName = "bratavik.valheim.huskarl.slots.cfg";

        /// <summary>
        /// The RPC object the handler was last bound to. It is compared by reference, not by value.
        /// </summary>
        private static ZRoutedRpc _registeredOn;

        /// <summary>
        /// The rates in force on this machine, server or otherwise.
        /// </summary>
        internal static SlotPrize[] Table { get; private set; } = Slots.DefaultTable();

        /// <summary>Gold per pull, as the server decides it.</summary>
        internal static int Stake { get; private set; } = Slots.DefaultStake;

        /// <summary>
        /// What each row of the table is made of, in the same order as the table.
        /// </summary>
        internal static string[] Prefabs { get; private set; } = Slots.DefaultPrefabs();

        /// <summary>True once the server has been heard from. Shown on a machine so
        /// anyone reading a bug report can tell which side the numbers came from.</summary>
        internal static bool FromServer { get; private set; }

        /// <summary>
        /// Lives in the BepInEx config directory of whichever machine runs this, so a client's own
        /// copy is never what it plays by.
        /// </summary>
        internal static string Path => System.IO.Path.Combine(BepInEx.Paths.ConfigPath, FileName);

        // ------------------------------------------------------------- lifecycle

        internal static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Without an RPC object nothing is bound, and a server does not load its file or hook
            // new peers either.
            if (rpc == null) return;

            // Register once per ZRoutedRpc. The game builds a fresh one for every
            // scene, so testing for the instance rather than a flag is what keeps
            // the message from being bound two or three times over.
            if (!ReferenceEquals(_registeredOn, rpc))
            {
                rpc.Register<ZPackage>(RpcName, OnReceived);
                _registeredOn = rpc;
            }

            var net = ZNet.instance;
            if (net != null && net.IsServer())
            {
                // The file is loaded before peers are hooked, so the first player to join is sent
                // the file's numbers rather than the defaults.
                LoadFromDisk();
                // Every peer that joins from here on is sent the table this machine holds.
                rpc.m_onNewPeer += OnNewPeer;
            }
            else
            {
                // A client starts from the compiled-in defaults and waits. If the
                // server has nothing to say about the paytable, these are what get used.
                FromServer = false;
            }
        }

        /// <summary>
        /// Move an out-of-date paytable aside and write the current one, so a stale
        /// file can never win again.
        ///
        /// A pinned file is used as-is and never replaced.
        /// </summary>
        private static void Migrate(int from)
        {
            try
            {
                // For example, a file at version 0 goes to the same path with ".v0.bak" on the
                // end.
                string aside = Path + ".v" + from.ToString(CultureInfo.InvariantCulture) + ".bak";
                // An older backup at the same name is removed first, because File.Move throws when
                // the target already exists.
                if (File.Exists(aside)) File.Delete(aside);
                File.Move(Path, aside);
                Prefabs = Slots.DefaultPrefabs(); Currency.Forget();
                File.WriteAllText(Path, Slots.ToText(Slots.DefaultTable(), Slots.DefaultStake, Currency.Sensible()));

                // Table and Stake switch to the defaults only once the new file is written. If the
                // move or the write throws, they keep the values just loaded.
                Table = Slots.DefaultTable();
                Stake = Slots.DefaultStake;

                HuskarlPlugin.Log.LogWarning($"Huskarl: this server's paytable was version {from} and the mod ships 1, " +
                    $"so it has been REPLACED with the current one. Your old file is at {aside}. " +
                    $"If you had tuned it and want it back, copy it over {Path} and add 'pin' to its version line - " +
                    "a pinned paytable is never touched again.");
            }
            catch (Exception e)
            {
                Safety.Failed("ConfigSync.Migrate", e);
                HuskarlPlugin.Log.LogWarning($"Huskarl: could not replace the out-of-date paytable at {Path}. The old one is still in use. Delete it by hand to get the current one.");
            }
        }

        /// <summary>
        /// Runs when ZNet is destroyed, so the next session starts from the defaults rather than
        /// the last server's numbers.
        /// </summary>
        internal static void Reset()
        {
            Table = Slots.DefaultTable();
            Stake = Slots.DefaultStake;
            Prefabs = Slots.DefaultPrefabs();
            FromServer = false;
        }

        /// <summary>
        /// Read the file this machine's config directory holds. On a server that is
        /// the authoritative copy.
        /// </summary>
        internal static void LoadFromDisk()
        {
            try
            {
                // On a first run the defaults are written out and used, and no checks are needed.
                if (!File.Exists(Path))
                {
                    Prefabs = Slots.DefaultPrefabs(); Currency.Forget();
                    File.WriteAllText(Path, Slots.ToText(Slots.DefaultTable(), Slots.DefaultStake, Currency.Sensible()));
                    Table = Slots.DefaultTable();
                    Stake = Slots.DefaultStake;
                    HuskarlPlugin.Log.LogInfo($"Huskarl: wrote a starting paytable to {Path}.");
                    return;
                }

                // Version and pin come from the file itself. They decide below whether the file is
                // replaced.
                Table = Slots.FromText(File.ReadAllText(Path), out int cost, out string[] prefabs, out int version,
                                       out bool pinned);
                Prefabs = prefabs;
                Currency.Forget();
                Stake = cost;

                // A file written by an older mod is replaced outright, once, rather
                // than trusted because nothing in it is internally wrong - which is
                // what let a file of yesterday's pricing through indefinitely.
                // See Migrate for why it is moved aside rather than edited in place.
                if (!pinned && version < Slots.PaytableVersion) Migrate(version);

                // This check runs after any migration, so it judges the table that will actually
                // be used.
                double total = Slots.TotalRate(Table);
                // The tolerance is half a percent: rates adding to 0.996 pass, and 0.994 warns.
                if (Math.Abs(total - 1.0) > 0.005)
                    HuskarlPlugin.Log.LogWarning($"Huskarl: the paytable's rates add up to {total:0.####} rather than 1. " +
                        "It will still work - the odds are shared out in proportion - but the numbers in the file are not the odds you get.");

                if (!Slots.HasTrigger(Table))
                    HuskarlPlugin.Log.LogWarning($"Huskarl: this paytable has no Bonus row, so it was written before the bonus round existed. " +
                        "The default trigger is being used so the round still works, but this file almost certainly pays far less than the current one too. " +
                        $"Delete {Path} on the SERVER and restart it to regenerate a current paytable.");

                // GoldReturn is a fraction, shown as a percent. A return of 0.92 prints as 92.0%,
                // and Sowilo is scaled to a rate per 1000 gold.
                HuskarlPlugin.Log.LogInfo($"Huskarl: paytable loaded. Stake {Stake} gold, " +
                    $"{Slots.GoldReturn(Table, Stake) * 100:0.0}% of gold comes back, " +
                    $"{Slots.SowiloPer(Table, Stake) * 1000:0.0} Sowilo per 1000 gold staked.");
            }
            catch (Exception e)
            {
                Safety.Failed("ConfigSync.LoadFromDisk", e);
                // A file that fails to load falls back to the defaults. Prefabs keep whatever they
                // held before.
                Table = Slots.DefaultTable(); Stake = Slots.DefaultStake;
            }
        }

        private static void OnNewPeer(long peerId)
        {
            try
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null) return;

                // Layout: format int, stake int, then the table as text. OnReceived reads in
                // exactly this order.
                var package = new ZPackage();
                package.Write(1);
                package.Write(Stake);
                package.Write(Slots.ToText(Table, Stake, Prefabs));
                // Routed to the new peer alone. Players already connected are not sent it again.
                rpc.InvokeRoutedRPC(peerId, RpcName, package);
            }
            catch (Exception e)
            {
                Safety.Failed("ConfigSync.OnNewPeer", e);
            }
        }

        private static void OnReceived(long sender, ZPackage package)
        {
            try
            {
                var net = ZNet.instance;
                if (net == null || net.IsServer())     // a server already knows
                {
                    HuskarlPlugin.Log.LogWarning($"Huskarl: ignoring a paytable pushed by {sender}; this instance is the server.");
                    return;
                }
                if (sender != ZRoutedRpc.instance.GetServerPeerID()) return;     // only the server's word counts

                // The first int is the format. Only format 1 is understood.
                int version = package.ReadInt();
                // On a mismatch the values already in force stay: the defaults, or whatever Reset
                // left.
                if (version != 1)
                {
                    HuskarlPlugin.Log.LogError($"Huskarl: the server sent a paytable in format {version}, which this version does not understand. One side needs updating. The machine will run on its built-in odds.");
                    return;
                }

                package.ReadInt();
                // The separate stake int has just been read and dropped. The stake used comes from
                // the text.
                string text = package.ReadString();
                Table = Slots.FromText(text, out int cost, out string[] prefabs);
                Stake = cost;
                Prefabs = prefabs;
                Currency.Forget();
                // Set only after the table, stake and prefabs are all in place, so it never claims
                // a half-applied table.
                FromServer = true;
                HuskarlPlugin.Log.LogInfo($"Huskarl: the server's paytable is in force. Stake {Stake} gold.");
            }
            catch (Exception e)
            {
                Safety.Failed("ConfigSync.OnReceived", e);
            }
        }
    }

    // ------------------------------------------------------------ lifecycle hooks

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")]
    internal static class ZNetAwakePatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // ZNet wakes once per session, so Register runs again for each new RPC object.
                ConfigSync.Register();
            }
            catch (Exception e)
            {
                Safety.Failed("ZNet.Awake", e);
            }
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(ZNet), "OnDestroy")]
    internal static class ZNetOnDestroyPatch
    {
        [HarmonyLib.HarmonyPostfix]
        private static void Postfix()
        {
            try
            {
                // Clears what this session learned, so a client joining a different server starts
                // over from the defaults.
                ConfigSync.Reset();
            }
            catch (Exception e)
            {
                Safety.Failed("ZNet.OnDestroy", e);
            }
        }
    }
}
