/*
 * The plug-in that BepInEx loads. Load binds the mod's settings from its config file, adds the new
 * colors and applies every Harmony patch of this assembly, which joins the bots to the game. Every
 * other file reads Plugin.Logger and the settings below.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;

namespace FriendsChaos
{
    /// <summary>
    /// Id is both the plug-in GUID and, in Load, the Harmony instance id. BepInEx names the
    /// settings file after the GUID, so changing Id moves the settings to a new file, and the old
    /// values are no longer read.
    /// </summary>
    [BepInPlugin(Id, "FriendsChaos", "1.0.0")]
    [BepInProcess("Among Us.exe")]
    public class Plugin : BasePlugin
    {
        public const string Id = "com.friendschaos.bots";

        public static ManualLogSource Logger;

        public static ConfigEntry<bool>   BotEnabled;
        public static ConfigEntry<string> AnthropicKey;
        public static ConfigEntry<string> AnthropicModel;
        public static ConfigEntry<string> AnthropicUrl;
        public static ConfigEntry<int>    RoastChance;
        public static ConfigEntry<bool>   SpicyMode;
        public static ConfigEntry<bool>   BotFeuds;
        public static ConfigEntry<bool>   CharacterBots;
        public static ConfigEntry<bool>   AllowAnyServer;
        public static ConfigEntry<int>    MaxBots;
        public static ConfigEntry<int>    AutoBots;
        public static ConfigEntry<float>  BotKillCooldown;

        public override void Load()
        {
            // Log belongs to the plug-in instance. Copying it to a static before anything else in
            // Load lets the static classes and the patches log.
            Logger = Log;

            // Every setting is bound before PatchAll below, so a patch that runs afterwards never
            // finds a null entry. A key missing from the file keeps the default given here.
            BotEnabled = Config.Bind("Bots", "BotEnabled", true, "Bots answer in chat.");
            MaxBots = Config.Bind("Bots", "MaxBots", 14, "Most bots at once; the game holds 15 players, the host among them.");
            AutoBots = Config.Bind("Bots", "AutoBots", 0, "Bots spawned on their own when the first lobby opens.");
            CharacterBots = Config.Bind("Bots", "CharacterBots", false, "Purple Egg, Green Farted and the other characters join as bots.");
            BotKillCooldown = Config.Bind("Bots", "BotKillCooldown", 25f, "Seconds between kills by an impostor bot.");
            AllowAnyServer = Config.Bind("Bots", "AllowAnyServer", false, "Spawn bots on any server, not only a private one.");

            // Read as a percent, but Bind does not clamp it, so a value outside 0 to 100 reaches
            // its readers unchanged.
            RoastChance = Config.Bind("Chat", "RoastChance", 15, "Percent of replies that roast the human who spoke.");
            SpicyMode = Config.Bind("Chat", "SpicyMode", false, "Swearing and crude jokes in roasts, feuds and model replies.");
            BotFeuds = Config.Bind("Chat", "BotFeuds", true, "Bots start staged arguments with each other.");

            AnthropicKey = Config.Bind("Claude", "AnthropicKey", "", "API key; when set, bots chat through the language model.");
            AnthropicModel = Config.Bind("Claude", "AnthropicModel", "claude-haiku-4-5", "Model id for bot chat.");
            AnthropicUrl = Config.Bind("Claude", "AnthropicUrl", "https://api.anthropic.com/v1/messages", "Messages endpoint.");

            // Runs once per load. A second call would append the seven colors again and set
            // VanillaCount to the already extended length, shifting the offsets that the character
            // bots count from it.
            NewColors.Add();
            new Harmony(Id).PatchAll();
            Logger.LogInfo("FriendsChaos loaded");
        }
    }
}
