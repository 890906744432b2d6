/*
 * Schedules staged arguments between bots and supplies roast lines aimed at human players. A HUD
 * update postfix calls Tick every frame. On the host, once chat is open and the feud timer has run
 * out, StartFeud picks two bots and a four-line script, fills in their names and queues each line
 * through Bot.Later at fixed offsets. RoastFor is called from Bot's reply logic and picks one line
 * from the mild pool, or from the mild and spicy pools together.
 */
using System;
using System.Linq;
using HarmonyLib;
using InnerNet;
using UnityEngine;

namespace FriendsChaos
{
    // Gossip between the bots - most of it AT the real players.
    public static class Banter
    {
        /// <summary>
        /// Time of the next feud, in Time.time seconds. Zero means not scheduled yet, so Tick sets
        /// the first one on its first call with chat open.
        /// </summary>
        static float nextFeud;
        static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Scripts for the two named personas, used only when both are present. Each has four
        /// lines, spoken alternately by the egg and the other, starting with the egg.
        /// </summary>
        static readonly string[][] EggVsFart = new[]
        {
            new[] { "Green Farted, you smell like a gas station burrito.", "At least I don't look like a Easter leftover, you overgrown egg.",
                    "I will crack you open and make an omelette.", "Try it. I'll fart so hard your shell goes full scrambled." },
            new[] { "I am an egg and I am the Impostor, accept it.", "You're an egg and I'm the reason this room smells. Accept THAT.",
                    "Disgusting. Absolutely foul. Vote Green.", "Vote Purple. Fresh air for everyone. Hard boiled justice." },
            new[] { "Green, did you just fart in Medbay?", "Maybe. Did you just lay an egg in Cafeteria?",
                    "I do NOT lay eggs. I AM the egg.", "Cool. Then explain why you're Always Sus, shell boy." },
        };

        /// <summary>
        /// Scripts for any pair. {a} is replaced by the first speaker's name and {b} by the
        /// second's, so in the first script the opener is said by a and addresses b.
        /// </summary>
        static readonly string[][] Generic = new[]
        {
            new[] { "{b} you are the worst crewmate I have ever met.", "Says {a}, who walks into walls for fun.", "At least I walk. You just vibe near tasks.", "Vibing is a task, dumbass." },
            new[] { "{b} is the Impostor. I can smell the lies.", "Bold words from {a} who couldn't find Electrical with a map.", "I found it last round!", "You found a wall and apologised to it." },
            new[] { "{b}, you stole my task.", "It was my task. You're just bad at sharing.", "I'll vote you out just to feel something.", "Do it, coward." },
        };

        // abuse aimed at the humans - friendly, never about real life
        static readonly string[] Roasts =
        {
            "{n}, you play like you're controlling the game with your elbows.",
            "{n} walks like they're lost in their own house.",
            "I've seen better impostors in a lost-and-found box, {n}.",
            "{n} is the type to emergency meeting because they got bored.",
            "Honestly {n}, your task speed is a crime.",
            "{n} has the survival instincts of a wet sock.",
            "Skill issue, {n}. Big skill issue.",
            "{n}, even the vents are embarrassed for you.",
            "If sus was an Olympic sport, {n} would be disqualified for being too obvious.",
            "{n} types like a toaster in a thunderstorm.",
        };

        /// <summary>
        /// Joined to Roasts only when spicy is requested, giving 22 candidates instead of 10.
        /// </summary>
        static readonly string[] Spicy =
        {
            "That's some bullshit and you know it, {n}.",
            "Holy shit, {n}, that was the dumbest play I've seen all week.",
            "{n}, you absolute fuckwit, why would you vent there?",
            "I farted and honestly it's an improvement over your gameplay, {n}.",
            "Who the fuck pooped in Cafeteria? Don't look at me. Look at Green.",
            "I'm so horny for a clean emergency meeting. Oh god that sounded wrong. Moving on.",
            "{n}, you thirsty bastard, stop following me around.",
            "That impostor is down BAD for kills. Absolutely deranged.",
            "Shit. Shit shit shit. I just saw {n} vent. Or I need glasses. Probably glasses.",
            "{n} is hotter than the Reactor and twice as likely to meltdown.",
            "Imagine being so sus that your own mother votes you out, {n}.",
            "Piss off, {n}, I'm doing my tasks.",
        };

        /// <summary>
        /// Builds the combined array on each spicy call. Every {n} in the chosen line is replaced
        /// by the name, so "Skill issue, {n}." becomes "Skill issue, Sam." for the name Sam.
        /// </summary>
        public static string RoastFor(string name, bool spicy)
        {
            var pool = spicy ? Roasts.Concat(Spicy).ToArray() : Roasts;
            return pool[Rng.Next(pool.Length)].Replace("{n}", name);
        }

        public static void Tick()
        {
            // Only the host runs feuds, and only when the BotFeuds option is on.
            if (!AmongUsClient.Instance.AmHost || !Plugin.BotFeuds.Value) return;
            // silent setup/loading screens
            if (!Bot.ChatOpen) return;
            // The schedule only advances while chat is open, so a deadline that passes during play
            // fires as soon as the next lobby or meeting opens.
            if (nextFeud == 0) nextFeud = Time.time + UnityEngine.Random.Range(12f, 25f);
            if (Time.time < nextFeud) return;
            // Rescheduled before starting, so a feud that finds fewer than two bots is skipped
            // until the next one, 40 to 80 seconds later.
            nextFeud = Time.time + UnityEngine.Random.Range(40f, 80f);
            StartFeud();
        }

        static void StartFeud()
        {
            // Dead bots are kept outside meetings. During a meeting Pump drops lines from dead
            // bots anyway.
            var alive = BotPlayers.Brains.Where(b => b.P != null && (!b.P.Data.IsDead || MeetingHud.Instance == null)).ToList();
            if (alive.Count < 2) return;

            Brain a, b;
            string[] exchange;
            var egg = alive.FirstOrDefault(x => x.Persona.Name == "Purple Egg");
            var fart = alive.FirstOrDefault(x => x.Persona.Name == "Green Farted");
            // With both personas alive, 70 out of 100 feuds use their dedicated scripts.
            if (egg != null && fart != null && Rng.Next(100) < 70)
            {
                // the classic
                a = egg; b = fart;
                exchange = EggVsFart[Rng.Next(EggVsFart.Length)];
            }
            else
            {
                a = alive[Rng.Next(alive.Count)];
                // Shuffles the other bots and takes the first, so b always differs from a. alive
                // holds at least two entries here.
                b = alive.Where(x => x != a).OrderBy(_ => Rng.Next()).First();
                exchange = Generic[Rng.Next(Generic.Length)];
            }

            // stage it over the next few seconds
            for (int i = 0; i < exchange.Length; i++)
            {
                // Even-numbered lines go to a and odd-numbered ones to b.
                var who = i % 2 == 0 ? a : b;
                string line = exchange[i].Replace("{a}", a.Persona.Name).Replace("{b}", b.Persona.Name);
                if (!Plugin.SpicyMode.Value) line = Clean(line);
                // Humanizing is off so the timing stays exact: the lines land at 1, 4.4, 7.8 and
                // 11.2 seconds, in order.
                Bot.Later(who.P.PlayerId, line, 1f + i * 3.4f, false);
            }
        }

        /// <summary>
        /// Only these exact lowercase words are swapped. Used when SpicyMode is off.
        /// </summary>
        static string Clean(string s) => s.Replace("shit", "stuff").Replace("dumbass", "goofball");
    }

    // keeps the feuds between the bots ticking over
    [HarmonyPatch(typeof(HudManager), "Update")]
    public static class BanterTick
    {
        public static void Postfix() => Banter.Tick();
    }
}
