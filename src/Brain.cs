/*
 * Holds per-bot state. Persona gives the name, color and model personality, and Brain pairs it
 * with the bot's player object, movement timers, chat cooldowns, suspicion scores and what the bot
 * witnessed. Bot and Banter read Name, Chatty, Casual, NextTalk, LastRoom and the witness fields,
 * and AddSus raises suspicion of another player.
 */
using System.Collections.Generic;
using UnityEngine;

namespace FriendsChaos
{
    public class Persona
    {
        public string Name;
        public int Color;
        public string Style; // personality for Claude
    }

    public class Brain
    {
        public PlayerControl P;
        public Persona        Persona;
        public Vector2        Target;
        public bool           HasTarget;
        public float          WaitUntil;
        public float          StuckTimer;
        public float          RepickAt;
        public float          WobbleAt;
        public Vector2        LastPos;
        public Vector2        Wobble;
        public float          FollowUntil;
        public float          ReportAfter;
        public float          NextKill;
        public float          NextTalk;
        public float          SpokeAtMeeting;
        public float          SpeedMul = 1f;
        /// <summary>
        /// Scales reply odds in OnChat as 0.4 + Chatty × 0.6, so 0 gives 0.4 and 1 always passes.
        /// </summary>
        public float          Chatty   = 0.6f;
        public bool           Casual   = true;

        public string     Name   => Persona.Name;
        public bool        IsImp => P != null && P.Data != null && P.Data.Role != null && P.Data.Role.IsImpostor;
        /// <summary>
        /// 255 is the no-player marker here and in the id fields below.
        /// </summary>
        public byte        FollowId = 255;

        // what this bot thinks about everyone else (at most 3)
        public Dictionary<byte, float> Sus = new Dictionary<byte, float>();
        public byte        BodyId   = 255;        // body they found / heard about
        public byte        WitnessedKiller = 255; // someone they SAW doing a kill
        public byte        WitnessedVictim = 255;
        public string      LastRoom = "Cafeteria";
        /// <summary>
        /// Null when no body was seen, which leaves that line out of the model context.
        /// </summary>
        public string      SawBodyRoom;
        public float       VoteAt   = -1;         // >=0 during a meeting: when to cast

        public void AddSus(byte id, float amt)
        {
            // A bot never suspects itself. P must be set before this is called.
            if (id == P.PlayerId) return;
            Sus.TryGetValue(id, out var cur);
            // A missing entry starts from 0, and scores are capped, so 2.5 plus 1 gives 3.
            Sus[id] = Mathf.Min(3f, cur + amt);
        }
    }
}
