/*
 * The bots' chat: scripted replies in the lobby and in meetings, feuds, replies from the model's
 * endpoint (its stand-in), accusations that raise suspicion, and bot notices over the bot RPC.
 */
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Hazel;
using Xunit;
using static FriendsChaos.Tests.Play;

namespace FriendsChaos.Tests
{
    public class ChatTests
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so every test starts from Fresh's empty lobby.
        /// </summary>
        public ChatTests() => Fresh();

        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        [Fact]
        public void NamedBotSaysHiBack_HumanizedAndOnlyWhenBotEnabled()
        {
            var bot = Spawn(1)[0];
            // Fifteen seconds pass before the mark, so whatever the new bot says right after
            // spawning is not taken for a reply.
            Run(15);
            Plugin.BotEnabled.Value = false;
            int mark = Mark();
            Game.Say($"hi {bot.Name}");
            Run(12);
            // With BotEnabled off, a greeting that names the bot gets no line from it within 12 s.
            Assert.Empty(Chat(mark, bot.Name));

            Plugin.BotEnabled.Value = true;
            mark = Mark();
            Game.Say($"hi {bot.Name}");
            Assert.True(Until(() => Chat(mark, bot.Name).Any(), 10));
            string line = Chat(mark, bot.Name)[0];
            Assert.True(FromPool(line, Human.Greeting), line);
            // A casual bot's line must already be lowercase and have no trailing period, since it
            // has to equal itself lowercased with trailing dots trimmed.
            if (bot.Casual) Assert.Equal(line.ToLowerInvariant().TrimEnd('.'), line);
        }

        [Fact]
        public void InAMeetingANamedBotDefendsItselfAndADeadBotIsSilent()
        {
            var bots = Spawn(2);
            // StartRound(0) starts a round with no impostor bots, so the host's Kill and Report
            // decide who is dead.
            Game.StartRound(0);
            Game.Kill(bots[0].Name);
            Game.Report();
            int mark = Mark();
            Game.Say($"{bots[1].Name} is sus, {bots[0].Name} too");
            Assert.True(Until(() => Chat(mark, bots[1].Name).Any(l => FromPool(l, Human.Defend)), 30));
            Run(10);
            // The killed bot, bots[0], is also accused, yet it says nothing over 10 more seconds.
            Assert.Empty(Chat(mark, bots[0].Name));
        }

        [Fact]
        public void TwoBotsFeudInFourAlternatingCleanLines()
        {
            // greetings, and replies to them, pass first
            var bots = Spawn(2);
            Run(25);
            // Pushing every bot's own next line past any time the test reaches leaves the feud as
            // the only chat source after the mark.
            foreach (var b in bots) b.NextTalk = float.MaxValue;
            int mark = Mark();
            Plugin.BotFeuds.Value = true;
            Assert.True(Until(() => Since(mark).Count(l => l.StartsWith("[chat]")) == 4, 60));
            var lines = Since(mark).Where(l => l.StartsWith("[chat]")).ToList();
            // Chat lines read "[chat] NAME: text", so the part before the first colon is "[chat]
            // NAME" and identifies the speaker.
            var speakers = lines.Select(l => l.Split(':')[0]).ToList();
            Assert.Equal(2, speakers.Distinct().Count());
            // For i from 1 to 3, each line's speaker differs from the one before, so the four
            // lines go A, B, A, B.
            Assert.All(Enumerable.Range(1, 3), i => Assert.NotEqual(speakers[i - 1], speakers[i]));
            Assert.DoesNotContain(lines, l => l.Contains("shit") || l.Contains("dumbass"));
        }

        [Fact]
        public void WithAKeyTheBotSaysTheEndpointsReply_AndAFailedRequestIsLoggedInSilence()
        {
            // The listener is stopped in finally, so a failed assertion does not leave the port
            // held for later tests.
            var endpoint = ModelEndpoint.Start(FreePort());
            try
            {
                var bot = Spawn(1)[0];
                Run(15);
                Plugin.AnthropicKey.Value = "test-key";
                Plugin.AnthropicUrl.Value = endpoint.Prefixes.First() + "v1/messages";
                int mark = Mark();
                Game.Say($"{bot.Name} what did Host see");
                // The reply comes from another thread, so Until is paced by Game.Wait instead of
                // single frames.
                Assert.True(Until(() => Chat(mark, bot.Name).Any(), 30, true));
                string expected = $"{bot.Name} read: Host: {bot.Name} what did Host see";
                Assert.Equal(bot.Casual ? expected.ToLowerInvariant() : expected, Chat(mark, bot.Name)[0]);

                Run(12);
                // A second free port with no listener makes the request fail.
                Plugin.AnthropicUrl.Value = $"http://127.0.0.1:{FreePort()}/v1/messages";
                mark = Mark();
                Game.Say($"{bot.Name} what now");
                Assert.True(Until(() => Since(mark).Any(l => l.Contains("Claude reply failed")), 30, true));
                Run(5);
                // After the failure only the log line appears; the bot says nothing in chat.
                Assert.Empty(Chat(mark, bot.Name));
            }
            finally { endpoint.Stop(); }
        }

        [Fact]
        public void AccusationRaisesEveryOtherBotsSuspicion_ImpostorsIgnoreItAgainstImpostors()
        {
            // Three bots are needed, and Fresh leaves MaxBots at 2.
            Plugin.MaxBots.Value = 3;
            Spawn(3);
            // Two impostors among three bots leave exactly one crew bot.
            Game.StartRound(2);
            Game.Report();
            var imps = BotPlayers.Brains.Where(b => b.IsImp).ToList();
            var crew = BotPlayers.Brains.Single(b => !b.IsImp);

            Game.Say($"{imps[0].Name} is sus");
            // Naming imps[0] lifts the crew bot's suspicion of it to 0.45, while both impostors
            // leave their Sus maps empty.
            Assert.Equal(0.45f, crew.Sus[imps[0].P.PlayerId]);
            Assert.Empty(imps[1].Sus);
            Assert.Empty(imps[0].Sus);

            Game.Say($"{crew.Name} is sus");
            // Naming the crew bot lifts both impostors' suspicion of it to 0.45.
            Assert.All(imps, b => Assert.Equal(0.45f, b.Sus[crew.P.PlayerId]));
        }

        [Fact]
        public void BotNoticeShowsOnTheHostAndOnAnotherClient()
        {
            int mark = Mark();
            Bot.Announce("bots incoming");
            Assert.Contains("[notice] bots incoming", Since(mark));

            // The payload is two strings, "Game" and the notice text, as the bot RPC reads them.
            var w = MessageWriter.Get(SendOption.Reliable);
            w.Write("Game");
            w.Write("hello from the host");
            // Acting as a non-host client; AmHost is restored in finally, so later tests run as
            // host again.
            AmongUsClient.Instance.AmHost = false;
            try
            {
                Local.HandleRpc(Bot.RpcBotSay, MessageReader.Get(w.ToByteArray(false)));
                // The same bytes under call id 5 reach the game's own handler. Since exactly one
                // "handled rpc" line appears, the bot RPC was not passed on to that handler.
                Local.HandleRpc(5, MessageReader.Get(w.ToByteArray(false)));
            }
            finally { AmongUsClient.Instance.AmHost = true; }
            Assert.Contains("[notice] hello from the host", Since(mark));
            Assert.Equal("[net] PlayerControl handled rpc 5", Assert.Single(Since(mark), l => l.Contains("handled rpc")));
        }
    }
}
