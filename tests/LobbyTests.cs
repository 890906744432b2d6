/*
 * The lobby's jobs: the plug-in's start with its config file, spawning on hotkeys up to MaxBots,
 * removing every bot, the private-server guard and the character bots.
 */
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Xunit;
using static FriendsChaos.Tests.Play;

namespace FriendsChaos.Tests
{
    public class LobbyTests
    {
        public LobbyTests() => Fresh();

        [Fact]
        public void StartReadsTheConfigFileAndAppliesEveryPatch()
        {
            // For every HarmonyPatch attribute on a type in the plug-in's assembly, the patched
            // method is looked up by declaring type and name, and Plugin.Id must be among its
            // patch owners.
            foreach (var patch in typeof(Plugin).Assembly.GetTypes().SelectMany(t => t.GetCustomAttributes<HarmonyPatch>()))
                Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(patch.info.declaringType, patch.info.methodName)).Owners);

            // MaxBots = 2 in the config file
            Game.Key(KeyCode.F9);
            // F9 fills the lobby up to MaxBots, so the count after 3 s shows the limit in force.
            Run(3);
            Assert.Equal(2, BotPlayers.Brains.Count);
        }

        [Fact]
        public void HotkeysSpawnBotsOneAtATimeUpToMaxBots()
        {
            Plugin.MaxBots.Value = 3;
            Game.Key(KeyCode.F6);
            // F6 spawns one bot at once.
            Assert.Single(BotPlayers.Brains);
            // one each 0.15 s
            Game.Key(KeyCode.F8);
            // F8 queues the rest, so nothing more appears in the same frame.
            Assert.Single(BotPlayers.Brains);
            Run(0.15f);
            Assert.Equal(2, BotPlayers.Brains.Count);
            Run(2);
            // Trace with MaxBots 3: one bot from F6, the second after 0.15 s, the third by 2 s,
            // and none left pending.
            Assert.Equal(3, BotPlayers.Brains.Count);
            Assert.Equal(0, BotPlayers.PendingSpawns);
            // All three names are distinct and each comes from Human.Names.
            Assert.Equal(3, BotPlayers.Brains.Select(b => b.Name).Distinct().Count(n => Human.Names.Contains(n)));
            Assert.All(BotPlayers.Brains, b => Assert.InRange(b.P.Data.ColorId, 0, Palette.PlayerColors.Length - 1));
        }

        [Fact]
        public void AfterTheTwelveStockNamesBotsArePlayerN()
        {
            Plugin.MaxBots.Value = 14;
            Game.Key(KeyCode.F9);
            Run(3);
            var names = BotPlayers.Brains.Select(b => b.Name).ToList();
            // With 14 bots, the first twelve use every stock name once, in any order, and the rest
            // are numbered by position: Player13, Player14.
            Assert.Equal(Human.Names.OrderBy(n => n), names.Take(12).OrderBy(n => n));
            Assert.Equal(new[] { "Player13", "Player14" }, names.Skip(12));
        }

        [Fact]
        public void AutoBotsSpawnWhenALobbyWithNoBotsOpens()
        {
            Plugin.AutoBots.Value = 2;
            Game.StartRound(0);
            // Ending the round reopens a lobby with no bots, and within 1 s AutoBots brings it to
            // two.
            Game.End();
            Run(1);
            Assert.Equal(2, BotPlayers.Brains.Count);
        }

        [Fact]
        public void F7RemovesEveryBotForGood()
        {
            var bots = Spawn(2);
            Game.Key(KeyCode.F9);
            // F7 right after F9 also cancels the spawns F9 queued, so none arrive in the next 3 s.
            Game.Key(KeyCode.F7);
            Run(3);
            Assert.Empty(BotPlayers.Brains);
            Assert.Equal(new[] { Local }, PlayerControl.AllPlayerControls);
            Assert.Single(GameData.Instance.AllPlayers);
            // Removed bots' PlayerControls compare equal to null because they were destroyed.
            Assert.All(bots, b => Assert.True(b.P == null));
        }

        [Fact]
        public void PublicServerGetsNoBotsAndOneNotice_AllowAnyServerLetsThemSpawn()
        {
            int mark = Mark();
            // This address lies outside the private ranges tested below.
            Game.Server("203.0.113.9");
            Game.Key(KeyCode.F6);
            Game.Key(KeyCode.F8);
            Run(2);
            Assert.Empty(BotPlayers.Brains);
            // Two key presses give exactly one notice, and it points to INSTALL.txt.
            Assert.Contains("INSTALL.txt", Assert.Single(Since(mark), l => l.StartsWith("[notice]")));

            Plugin.AllowAnyServer.Value = true;
            Game.Key(KeyCode.F6);
            Assert.Single(BotPlayers.Brains);
        }

        [Theory]
        [InlineData("127.0.0.1", true), InlineData("::1", true), InlineData("10.1.2.3", true), InlineData("192.168.0.4", true)]
        [InlineData("172.16.5.5", true), InlineData("172.31.5.5", true), InlineData("172.32.5.5", false)]
        [InlineData("100.64.0.9", true), InlineData("100.128.0.9", false), InlineData("fd00::1", false), InlineData("lan.example", false)]
        public void PrivateServerIsLoopbackLanOrCarrierNat(string address, bool isPrivate)
        {
            Game.Server(address);
            Assert.Equal(isPrivate, BotPlayers.OnPrivateServer());
        }

        [Fact]
        public void CharacterBotsStartWithPurpleEggInAnAddedColorThenGreenFarted()
        {
            // With CharacterBots on, the palette grows by seven colours beyond the vanilla count,
            // and the shadow colours grow with it. The first bot takes the first added id,
            // VanillaCount, in a colour unlike every vanilla one.
            Plugin.CharacterBots.Value = true;
            var bots = Spawn(2);
            Assert.Equal("Purple Egg", bots[0].Name);
            Assert.Equal(NewColors.VanillaCount + 7, Palette.PlayerColors.Length);
            Assert.Equal(Palette.PlayerColors.Length, Palette.ShadowColors.Length);
            Assert.Equal(NewColors.VanillaCount, bots[0].P.Data.ColorId);
            var egg = Palette.PlayerColors[bots[0].P.Data.ColorId];
            Assert.DoesNotContain(egg, Palette.PlayerColors.Take(NewColors.VanillaCount));
            Assert.Equal("Green Farted", bots[1].Name);
        }
    }
}
