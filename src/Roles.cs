/*
 * Role timers that the bots read. While Time.time is before ZoomUntil, BotPlayers.Think runs the
 * bots at double speed.
 */
namespace FriendsChaos
{
    public static class Roles
    {
        public static float ZoomUntil;
    }
}
