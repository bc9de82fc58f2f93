/*
 * Drives the module, loaded through World.LoadModule, through scripted conversations and ticks,
 * and checks parties, armies, influence, offered lines and console output. xUnit makes a new
 * instance for each test, so each one gets a fresh World, which resets the static town and party
 * lists, and a fresh GameHost. Console output is captured in a StringWriter so that the module's
 * messages can be asserted.
 */
using System;
using System.IO;
using System.Linq;
using Example;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using Xunit;

namespace Tests
{
    public class OrderTests
    {
        private const string Garrison = "I need you to reinforce a garrison.";
        private const string Besiege = "I need you to form an army and besiege an enemy settlement.";
        private const string CancelGarrison = "You no longer need to reinforce the garrison.";
        private const string CancelSiege = "You no longer need to siege that enemy settlement.";
        private const string CallDalia = "Call Dalia's party to your banners.";
        private const string Ready = "Your army is ready.";
        private const string SecondThought = "On second thought...";

        private readonly World world = new World();
        private readonly GameHost host = new GameHost(new Campaign(), World.LoadModule());
        private readonly StringWriter console = new StringWriter();

        public OrderTests()
        {
            // Field initializers run before this body, so output while building the World and the
            // host goes to the old console; only later messages are captured.
            Console.SetOut(this.console);
        }

        /// <summary>
        /// A game type other than Campaign: GameHost.Start still calls the module's OnGameStart for
        /// it but skips the session launch.
        /// </summary>
        private class Skirmish : GameType
        {
        }

        private MobileParty Party(string lord) => this.world.Lord(lord).PartyBelongedTo;

        /// <summary>
        /// Single throws unless exactly one town has this name; the full type name is needed
        /// because this method is itself called Town.
        /// </summary>
        private Settlement Town(string name) => TaleWorlds.CampaignSystem.Town.AllFiefs.Single(t => t.Name.ToString() == name).Settlement;

        /// <summary>Talks to the lord, says each line in turn, and returns the options shown then.</summary>
        private string[] Talk(string lord, params string[] lines)
        {
            this.host.Talk(this.world.Lord(lord));
            foreach (string line in lines)
            {
                // Say looks the text up among the shown options; a line not on offer gives index
                // -1, and Choose then throws, failing the test.
                this.host.Say(line);
            }
            return this.host.Options.ToArray();
        }

        private void Tick(int times)
        {
            for (int i = 0; i < times; i++)
            {
                this.host.Tick();
            }
        }

        [Fact]
        public void ModuleAddsTheOrdersToCampaignsOnly()
        {
            Assert.Contains(Garrison, this.Talk("Dalia"));
            // The host hands the starter to modules for any game type, so an empty Behaviors list
            // means the module added nothing outside a campaign.
            Assert.Empty(new GameHost(new Skirmish(), World.LoadModule()).Starter.Behaviors);
        }

        [Fact]
        public void GarrisonOrderTakesThePartyOutOfItsArmyAndIntoTheTown()
        {
            Army army = this.Party("Aldric").Army;
            this.Talk("Berin", Garrison, "Go to Vale 2.");
            Assert.Null(this.Party("Berin").Army);
            Assert.DoesNotContain(this.Party("Berin"), army.Parties);
            // Berin has 60 men, so his order costs 10 + 60 / 10 = 16.
            Assert.Equal(300 - 16, this.world.Clan.Influence);
            Assert.Contains("Asking berin cost you 16 influence.", this.console.ToString());

            // Each host tick moves a party with GoToSettlement into its target before the campaign
            // tick fires.
            this.Tick(2);
            Assert.Equal(this.Town("Vale 2"), this.Party("Berin").CurrentSettlement);
            Assert.True(this.Party("Berin").Ai.IsDisabled);
        }

        [Fact]
        public void CancelledGarrisonOrderGivesTheAiBack()
        {
            this.Talk("Dalia", Garrison, "Go to Vale 2.");
            this.Tick(2);
            string[] options = this.Talk("Dalia", CancelGarrison);
            Assert.False(this.Party("Dalia").Ai.IsDisabled);
            Assert.False(this.Party("Dalia").Ai.DoNotMakeNewDecisions);
            Assert.Contains(Garrison, options);
        }

        [Fact]
        public void SiegeOrderFormsAnArmyThatTakesTheTown()
        {
            Army oldArmy = this.Party("Aldric").Army;
            this.Talk("Berin", Besiege, CallDalia, Ready, "Siege Marsh 1.");
            // Berin was in Aldric's army, so he forms his own.
            Assert.Equal(this.Party("Berin"), this.Party("Berin").Army.LeaderParty);
            Assert.Equal(this.world.Kingdom, this.Party("Berin").Army.Kingdom);
            Assert.Equal(this.Party("Aldric"), oldArmy.LeaderParty);
            // Berin's order costs 16 and calling Dalia's 50 men costs 10 + 5 = 15; the message
            // gives their sum, 31.
            Assert.Equal(300 - 16 - 15, this.world.Clan.Influence);
            Assert.Contains("Asking berin to form an army cost you 31 influence.", this.console.ToString());

            this.Tick(1);
            Assert.Equal(this.Party("Berin").Army, this.Party("Dalia").Army);
            Assert.True(this.Party("Berin").Ai.IsDisabled);
            // In GameHost.Tick a besieging party first opens a siege event, on a later tick marks
            // its camp ready, and takes the town only on a tick where its short-term behaviour is
            // assault, so capture needs several ticks.
            this.Tick(2);
            Assert.Equal(this.world.Kingdom, this.Town("Marsh 1").MapFaction);
            Assert.False(this.Party("Berin").Ai.IsDisabled);
            Assert.Contains(Besiege, this.Talk("Berin"));
        }

        [Fact]
        public void SecondThoughtDropsOnlyThatConversationsEntries()
        {
            this.Talk("Aldric", Besiege, "Siege Marsh 1.");
            foreach (string[] lines in new[] { new[] { Besiege, CallDalia, SecondThought }, new[] { Besiege, CallDalia, Ready, SecondThought } })
            {
                // Backing out at either point leaves no order on Berin, and the next conversation
                // offers Dalia again, so the dropped call did not keep her.
                Assert.Contains(Besiege, this.Talk("Berin", lines));
                Assert.Contains(CallDalia, this.Talk("Berin", Besiege));
                this.host.Say(SecondThought);
            }
            Assert.Contains(CancelSiege, this.Talk("Aldric"));
            this.Tick(1);
            Assert.Null(this.Party("Dalia").Army);
        }

        [Fact]
        public void CancelledSiegeOrderDropsTheCalledParties()
        {
            this.Talk("Berin", Besiege, CallDalia, Ready, "Siege Marsh 1.");
            this.Talk("Berin", CancelSiege);
            Assert.False(this.Party("Berin").Ai.IsDisabled);
            this.Tick(1);
            Assert.Null(this.Party("Dalia").Army);
            Assert.Contains(Besiege, this.Talk("Berin"));
        }

        [Fact]
        public void OrdersGoOnAfterLoading()
        {
            this.Talk("Dalia", Garrison, "Go to Vale 2.");
            this.host.Save();
            // Load replaces the campaign events and syncs new behaviours from the save; the
            // World's objects are not reset, so Dalia's order must carry on from the synced data
            // alone.
            this.host.Load();
            this.Tick(2);
            Assert.Equal(this.Town("Vale 2"), this.Party("Dalia").CurrentSettlement);
            Assert.True(this.Party("Dalia").Ai.IsDisabled);
        }

        [Fact]
        public void TownPagesHoldFiveEligibleTownsAndWrap()
        {
            string[] first = this.Talk("Dalia", Garrison);
            // Seven Vale towns give pages of five and two, and a second Hmmmm... wraps back to the
            // first page.
            Assert.Equal(new[] { "Go to Vale 1.", "Go to Vale 2.", "Go to Vale 3.", "Go to Vale 4.", "Go to Vale 5." }, first.Where(o => o.StartsWith("Go to")));
            this.host.Say("Hmmmm...");
            Assert.Equal(new[] { "Go to Vale 6.", "Go to Vale 7." }, this.host.Options.Where(o => o.StartsWith("Go to")));
            this.host.Say("Hmmmm...");
            Assert.Equal(first, this.host.Options);
            // Only Marsh towns are offered for a siege; one Hmmmm... reaches their second page.
            string[] sieges = this.Talk("Aldric", Besiege, "Hmmmm...").Where(o => o.StartsWith("Siege")).ToArray();
            Assert.Equal(new[] { "Siege Marsh 6.", "Siege Marsh 7." }, sieges);
        }

        [Fact]
        public void OrdersAndCallsNeedMoreInfluenceThanTheirCost()
        {
            // Dalia's 50 men cost 15, so exactly 15 influence is not enough.
            this.world.Clan.Influence = 15;
            Assert.DoesNotContain(Garrison, this.Talk("Dalia"));
            Assert.DoesNotContain(Besiege, this.Talk("Dalia"));
            // 31 is exactly Berin's 16 plus Dalia's 15, and it is still not enough for the call.
            this.world.Clan.Influence = 31;
            Assert.DoesNotContain(CallDalia, this.Talk("Berin", Besiege));
            this.host.Say(SecondThought);
            this.world.Clan.Influence = 300;
            // Corvin is under 40% of his size limit and Aldric is in an army.
            Assert.Equal(new[] { CallDalia, Ready, SecondThought }, this.Talk("Berin", Besiege));
        }

        [Fact]
        public void LordWithAnOrderIsNotOfferedAnother()
        {
            this.Talk("Dalia", Garrison, "Go to Vale 2.");
            this.Talk("Aldric", Besiege, "Siege Marsh 1.");
            // The host adds its leave line last in Start, after the modules' lines, so it is shown
            // last.
            Assert.Equal(new[] { CancelGarrison, "That is all." }, this.Talk("Dalia"));
            Assert.Equal(new[] { CancelSiege, "That is all." }, this.Talk("Aldric"));
            Assert.DoesNotContain(CallDalia, this.Talk("Berin", Besiege));
        }

        [Fact]
        public void DisbandingPartyIsNotPrepared()
        {
            this.Party("Dalia").IsDisbanding = true;
            this.Talk("Dalia", Garrison);
            Assert.Equal("Sorry, my lord, my party is not prepared for that yet.", this.host.LordLine);
        }

        [Fact]
        public void GarrisonTickSendsBackOrEndsTheOrder()
        {
            this.Talk("Dalia", Garrison, "Go to Vale 2.");
            this.Tick(1);
            // The party is moved off by hand while its AI still decides; on the next tick the host
            // moves it into Vale 3 before the module's listener runs.
            this.Party("Dalia").SetMoveGoToSettlement(this.Town("Vale 3"));
            this.Party("Dalia").Ai.SetDoNotMakeNewDecisions(false);
            this.Tick(1);
            Assert.Equal(this.Town("Vale 2"), this.Party("Dalia").TargetSettlement);
            Assert.True(this.Party("Dalia").Ai.DoNotMakeNewDecisions);

            this.Tick(1);
            Assert.True(this.Party("Dalia").Ai.IsDisabled);
            // With the AI off, a new destination ends the order instead of being sent back, as the
            // offered Garrison line below shows.
            this.Party("Dalia").SetMoveGoToSettlement(this.Town("Vale 3"));
            this.Tick(1);
            Assert.Equal(this.Town("Vale 3"), this.Party("Dalia").CurrentSettlement);
            Assert.Contains(Garrison, this.Talk("Dalia"));
        }

        [Theory]
        [InlineData("inactive")]
        [InlineData("disbanding")]
        [InlineData("no men")]
        public void GoneGarrisonPartyLosesItsOrder(string gone)
        {
            MobileParty dalia = this.Party("Dalia");
            this.Talk("Dalia", Garrison, "Go to Vale 2.");
            // Each case breaks exactly one condition; the other two keep their normal values,
            // active and 50 men.
            dalia.IsActive = gone != "inactive";
            dalia.IsDisbanding = gone == "disbanding";
            dalia.MemberRoster.TotalManCount = gone == "no men" ? 0 : 50;
            this.Tick(1);
            Assert.DoesNotContain(CancelGarrison, this.Talk("Dalia"));
        }

        [Fact]
        public void ArmyLeaderKeepsHisArmyForTheSiege()
        {
            Army army = this.Party("Aldric").Army;
            this.Talk("Aldric", Besiege);
            // An army leader skips the call step and is asked for the town straight away.
            Assert.Equal("Which settlement should we besiege?", this.host.LordLine);
            this.host.Say("Siege Marsh 1.");
            Assert.Equal(army, this.Party("Aldric").Army);
            Assert.Contains(this.Party("Berin"), army.Parties);
        }

        [Fact]
        public void MercenaryClanBuildsItsArmyDirectly()
        {
            this.world.Clan.IsUnderMercenaryService = true;
            this.Talk("Dalia", Besiege, Ready, "Siege Marsh 1.");
            // The army is built with no kingdom, and the console line can only come from the
            // dispatcher's private OnArmyCreated.
            Assert.Null(this.Party("Dalia").Army.Kingdom);
            Assert.Contains("The army of Dalia was formed.", this.console.ToString());
        }
    }
}
