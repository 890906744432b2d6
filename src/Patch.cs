/*
 * Connects game events to the bot code through Harmony patches. A prefix on player RPC handling
 * shows bot notices on non-host clients and stops the game from processing that call id. A postfix
 * on adding chat feeds every message to Bot.OnChat, and a postfix on HUD update runs Bot.Pump each
 * frame.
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
}
