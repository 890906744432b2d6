/*
 * Loads the plug-in once for all tests, as the stand-in's program does, from a game folder whose
 * config file sets MaxBots = 2, RoastChance = 0 and BotFeuds = false. Each test starts from a
 * fresh lobby with no bots, and reads what the stand-in printed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Unity.IL2CPP;
using FriendsChaos;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FriendsChaos.Tests
{
    public static class Play
    {
        static Play()
        {
            string game = Directory.CreateTempSubdirectory("friendschaos").FullName;
            Directory.CreateDirectory(Path.Combine(game, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(game, "BepInEx", "config", Plugin.Id + ".cfg"),
                "[Bots]\nMaxBots = 2\n\n[Chat]\nRoastChance = 0\nBotFeuds = false\n");
            Directory.SetCurrentDirectory(game);
            IL2CPPChainloader.Load(Path.Combine(AppContext.BaseDirectory, "FriendsChaos.dll"));
            Game.OpenLobby();
        }

        public static void Fresh()
        {
            if (ShipStatus.Instance != null) Game.End();
            Game.Key(KeyCode.F7);
            Plugin.MaxBots.Value = 2;
            Plugin.AutoBots.Value = 0;
            Plugin.BotFeuds.Value = Plugin.CharacterBots.Value = Plugin.AllowAnyServer.Value = false;
            Plugin.BotEnabled.Value = true;
            Plugin.AnthropicKey.Value = "";
            Game.Server("127.0.0.1");
            // lines still queued for removed bots run out: a meeting's last comes 30 s in
            Run(32);
        }

        public static List<Brain> Spawn(int count)
        {
            for (int i = 0; i < count; i++) { Game.Key(KeyCode.F6); Run(0.2f); }
            Assert.Equal(count, BotPlayers.Brains.Count);
            return BotPlayers.Brains.ToList();
        }

        public static int Mark() { lock (Game.Output) return Game.Output.Count; }

        public static List<string> Since(int mark) { lock (Game.Output) return Game.Output.Skip(mark).ToList(); }

        // what NAME said in chat since mark
        public static List<string> Chat(int mark, string name) =>
            Since(mark).Where(l => l.StartsWith($"[chat] {name}: ")).Select(l => l.Substring(name.Length + 9)).ToList();

        // Runs frames until done, or false after the given game time; paced as the program's wait
        // where a reply from another thread is awaited.
        public static bool Until(Func<bool> done, float seconds, bool paced = false)
        {
            for (float end = Time.time + seconds; !done(); )
            {
                if (Time.time > end) return false;
                if (paced) Game.Wait(Time.deltaTime); else Game.Frame();
            }
            return true;
        }

        public static void Run(float seconds) => Until(() => false, seconds);

        // a line made from one of the templates, placeholders filled, maybe humanized
        public static bool FromPool(string line, string[] pool) => pool.Any(t =>
            Regex.IsMatch(line, "^" + Regex.Replace(Regex.Escape(t.TrimEnd('.')), @"\\\{\w+}", ".+"), RegexOptions.IgnoreCase));

        public static PlayerControl Local => PlayerControl.LocalPlayer;
    }
}
