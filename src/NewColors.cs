/*
 * Adds seven player colors past the game's own. The character bots use offsets 0 (Purple Egg),
 * 1 (Toxic Waste), 5 (Bubblegum) and 6 (Gold Digger) through BotPlayers.ResolveColor, which counts
 * them from VanillaCount.
 */
using System.Linq;
using UnityEngine;

namespace FriendsChaos
{
    public static class NewColors
    {
        /// <summary>
        /// The palette's length before the added colors, set by Add.
        /// </summary>
        public static int VanillaCount;

        static readonly Color32[] Added =
        {
            new Color32(170, 110, 255, 255), // egg purple
            new Color32(150, 255, 30, 255),  // toxic green
            new Color32(20, 90, 140, 255),   // ocean
            new Color32(255, 190, 150, 255), // peach
            new Color32(150, 240, 200, 255), // mint
            new Color32(255, 120, 200, 255), // bubblegum pink
            new Color32(212, 175, 55, 255),  // gold
        };

        // Called once, from Plugin.Load. Each shadow is a darker shade of its color.
        public static void Add()
        {
            VanillaCount = Palette.PlayerColors.Length;
            Palette.PlayerColors = Palette.PlayerColors.Concat(Added).ToArray();
            Palette.ShadowColors = Palette.ShadowColors
                .Concat(Added.Select(c => new Color32((byte)(c.r * 0.6f), (byte)(c.g * 0.6f), (byte)(c.b * 0.6f), c.a))).ToArray();
        }
    }
}
