/*
 * Exercises the slot machine's paytable from its text file through to play: console output from
 * huskarl_slots, reloads after editing ConfigSync.Path, the window's lever, stake buttons and auto
 * play, the routed message that carries the server's table to a client, and the Gambling skill.
 * Tests that write the file reload or restart so ConfigSync picks it up before anything is
 * checked. Dispose deletes every paytable file and backup so the next test starts from freshly
 * written defaults. The remaining tests call Slots directly to pin down parsing, rescue, boosting
 * and scaling.
 */
using System;
using System.IO;
using System.Linq;
using BRATAVIK.Huskarl;
using UnityEngine;
using Xunit;

namespace Huskarl.Tests
{
    // The slot machine through the plug-in (its odds on the console, its window, its paytable file
    // and sync, the Gambling skill) and the paytable rules they rest on.
    public class SlotsTests : IDisposable
    {
        // The next world writes a fresh paytable.
        public void Dispose()
        {
            // Matches the file name as a prefix, so backups such as the .v0.bak copy are removed
            // too.
            foreach (string file in Directory.GetFiles(BepInEx.Paths.ConfigPath, ConfigSync.FileName + "*")) File.Delete(file);
        }

        static int Gold => Payout.Gold(Player.m_localPlayer);

        // The slot machine's own sound source, made on its first sound.
        static AudioSource Speaker => UnityEngine.Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None).SingleOrDefault(s => s.name == "HuskarlSfx");

        static void Press(string text)
        {
            var control = StandIn.Screen.First(c => c.Text == text);
            GameHost.Click(control.Rect.center.x, control.Rect.center.y);
        }

        // The lever's housing, the only box of its width.
        static void PullLever()
        {
            var housing = StandIn.Screen.First(c => c.Kind == "Box" && c.Rect.width == 52f);
            GameHost.Click(housing.Rect.center.x, housing.Rect.center.y);
        }

        [Fact]
        public void SlotsShowsTheOddsAndReloadReadsTheEditedFile()
        {
            Harness.Start();
            string shown = GameHost.Command("huskarl_slots");
            Assert.Contains("Huskarl: 20 gold a pull (this machine's own odds), file at " + ConfigSync.Path, shown);
            Assert.Contains("  3 x Fehu          120 Fehu              1 in 62", shown);
            Assert.Contains("  anything else     1 gold                1 in 2", shown);
            Assert.Contains("  pays back 236.8%, breaks even 1 pull in 3.5", shown);
            Assert.Contains("Stake 20 gold, 12.9% of gold comes back, 4.1 Sowilo per 1000 gold staked.", Harness.Capture(() => GameHost.Command("huskarl_slots reload")));

            // Stake 50, Fehu paid in Wood, a Fehu triple at rate 0.25 and every other result at
            // rate 0.75; the fields after a symbol are matches, rate, gold and items, as the
            // FromText test shows.
            File.WriteAllText(ConfigSync.Path, "version 1\nstake 50\nitem Fehu Wood\nFehu 3 0.25 0 30\nGold 0 0.75 5 0\n");
            string reloaded = GameHost.Command("huskarl_slots reload");
            Assert.Contains("Huskarl: paytable reloaded. It reaches each player as they connect.", reloaded);
            Assert.Contains("Huskarl: 50 gold a pull", reloaded);
            // The odds column is one over the rate, rounded: 0.25 shows 1 in 4 and 0.75 shows 1 in
            // 1.
            Assert.Contains("  3 x Fehu          10 Fehu               1 in 4", reloaded);
            Assert.Contains("  anything else     2 gold                1 in 1", reloaded);
            Assert.Contains("  pays back 12.5%", reloaded);
            // Only the file's two rows are listed, so a default row such as the Sowilo triple is
            // gone.
            Assert.DoesNotContain("x Sowilo", reloaded);

            // A deleted file is written afresh with the shipped items, not the ones it had.
            File.Delete(ConfigSync.Path);
            GameHost.Command("huskarl_slots reload");
            // The rewritten file lists the default prefab for Fehu, not the Wood from the deleted
            // file, and the currency follows it.
            Assert.Contains("item Fehu RM_Fehu", File.ReadAllText(ConfigSync.Path));
            Assert.Equal("RM_Fehu", Currency.Of(Symbol.Fehu));
        }

        [Fact]
        public void MachinePaysThePullIntoThePackPlaysAutoAndRefusesAShortPull()
        {
            Harness.Start();
            // Every pull is three gold: 53 gold at 1x, 200 at 5x; a bonus gives three of them free.
            File.WriteAllText(ConfigSync.Path, "version 1\nstake 100\nGold 3 1 160 0\n");
            GameHost.Command("huskarl_slots reload");
            Harness.OpenNpc("gambler");
            Assert.NotNull(StandIn.Find("S L O T S"));
            // The ?. is there because the sound source only exists after a first sound; clearing
            // leaves only this pull's sounds.
            Speaker?.played.Clear();

            Press("500");
            PullLever();
            GameHost.Wait(20f);
            // Either the plain 200 or, with the three free pulls of a bonus, 600.
            Assert.Contains(Gold, new[] { 200, 600 });
            Assert.NotNull(StandIn.Find("3 of a kind    200 gold"));
            var sounds = Speaker.played.Select(clip => clip.name).ToList();
            Assert.Contains("hk_tick", sounds);
            Assert.True(sounds.Count(name => name == "hk_clunk") >= 3);
            Assert.Contains(sounds, name => name == "hk_win" || name == "hk_jackpot");

            // Auto pulls at 1x, each with the lever's sound, until the gold runs out, then stops and says so.
            Speaker.played.Clear();
            Press("100");
            Press("AUTO");
            Assert.NotNull(StandIn.Find("STOP"));
            // Polls once a second for up to 240 seconds until auto play runs out of gold.
            for (int i = 0; i < 240 && StandIn.Find("Out of gold. Auto stopped.") == null; i++) GameHost.Wait(1f);
            Assert.NotNull(StandIn.Find("Out of gold. Auto stopped."));
            Assert.NotNull(StandIn.Find("AUTO"));
            Assert.True(Speaker.played.Count(clip => clip.name == "hk_lever") >= 2);

            // Too little for the stake: the lever refuses and takes nothing.
            int left = Gold;
            Assert.True(left < 100);
            PullLever();
            GameHost.Wait(0.1f);
            Assert.NotNull(StandIn.Find("You need 100 gold for that."));
            Assert.Equal(left, Gold);
        }

        [Fact]
        public void ServerWritesTheFileReadsItBackAndSendsItToAPeerWhoseHandlerTakesIt()
        {
            Harness.Start();
            File.Delete(ConfigSync.Path);
            // Starting again with the file gone writes the defaults, and the log line is read from
            // what Harness.Capture collects.
            Assert.Contains("Huskarl: wrote a starting paytable to " + ConfigSync.Path, Harness.Capture(() => Harness.Start()));
            // The written file must be exactly the default table, stake 20 and default prefabs as
            // ToText renders them.
            Assert.Equal(Slots.ToText(Slots.DefaultTable(), 20, Slots.DefaultPrefabs()), File.ReadAllText(ConfigSync.Path));

            File.WriteAllText(ConfigSync.Path, "version 1\nstake 30\nitem Fehu Wood\nFehu 3 0.5 0 40\nGold 0 0.5 3 0\n");
            Harness.Start();
            Assert.Equal(30, ConfigSync.Stake);
            Assert.Equal("Wood", Currency.Of(Symbol.Fehu));

            // A connecting peer is sent exactly one message, the paytable, whose name and package
            // are kept to be received again below.
            GameHost.Peer();
            var sent = Assert.Single(GameHost.Sent);
            Assert.Equal("BRATAVIK_Huskarl_Slots", sent.Name);

            Harness.Start(server: false);
            Assert.Equal(20, ConfigSync.Stake);
            Assert.Equal("RM_Fehu", Currency.Of(Symbol.Fehu));
            // The same table from a peer that is not the server is not taken.
            ZRoutedRpc.instance.Receive(2L, sent.Name, sent.Package);
            Assert.False(ConfigSync.FromServer);
            Assert.Equal(20, ConfigSync.Stake);
            ZRoutedRpc.instance.Receive(ZRoutedRpc.instance.GetServerPeerID(), sent.Name, sent.Package);
            Assert.True(ConfigSync.FromServer);
            Assert.Equal(30, ConfigSync.Stake);
            Assert.Equal(new[] { (Symbol.Fehu, 3, 40), (Symbol.Coin, 0, 0) }, ConfigSync.Table.Select(p => (p.Symbol, p.Matches, p.Items)));
            Assert.Equal("Wood", ConfigSync.Prefabs[(int)Symbol.Fehu]);
            Assert.Equal("Wood", Currency.Of(Symbol.Fehu));
        }

        [Fact]
        public void GamblingSkillIsRegisteredNamedAndRaisedByAPaidPull()
        {
            Harness.Start();
            Skills skills = Player.m_localPlayer.GetSkills();
            Assert.Contains(skills.m_skills, def => def.m_skill == Gambling.Skill);
            Assert.Equal("Gambling", Localization.instance.Localize("$skill_" + (int)Gambling.Skill));
            Assert.Equal(0f, skills.GetSkillLevel(Gambling.Skill));

            Harness.OpenNpc("gambler");
            Assert.NotNull(StandIn.Find("S L O T S"));
            Press("20");
            PullLever();
            // One paid pull raises the level from 0 to 1 without any wait.
            Assert.Equal(1f, skills.GetSkillLevel(Gambling.Skill));
            Assert.True(Gambling.WinBonus > 0f);
        }

        [Fact]
        public void FromTextReadsVersionPinStakeAndItemsAndSkipsMalformedLines()
        {
            SlotPrize[] table = Slots.FromText(
                "# a comment\nversion 2 pin\nstake 35\nstake -4\nitem Fehu Wood\nitem Nothing Stone\nitem Uruz\n" +
                "Fehu 3 0.5 10 7\nFehu 3 often 0 7\nUruz 2 0.5\nNothing 3 0.5 0 1\nOchre 2 -1 -5 3\n",
                out int stake, out string[] prefabs, out int version, out bool pinned);
            // The second stake line is negative and ignored, so 35 stands; pin after the version
            // number sets pinned.
            Assert.Equal((2, true, 35), (version, pinned, stake));
            // Only item lines with a known symbol and a prefab change their slot, so Fehu becomes
            // Wood and the rest keep their defaults.
            Assert.Equal(new[] { "Coins", "RM_Ochre", "Wood", "RM_Uruz", "RM_Ansuz", "RM_Tiwaz", "RM_Sowilo", "Ruby" }, prefabs);
            // Fehu with a word for its rate, Uruz with too few fields and the unknown Nothing are
            // dropped; Ochre's negative rate and gold become 0 and the row stays.
            Assert.Equal(new[] { (Symbol.Fehu, 3, 0.5, 10, 7), (Symbol.Ochre, 2, 0d, 0, 3) },
                table.Select(p => (p.Symbol, p.Matches, p.Rate, p.Gold, p.Items)));

            // No valid row: the compiled-in table, unpinned at version 0.
            table = Slots.FromText("version two\nstake\nrubbish", out stake, out prefabs, out version, out pinned);
            // Without a single valid row, the result equals the default table and stake, at
            // version 0 and unpinned.
            Assert.Equal(Slots.DefaultTable(), table);
            Assert.Equal((0, false, Slots.DefaultStake), (version, pinned, stake));
        }

        [Fact]
        public void RescueTurnsALossIntoAWin()
        {
            SlotPrize[] table =
            {
                new SlotPrize { Symbol = Symbol.Coin, Matches = 0, Rate = 1d, Gold = 2 },
                new SlotPrize { Symbol = Symbol.Fehu, Matches = 3, Rate = 1e-9, Items = 30 },
            };
            // Without rescue, seed 7 lands on the coin row, rate 1 against Fehu's 1e-9, whose
            // Matches is 0.
            Assert.Equal(0, Slots.Spin(table, 1, new System.Random(7), 0f, false).Prize.Matches);
            SpinResult rescued = Slots.Spin(table, 1, new System.Random(7), 1f, false);
            Assert.Equal(Symbol.Fehu, rescued.Prize.Symbol);
            Assert.Equal(new[] { Symbol.Fehu, Symbol.Fehu, Symbol.Fehu }, rescued.Reels);
            // Rescue 1 gives the nearly impossible Fehu triple, with Items 10 rather than the
            // row's 30.
            Assert.Equal(10, rescued.Items);
        }

        [Fact]
        public void BoostedLeavesTheGivenTableUnchanged()
        {
            SlotPrize[] table = Slots.DefaultTable();
            SlotPrize[] boosted = Slots.Boosted(table);
            Assert.Equal(Slots.DefaultTable(), table);
            // The last row's rate is cut to 0.4 of its value and the first row's raised, while the
            // total stays the same to nine places.
            Assert.Equal(table[^1].Rate * 0.4, boosted[^1].Rate, 9);
            Assert.True(boosted[0].Rate > table[0].Rate);
            Assert.Equal(Slots.TotalRate(table), Slots.TotalRate(boosted), 9);
        }

        [Fact]
        public void ScaledKeepsAFloorOfOneForANonzeroPrize()
        {
            Assert.Equal(1, Slots.Scaled(1, 1));
            Assert.Equal(0, Slots.Scaled(0, 10));
            // A prize of 5 at factor 1 comes out 2, while 1 still gives 1: any nonzero prize keeps
            // at least one.
            Assert.Equal(2, Slots.Scaled(5, 1));
            Assert.Equal(125, Slots.Scaled(100, 5));
        }

        [Fact]
        public void AnOldFileIsMovedAsideUnlessPinned()
        {
            Harness.Start();
            const string old = "stake 30\nitem Fehu Wood\nGold 0 1 5 0\n";
            File.WriteAllText(ConfigSync.Path, old);
            ConfigSync.LoadFromDisk();
            // A file with no version line counts as version 0, is copied whole to .v0.bak and is
            // replaced by a version 1 default table.
            Assert.Equal(old, File.ReadAllText(ConfigSync.Path + ".v0.bak"));
            Assert.Contains("\nversion 1\n", File.ReadAllText(ConfigSync.Path).Replace("\r", ""));
            Assert.Equal((20, Slots.DefaultTable().Length), (ConfigSync.Stake, ConfigSync.Table.Length));
            Assert.Contains("item Fehu RM_Fehu", File.ReadAllText(ConfigSync.Path));
            Assert.Equal("RM_Fehu", Currency.Of(Symbol.Fehu));

            File.Delete(ConfigSync.Path + ".v0.bak");
            File.WriteAllText(ConfigSync.Path, "version 0 pin\n" + old);
            ConfigSync.LoadFromDisk();
            Assert.False(File.Exists(ConfigSync.Path + ".v0.bak"));
            // Pinned at version 0, the same contents are kept as they are: no backup, stake 30 and
            // the file's one row.
            Assert.Equal((30, 1), (ConfigSync.Stake, ConfigSync.Table.Length));
        }
    }
}
