/*
 * Connects game events to the bot code through Harmony patches. A prefix on player RPC handling
 * shows bot notices on non-host clients and stops the game from processing that call id. A postfix
 * on adding chat feeds every message to Bot.OnChat, and a postfix on HUD update runs Bot.Pump each
 * frame. Further postfixes join BotPlayers to the game: BotPlayers.Tick on HUD update, ResetForLobby
 * when a lobby starts, OnRoundStart when the ship starts, OnMurder on every kill, OnMeetingStart
 * when a meeting opens, AfterMeeting when the exile wraps up, and OnRoundEnd when the game ends.
 */
using HarmonyLib;
using Hazel;
using UnityEngine;

namespace FriendsChaos
{
    // Bot notices ride a custom RPC from the host.
    [HarmonyPatch(typeof(PlayerControl), nameof(PlayerControl.HandleRpc))]
    public static class BotRpc
    {
        public static bool Prefix(byte callId, MessageReader reader)
        {
            if (callId != Bot.RpcBotSay) return true;
            // The sender label is read only to move the reader on to the text.
            reader.ReadString(); // who
            string text = reader.ReadString();
            // the host already showed it when sending
            if (!AmongUsClient.Instance.AmHost) Bot.Notice(text);
            // Returning false skips the game's own handler for this call id. Other ids return true
            // above and run normally.
            return false;
        }
    }

    // Every chat message goes to the bots, flagged when a bot said it.
    [HarmonyPatch(typeof(ChatController), nameof(ChatController.AddChat))]
    public static class ChatHook
    {
        public static void Postfix(PlayerControl sourcePlayer, string chatText)
        {
            if (sourcePlayer == null || sourcePlayer.Data == null) return;
            // Marks lines from bot players so OnChat uses the lighter bot-to-bot reply rule.
            bool fromBotAccount = BotPlayers.IsBot(sourcePlayer);
            Bot.OnChat(sourcePlayer.Data.PlayerName, chatText, fromBotAccount);
        }
    }

    // sends queued bot chat every frame
    [HarmonyPatch(typeof(HudManager), nameof(HudManager.Update))]
    public static class BotPump
    {
        public static void Postfix() => Bot.Pump();
    }

    // spawns on hotkeys in the lobby, runs the bot AI in a round
    [HarmonyPatch(typeof(HudManager), nameof(HudManager.Update))]
    public static class BotTick
    {
        public static void Postfix() => BotPlayers.Tick();
    }

    [HarmonyPatch(typeof(LobbyBehaviour), nameof(LobbyBehaviour.Start))]
    public static class LobbyStart
    {
        public static void Postfix() => BotPlayers.ResetForLobby();
    }

    [HarmonyPatch(typeof(ShipStatus), nameof(ShipStatus.Start))]
    public static class RoundStart
    {
        public static void Postfix() => BotPlayers.OnRoundStart();
    }

    [HarmonyPatch(typeof(PlayerControl), nameof(PlayerControl.MurderPlayer))]
    public static class MurderHook
    {
        public static void Postfix(PlayerControl __instance, PlayerControl target) => BotPlayers.OnMurder(__instance, target);
    }

    [HarmonyPatch(typeof(MeetingHud), nameof(MeetingHud.Start))]
    public static class MeetingStart
    {
        public static void Postfix() => BotPlayers.OnMeetingStart();
    }

    [HarmonyPatch(typeof(ExileController), nameof(ExileController.WrapUp))]
    public static class MeetingEnd
    {
        public static void Postfix() => BotPlayers.AfterMeeting();
    }

    [HarmonyPatch(typeof(AmongUsClient), nameof(AmongUsClient.OnGameEnd))]
    public static class RoundEnd
    {
        public static void Postfix() => BotPlayers.OnRoundEnd();
    }
}
