/*
 * What makes the bots sound like people: their stock names and personalities, the pools of chat
 * lines that Bot, BotPlayers and Banter pick from, texting-style rewriting for casual bots, a typing
 * delay, and the names that players use for the ship's rooms. {n} is the player who spoke, {x}
 * another player, {y} a victim and {room} a room; each pool uses only what its callers fill in.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace FriendsChaos
{
    public static class Human
    {
        static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Twelve stock names; after these, bots are named Player13 and up.
        /// </summary>
        public static readonly string[] Names =
        {
            "Jamie", "Toby", "Priya", "Marco", "Leah", "Devon", "Nina", "Omar", "Kasia", "Felix", "Rosa", "Theo",
        };

        // personalities for the model prompt
        public static readonly string[] Styles =
        {
            "calm and logical, explains every accusation step by step",
            "nervous, over-explains where they were",
            "competitive tryhard who takes the game way too seriously",
            "sarcastic and dry, roasts every bad play",
            "chill and easily distracted, forgets their tasks",
            "loud and dramatic, treats every meeting like a courtroom",
            "friendly and trusting, always wants to skip",
            "paranoid, suspects whoever spoke last",
        };

        // sent as they are, so no placeholders
        public static readonly string[] Greeting =
        {
            "Hey everyone!", "Hi all, ready to do some tasks?", "Hello hello.", "Yo, what's up crew?",
            "Hiya! Let's have a good round.", "Sup, who's the impostor this time?", "Evening, crewmates.",
            "Hey hey, made it just in time.",
        };

        public static readonly string[] LobbyIdle =
        {
            "Is it just me or is this lobby extra quiet?", "{x}, you better not vent this time.", "Can we start already?",
            "Calling it now: {x} is impostor.", "{n}, that color is a choice.", "Anyone want to do tasks together?",
            "Last round was pure chaos.", "Who keeps picking this map?",
        };

        public static readonly string[] Defend =
        {
            "It wasn't me, I was doing tasks.", "Why me? I was in {room} the whole time.", "I literally just finished my tasks.",
            "Bro I'm crew, check my tasks.", "That's a wild accusation, {n}.", "Nope, not me. Look at {x} instead.",
        };

        public static readonly string[] Agree =
        {
            "Yeah, I agree with {n}.", "Honestly that's fair.", "{n} has a point.", "Same, I saw it too.",
            "Yeah {x} was acting weird.", "I was thinking the same thing.",
        };

        public static readonly string[] Skip =
        {
            "I'm skipping, no proof.", "Skip, we know nothing.", "Not enough info, skip.", "Let's skip this one.",
            "Skip and watch who's weird next round.",
        };

        public static readonly string[] Accuse =
        {
            "{x} is sus, I'm voting them.", "I'm voting {x}.", "{x} has been acting weird all round.",
            "Where was {x}? Nobody saw them.", "It's {x}, trust me.",
        };

        public static readonly string[] Witness =
        {
            "I SAW {x} kill {y} in {room}!", "{x} killed {y} right in front of me in {room}!",
            "It's {x}! They got {y} in {room}.",
        };

        public static readonly string[] ImpDeflect =
        {
            "I was in {room}, but {x} was acting weird.", "I saw {x} near {room} right before this.",
            "{x} was following me around {room}, super sus.",
        };

        // BotPlayers adds who was around, so no closing stop
        public static readonly string[] BodyFound =
        {
            "Body in {room}", "Found a body in {room}", "Someone's dead in {room}",
        };

        public static readonly string[] Alibi =
        {
            "I was in {room} with {x}.", "I was doing tasks in {room}, {x} can confirm.", "I was in {room}, didn't see anything.",
        };

        // short forms that casual bots use now and then
        static readonly Dictionary<string, string> Short = new Dictionary<string, string>
        {
            { "you", "u" }, { "are", "r" }, { "because", "cuz" }, { "probably", "prob" },
            { "i don't know", "idk" }, { "to be honest", "tbh" },
        };

        static readonly Dictionary<string, string> Rooms = new Dictionary<string, string>
        {
            { "MedBay", "Medbay" }, { "LifeSupp", "O2" }, { "Nav", "Navigation" }, { "Comms", "Communications" },
            { "UpperEngine", "Upper Engine" }, { "LowerEngine", "Lower Engine" },
        };

        public static string Pick(string[] pool) => pool[Rng.Next(pool.Length)];

        /// <summary>
        /// Casual bots type like texters: lowercase, no closing full stop, and 30 out of 100 lines
        /// with short forms. Other bots keep the text as it is.
        /// </summary>
        public static string Humanize(string text, bool casual)
        {
            if (!casual) return text;
            string t = text.ToLowerInvariant().TrimEnd('.');
            if (Rng.Next(100) < 30)
                foreach (var s in Short) t = Regex.Replace(t, $@"\b{s.Key}\b", s.Value);
            return t;
        }

        // seconds of typing, longer for longer text, at most 4
        public static float TypingDelay(string text) => Mathf.Min(4f, 0.5f + text.Length * 0.05f);

        // a room id name as players say it; an unknown name passes unchanged
        public static string Room(string name) => Rooms.TryGetValue(name, out var said) ? said : name;
    }
}
