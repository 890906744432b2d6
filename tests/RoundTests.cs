/*
 * A round: crew bots at their tasks, an impostor bot's kill, a witness's report and its meeting,
 * and the return to the lobby.
 */
using System.Linq;
using UnityEngine;
using Xunit;
using static FriendsChaos.Tests.Play;

namespace FriendsChaos.Tests
{
    /// <summary>
    /// Each test spawns bots from a fresh lobby, starts a round with a given impostor count, then
    /// runs frames with Until until a bot's state or the printed report, chat and vote lines show
    /// the expected outcome, each within a time limit.
    /// </summary>
    public class RoundTests
    {
        public RoundTests() => Fresh();

        [Fact]
        public void CrewBotsStandStillUntilTheRoundStartsThenDoTheirTasks()
        {
            var bots = Spawn(2);
            Game.StartRound(0);
            // Positions are taken right after the start and must be unchanged 1.4 s later; then
            // each bot has to finish at least two tasks within 120 s.
            var at = bots.Select(b => (Vector2)b.P.transform.position).ToList();
            Run(1.4f);
            Assert.Equal(at, bots.Select(b => (Vector2)b.P.transform.position));
            Assert.True(Until(() => bots.All(b => b.P.myTasks.Count(t => t.IsComplete) >= 2), 120));
        }

        [Fact]
        public void ImpostorKillsACrewmateNobodyElseIsNearThenWalksAway()
        {
            Spawn(2);
            Plugin.BotKillCooldown.Value = 10f;
            Game.StartRound(1);
            float started = Time.time;
            // Moving the host far away means the crew bot has nobody near it.
            Local.transform.position = new Vector3(100, 100, 0);
            var imp = BotPlayers.Brains.Single(b => b.IsImp);
            var crew = BotPlayers.Brains.Single(b => !b.IsImp);

            Assert.True(Until(() => crew.P.Data.IsDead, 400));
            // Although the kill cooldown is 10 s, the kill must come no sooner than 15 s into the
            // round.
            Assert.True(Time.time >= started + 15f);
            var body = Object.FindObjectsOfType<DeadBody>().Single();
            Assert.True(Vector2.Distance(imp.P.transform.position, body.transform.position) < 1.1f);
            // The impostor kills from within 1.1 units of the body, then gets more than 4 units
            // away within 30 s.
            Assert.True(Until(() => Vector2.Distance(imp.P.transform.position, body.transform.position) > 4f, 30));
        }

        [Fact]
        public void WitnessReportsNamesTheKillerVotesOnceAndSuspicionFades()
        {
            var bots = Spawn(2);
            Game.StartRound(0);
            var witness = bots[1];
            witness.Chatty = 1f;
            Game.Kill(bots[0].Name);
            int mark = Mark();

            Assert.True(Until(() => MeetingHud.Instance != null, 30));
            Assert.Contains($"[report] {witness.Name} reported the body of {bots[0].Name}", Since(mark));
            // The witness's line must come from Human.Witness and name the host, who made the
            // kill.
            Assert.True(Until(() => Chat(mark, witness.Name).Any(l => FromPool(l, Human.Witness)
                && l.Contains("host", System.StringComparison.OrdinalIgnoreCase)), 20));
            Assert.True(Until(() => MeetingHud.Instance.state == MeetingHud.MeetingStates.NotVoted, 10));
            Game.Vote("skip");
            Assert.True(Until(() => ExileController.Instance != null, 30));
            // The host skips, and the witness casts exactly one vote.
            Assert.Single(Since(mark), l => l.StartsWith($"[vote] {witness.Name} voted"));

            float sus = witness.Sus[Local.PlayerId];
            Assert.True(Until(() => ExileController.Instance == null, 10));
            // Suspicion of the host is read before exile ends and must be 0.6 times that after it,
            // to three places: for example, 0.5 becomes 0.3.
            Assert.Equal(sus * 0.6f, witness.Sus[Local.PlayerId], 3);
        }

        [Fact]
        public void AfterTheRoundTheLostBotsComeBackUnderTheSameNames()
        {
            var bots = Spawn(2);
            Game.StartRound(1);
            Assert.True(Until(() => bots.All(b => b.P.MyPhysics.Velocity.magnitude > 0), 30));
            Game.End();
            // Ending the round stops every bot at once.
            Assert.All(bots, b => Assert.Equal(0, b.P.MyPhysics.Velocity.magnitude));
            Assert.True(Until(() => BotPlayers.Brains.Count == 2, 5));
            // Within 5 s both bots are back, alive, under the same names in the same order.
            Assert.Equal(bots.Select(b => b.Name), BotPlayers.Brains.Select(b => b.Name));
            Assert.All(BotPlayers.Brains, b => Assert.True(b.P != null && !b.P.Data.IsDead));
        }
    }
}
