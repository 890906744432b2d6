/*
 * Queues, times and sends bot chat, and decides what the bots say. Every chat line reaches OnChat
 * through a chat hook. On the host, OnChat records history, picks responders and calls Respond,
 * which either starts a background language-model request or builds a scripted line. Both paths
 * end in Later, which stores a timed message in Pending. Pump runs every HUD frame: it first moves
 * finished model replies from a thread-safe queue into Pending, then sends at most one due message
 * per call with a short random gap.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Hazel;
using InnerNet;
using UnityEngine;

namespace FriendsChaos
{
    public static class Bot
    {
        /// <summary>
        /// Custom RPC call id. BotRpc compares incoming calls against this same constant, so every
        /// client running the mod must use the same value.
        /// </summary>
        public const byte RpcBotSay = 199;
        static readonly System.Random Rng = new System.Random();
        /// <summary>
        /// One shared client. A request that takes over 15 seconds throws and is logged in
        /// AskClaude.
        /// </summary>
        static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Used only from the main thread: Later adds to it and Pump removes from it.
        /// </summary>
        static readonly List<Msg> Pending = new List<Msg>();
        /// <summary>
        /// The last 14 chat lines as "name: text", sent to the model as context.
        /// </summary>
        static readonly List<string> History = new List<string>();
        /// <summary>
        /// Filled by background tasks and drained by Pump on the main thread, so replies never
        /// touch Pending off-thread.
        /// </summary>
        static readonly ConcurrentQueue<(byte Id, string Text)> AiReplies = new ConcurrentQueue<(byte Id, string Text)>();
        /// <summary>
        /// nextSend throttles Pump. nextAi allows at most one model request every 2 seconds across
        /// all bots.
        /// </summary>
        static float nextSend;
        static float nextAi;

        // bots only talk in the lobby or during a meeting
        public static bool ChatOpen =>
            LobbyBehaviour.Instance != null || MeetingHud.Instance != null;

        public static void Notice(string text)
        {
            // Uses the HUD notifier as a general on-screen message. Any failure, such as no HUD
            // existing yet, is ignored.
            try { DestroyableSingleton<HudManager>.Instance?.Notifier?.AddDisconnectMessage(text); }
            catch { }
        }

        public static void Show(string name, string text) => Notice(name + ": " + text);

        // a notice for every client, sent as a bot RPC
        public static void Announce(string text)
        {
            // A target of -1 sends to all clients. The payload is a sender label and then the
            // text, in the order BotRpc reads them.
            var w = AmongUsClient.Instance.StartRpcImmediately(
                PlayerControl.LocalPlayer.NetId, RpcBotSay, SendOption.Reliable, -1);
            w.Write("Game");
            w.Write(text);
            AmongUsClient.Instance.FinishRpcImmediately(w);
            Notice(text); // host sees it directly too
        }

        public static void Later(byte id, string text, float delay, bool humanize = true)
        {
            // Messages for ids that are not bots are dropped.
            var brain = BotPlayers.Of(id);
            if (brain == null) return;
            // Text is rewritten by Human.Humanize with the bot's Casual flag, and the typing delay
            // is measured on the rewritten text.
            if (humanize) text = Human.Humanize(text, brain.Casual);
            // after delay (some of it also "typing")
            Pending.Add(new Msg { At = Time.time + delay + (humanize ? Human.TypingDelay(text) : 0f), Id = id, Text = text });
        }

        struct Msg { public float At; public byte Id; public string Text; }

        public static void Pump()
        {
            while (AiReplies.TryDequeue(out var r)) Later(r.Id, r.Text, 0.2f);
            if (Pending.Count == 0) return;
            // While chat is closed nothing is sent. Messages more than 2 seconds overdue are
            // discarded, while ones still due in the future are kept.
            if (!ChatOpen) { Pending.RemoveAll(m => m.At < Time.time - 2f); return; }
            if (Time.time < nextSend) return;

            // Picks the earliest due message rather than the first added, so messages queued with
            // different delays still go out in time order.
            int idx = -1; float best = float.MaxValue;
            for (int i = 0; i < Pending.Count; i++)
                if (Pending[i].At <= Time.time && Pending[i].At < best) { best = Pending[i].At; idx = i; }
            if (idx < 0) return;
            var m = Pending[idx]; Pending.RemoveAt(idx);

            var brain = BotPlayers.Of(m.Id);
            if (brain == null || brain.P == null) return;
            // During meetings, lines from bots that have died are dropped.
            if (MeetingHud.Instance != null && brain.P.Data.IsDead) return;
            try { brain.P.RpcSendChat(m.Text); }
            catch (Exception e) { Plugin.Logger.LogWarning("chat failed: " + e.Message); }
            // The gap is set even when sending failed, so any two sends are spaced 0.8 to 1.8
            // seconds apart.
            nextSend = Time.time + UnityEngine.Random.Range(0.8f, 1.8f);
        }

        static string Fill(string t, Brain b, string who)
        {
            // {x} and {y} get two different other players' names. Falls back to "someone" when
            // RandomOther gives null.
            string other = BotPlayers.RandomOther(b, false) ?? "someone";
            string second = BotPlayers.RandomOther(b, false, other) ?? "someone";
            return t.Replace("{n}", who).Replace("{x}", other)
                    .Replace("{room}", b.LastRoom).Replace("{y}", second);
        }

        public static void OnChat(string who, string text, bool fromBot)
        {
            // Only the host replies, since the chat hook runs on every client.
            if (!Plugin.BotEnabled.Value || !AmongUsClient.Instance.AmHost) return;
            if (BotPlayers.Brains.Count == 0 || !ChatOpen) return;

            History.Add(who + ": " + text);
            // The oldest line is dropped once the history exceeds 14 lines.
            if (History.Count > 14) History.RemoveAt(0);

            string lower = text.ToLowerInvariant();
            // Every line is passed to RegisterAccusation in lowercase, even when no bot answers.
            BotPlayers.RegisterAccusation(lower);

            // bots that may answer: not the speaker, and no dead ones during a meeting
            var alive = BotPlayers.Brains.Where(b => b.P != null && b.P.Data != null
                && b.P.Data.PlayerName != who
                && (MeetingHud.Instance == null || !b.P.Data.IsDead)).ToList();
            if (alive.Count == 0) return;

            // the bots explicitly named, else a chatty one or two when a human
            // types, sometimes one when a bot speaks
            var mentioned = alive.Where(b => lower.Contains(b.Name.ToLowerInvariant())).ToList();
            var responders = new List<Brain>(mentioned);
            if (!fromBot && responders.Count == 0)
            {
                // For a human line that names no bot, two responders are wanted 25 out of 100
                // times, otherwise one. Each shuffled bot passes with chance 0.4 + Chatty × 0.6,
                // which is 0.76 for the default Chatty of 0.6, so fewer bots than wanted, or none,
                // may answer.
                int want = Rng.Next(100) < 25 ? 2 : 1;
                responders.AddRange(alive
                    .OrderBy(_ => Rng.Next())
                    .Where(b => UnityEngine.Random.value < 0.4f + b.Chatty * 0.6f)
                    .Take(want));
            }
            else if (fromBot && Rng.Next(100) < 20)
            {
                // A bot line gets one extra random responder 20 out of 100 times. It may already
                // be among the mentioned bots, hence the Distinct below.
                responders.Add(alive[Rng.Next(alive.Count)]);
            }

            foreach (var b in responders.Distinct())
            {
                // A bot that spoke recently is skipped. Answering sets a fresh cooldown of 5 to 10
                // seconds.
                if (Time.time < b.NextTalk) continue;
                b.NextTalk = Time.time + UnityEngine.Random.Range(5f, 10f);
                Respond(b, who, text, lower, mentioned.Contains(b), fromBot);
            }
        }

        static void Respond(Brain b, string who, string text, string lower, bool mentioned, bool fromBot)
        {
            byte id = b.P.PlayerId;
            // With a model key set and the 2 second gap passed, the model path is taken instead of
            // a scripted line. A failed request leaves this bot silent for this message.
            if (!string.IsNullOrEmpty(Plugin.AnthropicKey.Value) && Time.time >= nextAi)
            {
                nextAi = Time.time + 2f;
                // Context is built here on the main thread because it reads game objects. Only
                // plain strings go to the task.
                string ctx = BuildContext(b);
                _ = Task.Run(() => AskClaude(id, b.Persona.Name, b.Persona.Style, ctx));
                return;
            }

            // A substring test on the lowercased text, so any line containing one of these words
            // counts as heated.
            bool heated = new[] { "sus", "vote", "imp", "killed", "vent", "liar", "did it" }.Any(lower.Contains);
            string line;
            // In the lobby, the reply is a greeting when the text contains hi, hey or hello, and
            // idle chatter otherwise. A roast of a human speaker may then replace it, with
            // RoastChance read as a percent.
            if (LobbyBehaviour.Instance != null)
            {
                line = lower.Contains("hi") || lower.Contains("hey") || lower.Contains("hello")
                    ? Human.Pick(Human.Greeting) : Human.Pick(Human.LobbyIdle);
                if (!fromBot && Rng.Next(100) < Plugin.RoastChance.Value)
                    line = Banter.RoastFor(who, Plugin.SpicyMode.Value);
            }
            else if (mentioned && heated)
            {
                // A named bot in heated chat defends itself, and 35 out of 100 times it adds an
                // accusation.
                line = Human.Pick(Human.Defend);
                if (Rng.Next(100) < 35) line = line + ". " + BotPlayers.AccuseLine(b);
            }
            else if (!fromBot && Rng.Next(100) < Plugin.RoastChance.Value)
                line = Banter.RoastFor(who, Plugin.SpicyMode.Value);
            else if (heated && Rng.Next(100) < 55)
                line = Human.Pick(Human.Agree);
            else if (Rng.Next(100) < 45)
                line = BotPlayers.AccuseLine(b);
            else
                line = Human.Pick(Human.Skip);

            // Placeholders are filled before queueing. The 0.8 to 3 second delay comes before the
            // humanizing and typing time that Later adds.
            Later(id, Fill(line, b, who), UnityEngine.Random.Range(0.8f, 3f));
        }

        // what the bot knows, handed to Claude as the user message
        static string BuildContext(Brain b)
        {
            var sb = new StringBuilder();
            // Includes every player who is not dead, bots and humans alike.
            var living = PlayerControl.AllPlayerControls.ToArray()
                .Where(p => p != null && !p.Data.IsDead)
                .Select(p => p.Data.PlayerName);
            sb.AppendLine("Players alive: " + string.Join(", ", living));
            sb.AppendLine("You are in: " + b.LastRoom);
            if (b.SawBodyRoom != null) sb.AppendLine("You saw a body in: " + b.SawBodyRoom);
            // 255 marks that no kill was witnessed.
            if (b.WitnessedKiller != 255)
                sb.AppendLine($"You SAW {BotPlayers.Name(b.WitnessedKiller)} kill {BotPlayers.Name(b.WitnessedVictim)}.");
            var top = BotPlayers.TopSus(b);
            if (top.HasValue) sb.AppendLine("You most suspect: " + BotPlayers.Name(top.Value));
            sb.AppendLine(b.IsImp
                ? "SECRET: you are an Impostor. Lie, deflect and blame an innocent. Never admit it."
                : "You are a Crewmate.");
            sb.AppendLine("Recent chat:");
            foreach (var h in History) sb.AppendLine(h);
            return sb.ToString();
        }

        // runs off the main thread; the reply is queued for Pump()
        static async Task AskClaude(byte sid, string name, string style, string ctx)
        {
            try
            {
                // The prompt asks for one short message. The spicy setting is read when the
                // request is built.
                string system = $"You are {name}, a player in a private Among Us game with friends. Personality: {style}. "
                    + "Chat like a real person: ONE short message under 100 characters, casual, sometimes lowercase, occasional slang, no emojis, never say you're an AI. React to the latest chat, defend yourself if accused, accuse people with reasons, be funny. "
                    + (Plugin.SpicyMode.Value
                        ? "Swearing and crude adult-style jokes are welcome; nothing sexually explicit, no slurs or hate. "
                        : "Keep it PG. ")
                    + "Roast the humans about their gameplay, never real-life traits. Reply with only the chat message.";

                // Request body for the messages endpoint: the chosen model, a 70-token cap, the
                // persona prompt as system text and the context as the only user message.
                string body = JsonSerializer.Serialize(new
                {
                    model = Plugin.AnthropicModel.Value,
                    max_tokens = 70,
                    system = system,
                    messages = new[] { new { role = "user", content = ctx } }
                });

                var req = new HttpRequestMessage(HttpMethod.Post, Plugin.AnthropicUrl.Value)
                {
                    Content = new StringContent(body, Encoding.UTF8, "application/json")
                };
                req.Headers.Add("x-api-key", Plugin.AnthropicKey.Value);
                req.Headers.Add("anthropic-version", "2023-06-01");

                // This await never blocks the game, because the whole method runs inside Task.Run.
                var resp = await Http.SendAsync(req);
                string json = await resp.Content.ReadAsStringAsync();
                using (var doc = JsonDocument.Parse(json))
                {
                    // Takes the text of the first content block. An error response without that
                    // shape throws and lands in the catch below.
                    string reply = doc.RootElement.GetProperty("content")[0].GetProperty("text").GetString();
                    // Blank replies are dropped. Surrounding whitespace and quote marks are
                    // stripped before queueing.
                    if (!string.IsNullOrWhiteSpace(reply))
                        AiReplies.Enqueue((sid, reply.Trim().Trim('"')));
                }
            }
            catch (Exception e)
            {
                Plugin.Logger.LogWarning("Claude reply failed: " + e.Message);
            }
        }
    }
}
