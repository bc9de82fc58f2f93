/*
 * Lets the player order lords of their own faction, through conversation options, to reinforce a
 * friendly fief or to gather an army of chosen parties and besiege an enemy fief, and then keeps
 * those orders in force on every campaign tick. Dialogue actions append entries to two sets of
 * parallel lists, one for garrisons and one for sieges, where a single index across a set
 * describes one order. The tick handler walks those lists from the end, steering parties,
 * switching their AI off or back on, and dropping an entry once its party is gone, has left its
 * post or its siege is over. Influence is charged when an order is confirmed, and town choices are
 * paged five at a time. The lists are persisted through SyncData so orders survive saving and
 * loading.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Helpers;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;
using TaleWorlds.SaveSystem;

namespace CommandFactionParties
{
    class CommandFactionBehavior : CampaignBehaviorBase
    {
        /// <summary>
        /// Garrison order state: garrisonParties, garrisonTowns and arrivedAtGarrison are parallel
        /// lists, so index i in all three describes the same order; they must always grow and
        /// shrink together.
        /// </summary>
        [SaveableField(0)]
        private List<MobileParty> garrisonParties = new List<MobileParty>();
        [SaveableField(1)]
        private List<Town> garrisonTowns = new List<Town>();
        /// <summary>
        /// For each siege entry this holds the hero who leads the army, not necessarily the party's
        /// own leader. Called parties are stored under the army leader, and that mismatch is how
        /// the tick tells a called party from the leader's own entry.
        /// </summary>
        [SaveableField(2)]
        private List<Hero> siegeLeaders = new List<Hero>();
        /// <summary>
        /// Parallel to siegeLeaders, siegeTowns and startedSiege. A new entry's town stays null
        /// until the player picks a settlement.
        /// </summary>
        [SaveableField(3)]
        private List<MobileParty> siegeParties = new List<MobileParty>();
        [SaveableField(4)]
        private List<Town> siegeTowns = new List<Town>();
        /// <summary>
        /// Becomes true once the party has been seen inside its garrison town. After that, leaving
        /// the town ends the order instead of sending the party back.
        /// </summary>
        [SaveableField(5)]
        private List<Boolean> arrivedAtGarrison = new List<Boolean>();
        /// <summary>
        /// Becomes true once the party is seen in a siege event. A later tick with no siege event
        /// then means the siege has ended.
        /// </summary>
        [SaveableField(6)]
        private List<Boolean> startedSiege = new List<Boolean>();
        /// <summary>
        /// Running influence cost of the siege order being assembled in the current conversation.
        /// It is reset by the main besiege option, grows with each called party, and is deducted
        /// when a settlement is chosen. It is not saved.
        /// </summary>
        private int totalCost = 0;
        /// <summary>
        /// Number of siege entries appended during the current conversation. The cancel options use
        /// it to remove only those trailing entries.
        /// </summary>
        private int partiesAddedToSiege = 0;
        /// <summary>
        /// Each array holds up to five indices into the fief list for the current page of town
        /// options, padded with -1.
        /// </summary>
        private int[] displayIndicesSiegeTowns = new int[5];
        private int[] displayIndicesGarrisonTowns = new int[5];
        /// <summary>
        /// Maps each fief to its position in Town.AllFiefs. It is filled once when the dialogue is
        /// built and lets option conditions test page membership.
        /// </summary>
        private readonly Dictionary<Town, int> townIndices = new Dictionary<Town, int>();
        /// <summary>
        /// Removes one garrison order by deleting index i from all three parallel lists at once,
        /// which keeps them aligned.
        /// </summary>
        private void RemoveFromGarrisonListsAtIndex(int i)
        {
            this.garrisonParties.RemoveAt(i);
            this.garrisonTowns.RemoveAt(i);
            this.arrivedAtGarrison.RemoveAt(i);
        }
        /// <summary>
        /// Removes one siege entry from all four parallel lists at once, which keeps them aligned.
        /// </summary>
        private void RemoveFromSiegeListsAtIndex(int i)
        {
            this.siegeLeaders.RemoveAt(i);
            this.siegeParties.RemoveAt(i);
            this.siegeTowns.RemoveAt(i);
            this.startedSiege.RemoveAt(i);
        }
        /// <summary>
        /// Treats a party as unusable when it is null, inactive, disbanding or has no men. The tick
        /// drops any order whose party fails this check.
        /// </summary>
        private bool MobilePartyIsFucked(MobileParty m)
        {
            if (m == null)
            {
                return true;
            }
            if (!m.IsActive)
            {
                return true;
            }
            if (m.IsDisbanding)
            {
                return true;
            }
            // A party that still exists but has lost every troop counts as gone, so its order is
            // dropped too.
            if (m.MemberRoster.TotalManCount == 0)
                return true;

            return false;
        }

        public override void RegisterEvents()
        {
            // The dialogue is built once per session launch, and it captures the fief list and the
            // faction's war parties as they stand at that moment.
            CampaignEvents.OnSessionLaunchedEvent.AddNonSerializedListener(this, this.AddCommandOptions);
            CampaignEvents.TickEvent.AddNonSerializedListener(this, (ticker) =>
            {
                // Iterates backwards so that RemoveAt on the current index does not shift entries
                // that have not been visited yet.
                if (this.garrisonParties.Count > 0)
                {
                    for (int i = this.garrisonParties.Count - 1; i > -1; i--)
                    {
                        MobileParty m = this.garrisonParties[i];
                        if (this.MobilePartyIsFucked(m))
                        {
                            this.RemoveFromGarrisonListsAtIndex(i);
                        }
                        else
                        {
                            Settlement s = this.garrisonTowns[i].Settlement;
                            // Once inside the target town, the party is marked as arrived and its
                            // AI is switched off so that it stays there as reinforcement.
                            if (m.CurrentSettlement == s)
                            {
                                this.arrivedAtGarrison[i] = true;
                                if (!m.Ai.IsDisabled)
                                {
                                    m.DisableAi();
                                }
                            }
                            else if (m.TargetSettlement != s)
                            {
                                // A party that had already arrived and then left is treated as
                                // finished, and its entry is dropped rather than sent back.
                                if (this.arrivedAtGarrison[i])
                                {
                                    this.RemoveFromGarrisonListsAtIndex(i);
                                }
                                else
                                {
                                    // Not yet arrived and wandering off, so it is pointed back at
                                    // the town and barred from making new AI decisions on the way.
                                    m.SetMoveGoToSettlement(s);
                                    m.Ai.SetDoNotMakeNewDecisions(true);
                                }
                            }
                        }
                    }
                }

                if (this.siegeParties.Count > 0)
                {
                    // Same backwards walk as the garrison loop, so removals are safe during
                    // iteration.
                    for (int i = this.siegeParties.Count - 1; i > -1; i--)
                    {
                        MobileParty mobileParty = this.siegeParties[i];
                        if (this.MobilePartyIsFucked(mobileParty))
                        {
                            this.RemoveFromSiegeListsAtIndex(i);
                        }
                        else
                        {
                            Settlement settlement = this.siegeTowns[i].Settlement;
                            Hero hero = this.siegeLeaders[i];
                            // The party is led by the stored army leader, so this entry is the
                            // army's own leader party rather than a called party.
                            if (mobileParty.LeaderHero == hero)
                            {
                                SiegeEvent siegeEvent = mobileParty.SiegeEvent;
                                if (siegeEvent == null)
                                {
                                    // With no siege under way, a party sitting inside a settlement
                                    // is made to leave so that it can march out.
                                    if (mobileParty.CurrentSettlement != null)
                                    {
                                        LeaveSettlementAction.ApplyForParty(mobileParty);
                                    }
                                    // The order ends when the target already belongs to the
                                    // player's faction or a siege this entry had started is no
                                    // longer active. The entry is dropped and normal AI is
                                    // restored.
                                    if (settlement.MapFaction == Hero.MainHero.MapFaction || this.startedSiege[i])
                                    {
                                        this.RemoveFromSiegeListsAtIndex(i);
                                        mobileParty.EnableAi();
                                    }
                                    else if (mobileParty.DefaultBehavior != AiBehavior.BesiegeSettlement || mobileParty.TargetSettlement != settlement)
                                    {
                                        SetPartyAiAction.GetActionForBesiegingSettlement(mobileParty, settlement);
                                    }
                                }
                                else
                                {
                                    // While besieging, AI is switched off so the game's own
                                    // decisions cannot lift the siege; the started flag lets a
                                    // later tick detect its end.
                                    this.startedSiege[i] = true;
                                    if (!mobileParty.Ai.IsDisabled)
                                    {
                                        mobileParty.DisableAi();
                                    }
                                    // Once the besieger camp is ready and the party is not already
                                    // assaulting, the non-public SetAiBehavior is invoked through
                                    // reflection with AssaultSettlement, the settlement's party
                                    // and its gate position, forcing the assault.
                                    if (mobileParty.ShortTermBehavior != AiBehavior.AssaultSettlement && siegeEvent.BesiegerCamp.IsReadyToBesiege)
                                    {
                                        MethodInfo method = typeof(MobileParty).GetMethod("SetAiBehavior", BindingFlags.NonPublic | BindingFlags.Instance);
                                        object[] parameters = new object[] {
                                            AiBehavior.AssaultSettlement,
                                            settlement.Party,
                                            settlement.GatePosition
                                        };

                                        //  use reflection so that 1.6.0 can load it
                                        method.Invoke(mobileParty, parameters);

                                    }
                                }
                            }
                            else
                            {
                                // A called party: if it is not yet in the leader's current army it
                                // is sent to join it. Either way its entry is removed, so the
                                // joining is attempted only once.
                                Army army = mobileParty.Army;
                                if (army == null || army != hero.PartyBelongedTo.Army)
                                {
                                    this.JoinArmy(hero, mobileParty.LeaderHero);
                                }
                                this.RemoveFromSiegeListsAtIndex(i);
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Puts heroToJoin's party into armyLeader's party's army. It allows new AI decisions
        /// again, sets the army, orders the party to escort the leader party and flags it as
        /// joining.
        /// </summary>
        private void JoinArmy(Hero armyLeader, Hero heroToJoin)
        {
            MobileParty partyBelongedTo = armyLeader.PartyBelongedTo;
            MobileParty mobileParty = heroToJoin.PartyBelongedTo;
            mobileParty.SetInititave(1f, 1f, 0f);
            mobileParty.Ai.SetDoNotMakeNewDecisions(false);
            mobileParty.Army = partyBelongedTo.Army;
            SetPartyAiAction.GetActionForEscortingParty(mobileParty, partyBelongedTo);
            mobileParty.IsJoiningArmy = true;
        }

        /// <summary>
        /// Builds an army led by the hero's party, with the given type and target. It sets the army
        /// to gathering, calls Gather, then invokes the dispatcher's non-public OnArmyCreated with
        /// the new army.
        /// </summary>
        private void CreateArmy(Hero armyLeader, IMapPoint target, Army.ArmyTypes selectedArmyType)
        {

            //  a horrible fix, but there was one starter that made it possible for for the player to select a dead hero
            if (!armyLeader.IsActive) { return; }

            // The army is only made when the hero's party has a leading hero; otherwise nothing
            // happens.
            if (armyLeader.PartyBelongedTo.LeaderHero != null)
            {
                Army army = new Army(null, armyLeader.PartyBelongedTo, selectedArmyType, target, null)
                {
                    AIBehavior = Army.AIBehaviorFlags.Gathering
                };
                army.Gather();

                //  use reflection so that 1.6.0 can load it
                MethodInfo method = typeof(CampaignEventDispatcher).GetMethod("OnArmyCreated", BindingFlags.Instance | BindingFlags.NonPublic);
                object[] parameters = new object[] {
                                        army
                };
                method.Invoke(CampaignEventDispatcher.Instance, parameters);
            }
        }

        /// <summary>
        /// Registers every player line and lord reply for both order types. Options are tied
        /// together by their input and output tokens, and each condition delegate runs when the
        /// menu is shown, which decides whether that line is offered.
        /// </summary>
        private void AddCommandOptions(CampaignGameStarter cgs)
        {
            IEnumerable<Town> towns;
            int fiefCount;

            // garrison dialogue
            {
                // main dialogue
                cgs.AddPlayerLine(
                    "reinforce_garrison_order",
                    "hero_main_options",
                    "reinforce_garrison_resp",
                    "I need you to reinforce a garrison.",
                    () => {
                        var hero = Hero.OneToOneConversationHero;
                        var party = hero.PartyBelongedTo;
                        // The garrison order is offered only when the lord is not a governor,
                        // leads his own party, shares the player's faction and has no active
                        // order. The player's influence must also be strictly greater than the
                        // garrison influence cost for this lord.
                        return
                            hero.GovernorOf == null &&
                            party != null &&
                            party.LeaderHero == hero &&
                            Hero.MainHero.Clan.Influence > HeroHelper.CalculateInfluenceCost(Hero.OneToOneConversationHero, InfluenceCostType.Garrison) &&
                            hero.MapFaction == Hero.MainHero.MapFaction &&
                            !this.garrisonParties.Contains(hero.PartyBelongedTo) &&
                            !this.siegeLeaders.Contains(hero);
                    },
                    null
                );
                // Both replies share one input token, and their conditions are complements, so
                // exactly one is chosen: the lord either asks which garrison or declines because
                // his party cannot move.
                cgs.AddDialogLine("reinforce_garrison_resp", "reinforce_garrison_resp", "reinforce_garrison_select",
                    "Which garrison my lord?", () => 
                    {
                        var hero = Hero.OneToOneConversationHero;
                        var party = hero.PartyBelongedTo;
                        return party != null && party.IsActive && !party.IsDisbanding;
                    }, null);
                cgs.AddDialogLine("reinforce_garrison_resp", "reinforce_garrison_resp", "lord_pretalk",
                    "Sorry, my lord, my party is not prepared for that yet.", () =>
                    {
                        var hero = Hero.OneToOneConversationHero;
                        var party = hero.PartyBelongedTo;
                        return party == null || !party.IsActive || party.IsDisbanding;
                    }, null);
                
                // The same fief list, count and townIndices built here are reused by the siege
                // town options further down, so towns must not be reassigned between the two
                // blocks.
                towns = Town.AllFiefs;
                fiefCount = towns.Count();

                // Loads the first page of towns held by the player's faction before any option is
                // shown.
                ReloadDisplayIndices(ref displayIndicesGarrisonTowns, (x) => x.MapFaction == Hero.MainHero.MapFaction, towns);

                for (int i = 0; i < fiefCount; i++)
                {
                    Town t = towns.ElementAt(i);
                    // Each fief gets its list position here. Adding the same town twice would
                    // throw, so this loop must run once per behaviour instance.
                    townIndices.Add(t, i);

                    // The town's StringId makes the option token unique per town, so each town's
                    // reply is tied to its own player line.
                    string garrisonOption = "reinforce_garrison_select_resp_"+t.StringId;

                    //  select garrison option
                    cgs.AddPlayerLine("reinforce_garrison_select", "reinforce_garrison_select",
                        garrisonOption, "Go to "+t.Name+".", () =>
                        {
                            bool result = t.MapFaction == Hero.MainHero.MapFaction;
                            // A friendly town is hidden unless its index is on the current page.
                            // The -1 padding never matches because stored indices start at 0.
                            if (result && Array.IndexOf(displayIndicesGarrisonTowns, townIndices[t]) == -1)
                            {
                                return false;
                            }
                            return result;
                        },
                        () =>
                        {

                            // Selecting a town appends a new garrison order with arrived set to
                            // false; the reply's action then charges for it.
                            this.garrisonParties.Add(Hero.OneToOneConversationHero.PartyBelongedTo);
                            this.garrisonTowns.Add(t);
                            this.arrivedAtGarrison.Add(false);
                        });
                    cgs.AddDialogLine(garrisonOption, garrisonOption, "close_window",
                        "I will head out right away.", null, () =>
                        {
                            Hero hero = Hero.OneToOneConversationHero;
                            MobileParty m = hero.PartyBelongedTo;
                            Army a = m.Army;
                            // The party is taken out of any army first. If it leads that army, a
                            // new leader is elected, and if that fails the army is dispersed so it
                            // is not left without its leader party.
                            if (a != null)
                            {
                                if (a.LeaderParty == m && !a.ElectNewLeader())
                                {
                                    a.DisperseArmy(Army.ArmyDispersionReason.LeaderPartyRemoved);
                                }
                                m.Army = null;
                            }
                            // AI is re-enabled here, and from the next tick the garrison loop
                            // steers the party toward the town.
                            m.EnableAi();
                            PlayerEncounter.LeaveEncounter = true;

                            // This local cost shadows the siege field of the same name and is
                            // recalculated for this lord alone.
                            int totalCost = HeroHelper.CalculateInfluenceCost(hero, InfluenceCostType.Garrison);
                            Hero.MainHero.Clan.Influence -= totalCost;
                            MessageHelper.DisplayMessage("Asking "+hero.Name?.ToLower()+" cost you "+totalCost+" influence.", Colors.Yellow);

                            // Resets the page to the first friendly towns, so the next
                            // conversation starts from the beginning.
                            ReloadDisplayIndices(ref displayIndicesGarrisonTowns, (x) => x.MapFaction == Hero.MainHero.MapFaction, towns);

                        });
                }
                cgs.AddPlayerLine("reinforce_garrison_select", "reinforce_garrison_select",
                    "reinforce_garrison_select_think", "Hmmmm...", null,
                    () =>
                    {
                        // Last() is the final shown index, or -1 when the page was short. For
                        // example, if matching towns sit at 2, 4, 7, 9, 11, 13 and 20, the pages
                        // go [2,4,7,9,11], then [13,20,-1,-1,-1], then -1 restarts at
                        // [2,4,7,9,11].
                        int lastDisplayedIndex = this.displayIndicesGarrisonTowns.Last();
                        ReloadDisplayIndices(ref displayIndicesGarrisonTowns, (x) => x.MapFaction == Hero.MainHero.MapFaction, towns, lastDisplayedIndex);
                    });
                // Loops back to the select token, so the menu is rebuilt with the new page's
                // towns.
                cgs.AddDialogLine("reinforce_garrison_select_think", "reinforce_garrison_select_think", "reinforce_garrison_select",
                    "...", null,
                    null);
                // Backs out of town selection without adding an order.
                cgs.AddPlayerLine("reinforce_garrison_select", "reinforce_garrison_select",
                    "reinforce_garrison_select_cancel", "On second thought...", null, null);
                cgs.AddDialogLine("reinforce_garrison_select_cancel", "reinforce_garrison_select_cancel", "lord_pretalk",
                    "...", null, null);

                // cancel garrison dialogue
                cgs.AddPlayerLine(
                    "reinforce_garrison_cancel",
                    "hero_main_options",
                    "reinforce_cancel_resp",
                    "You no longer need to reinforce the garrison.",
                    () => {
                        var hero = Hero.OneToOneConversationHero;
                        return
                            hero.MapFaction == Hero.MainHero.MapFaction &&
                            hero.IsPartyLeader &&
                            this.garrisonParties.Contains(hero.PartyBelongedTo);
                    },
                    () =>
                    {
                        // Removes this party's garrison order, then hands control back to its AI
                        // and allows new decisions again.
                        MobileParty m = Hero.OneToOneConversationHero.PartyBelongedTo;
                        this.RemoveFromGarrisonListsAtIndex(this.garrisonParties.IndexOf(m));
                        m.EnableAi();
                        m.Ai.SetDoNotMakeNewDecisions(false);
                    }
                );
                cgs.AddDialogLine("reinforce_cancel_resp", "reinforce_cancel_resp", "lord_pretalk",
                    "Yes, my lord.", null, null);
            }

            // siege dialogue
            {


                // main dialogue
                cgs.AddPlayerLine(
                    "besiege_order",
                    "hero_main_options",
                    "besiege_resp",
                    "I need you to form an army and besiege an enemy settlement.",
                    () => {
                        var hero = Hero.OneToOneConversationHero;
                        var party = hero.PartyBelongedTo;
                        // Same eligibility as the garrison order, and it uses the garrison
                        // influence cost as the price of the leader's part.
                        return
                            hero.GovernorOf == null &&
                            party != null &&
                            party.LeaderHero == hero &&
                            Hero.MainHero.Clan.Influence > HeroHelper.CalculateInfluenceCost(Hero.OneToOneConversationHero, InfluenceCostType.Garrison) &&
                            hero.MapFaction == Hero.MainHero.MapFaction &&
                            !this.garrisonParties.Contains(hero.PartyBelongedTo) &&
                            !this.siegeLeaders.Contains(hero.PartyBelongedTo?.LeaderHero);
                    },
                    () =>
                    {
                        // Picking this option already appends the leader's own siege entry, with
                        // no town yet, and restarts totalCost at this lord's cost. Backing out
                        // later must remove it again.
                        Hero hero = Hero.OneToOneConversationHero;
                        MobileParty m = hero.PartyBelongedTo;
                        this.siegeLeaders.Add(hero);
                        this.siegeParties.Add(m);
                        this.siegeTowns.Add(null);
                        this.startedSiege.Add(false);

                        this.partiesAddedToSiege++;
                        this.totalCost = HeroHelper.CalculateInfluenceCost(hero, InfluenceCostType.Garrison);
                    }
                );
                cgs.AddDialogLine("besiege_resp", "besiege_resp", "besiege_party_select",
                    "Which parties should I message to join the army?", () =>
                    {
                        var party = Hero.OneToOneConversationHero.PartyBelongedTo;
                        // A lord who does not lead an army is asked which parties to call first.
                        return party != null && party.IsActive && !party.IsDisbanding && party != party.Army?.LeaderParty;
                    }, null);
                cgs.AddDialogLine("besiege_resp", "besiege_resp", "besiege_settlement_select",
                    "Which settlement should we besiege?", () => {
                        var party = Hero.OneToOneConversationHero.PartyBelongedTo;
                        // A lord who already leads an army skips calling parties and goes straight
                        // to choosing a settlement.
                        return
                            party != null &&
                            party.IsActive &&
                            !party.IsDisbanding &&
                            party == party.Army?.LeaderParty;
                    }, null);
                // Declines when the party is missing, inactive or disbanding. That case matches
                // neither of the two replies above.
                cgs.AddDialogLine("besiege_resp", "besiege_resp", "lord_pretalk",
                    "Sorry, my lord, my party is not prepared for that yet.", () =>
                    {
                        var party = Hero.OneToOneConversationHero.PartyBelongedTo;
                        return party == null || !party.IsActive || party.IsDisbanding;
                    }, null);

                // Party options are built only for the faction's war parties that exist when the
                // session launches. Garrisons, militias, villagers, caravans, the player's party
                // and parties with no leading hero are left out.
                foreach (MobileParty mp in Hero.MainHero.MapFaction.WarParties)
                {
                    if (!mp.IsGarrison &&
                        !mp.IsMilitia &&
                        !mp.IsVillager &&
                        !mp.IsCaravan &&
                        !mp.IsMainParty &&
                        mp.LeaderHero != null)
                    {
                        var optionId = "besiege_party_select_resp_"+mp.StringId;
                        cgs.AddPlayerLine(
                            "besiege_party_select",
                            "besiege_party_select",
                            optionId,
                            "Call "+mp.Name+" to your banners.",
                            () =>
                            {
                                // A party must have at least 40% of its size limit in members. For
                                // example, a limit of 150 gives Round(60) = 60 members.
                                int partyLimit = (int)Math.Round(0.4 * mp.Party.PartySizeLimit);
                                if (mp.LeaderHero == null)
                                {
                                    return false;
                                }
                                // Influence must strictly exceed the cost gathered so far plus
                                // this party's leader cost. The party must also be in no army and
                                // have no garrison or siege entry.
                                return Hero.MainHero.Clan.Influence > this.totalCost + HeroHelper.CalculateInfluenceCost(mp.LeaderHero, InfluenceCostType.Garrison) && mp.Army == null && mp.Party.NumberOfAllMembers >= partyLimit && !this.garrisonParties.Contains(mp) && !this.siegeLeaders.Contains(mp.LeaderHero) && !this.siegeParties.Contains(mp);
                            },
                            () =>
                            {
                                // The called party is stored under the conversation lord as
                                // leader, which makes the tick send it to join that lord's army
                                // instead of besieging on its own. For example, with costs of 30,
                                // 20 and 25, totalCost reaches 75.
                                this.siegeLeaders.Add(Hero.OneToOneConversationHero);
                                this.siegeParties.Add(mp);
                                this.siegeTowns.Add(null);
                                this.startedSiege.Add(false);
                                this.totalCost += HeroHelper.CalculateInfluenceCost(mp.LeaderHero, InfluenceCostType.Garrison);
                                this.partiesAddedToSiege++;
                            }
                        );
                        // Returns to party selection, so several parties can be called one after
                        // another.
                        cgs.AddDialogLine(optionId, optionId, "besiege_party_select", "Anyone else?", null, null);
                    }
                }

                cgs.AddPlayerLine("besiege_party_select", "besiege_party_select", "besiege_settlement_select_ask", "Your army is ready.", null, null);
                cgs.AddDialogLine("besiege_settlement_select_ask", "besiege_settlement_select_ask",
                    "besiege_settlement_select", "Which settlement should we besiege?", null, null);
                cgs.AddPlayerLine("besiege_party_select", "besiege_party_select", "besiege_settlement_select_cancel",
                    "On second thought...", null, () =>
                    {
                        // Entries added in this conversation sit at the end of the lists, so
                        // removing from the end partiesAddedToSiege times undoes exactly them. For
                        // example, a leader and two called parties give three removals.
                        for (int i = siegeParties.Count - 1; i > -1; i--)
                        {
                            RemoveFromSiegeListsAtIndex(i);
                            partiesAddedToSiege--;
                            if (partiesAddedToSiege == 0)
                            {
                                break;
                            }
                        }
                    });

                {
                    // Loads the first page of fiefs held by factions at war with the player's
                    // faction.
                    ReloadDisplayIndices(ref displayIndicesSiegeTowns, (x) => x.MapFaction.IsAtWarWith(Hero.MainHero.MapFaction), towns);

                    for (int i = 0; i < fiefCount; i++)
                    {
                        Town t = towns.ElementAt(i);
                        string siegeOption = "besiege_settlement_select_resp_"+t.StringId;

                        //  select siegeable town option
                        cgs.AddPlayerLine("besiege_settlement_select", "besiege_settlement_select",
                            siegeOption, "Siege "+t.Name+".", () =>
                            {
                                bool result = t.MapFaction.IsAtWarWith(Hero.MainHero.MapFaction);
                                // Same paging test as the garrison options, using the shared
                                // townIndices.
                                if (result && Array.IndexOf(displayIndicesSiegeTowns, townIndices[t]) == -1)
                                {
                                    return false;
                                }
                                return result;
                            },
                            () =>
                            {
                                // Fills every entry still lacking a town, which covers the leader
                                // and all parties called in this conversation.
                                for (int j = 0; j < this.siegeTowns.Count; j++)
                                {
                                    if (this.siegeTowns[j] == null)
                                    {
                                        this.siegeTowns[j] = t;
                                    }
                                }
                            }
                        );
                        cgs.AddDialogLine(
                            siegeOption,
                            siegeOption,
                            "close_window",
                            "I will head out right away.",
                            null,
                            () =>
                            {
                            Hero hero = Hero.OneToOneConversationHero;
                                MobileParty party = hero.PartyBelongedTo;
                                Army a = party.Army;

                                // A new army he leads is made when he has none or is in someone
                                // else's.
                                bool hasNoArmy = a == null;
                                // makeArmy is true when the lord has no army or follows someone
                                // else's, as the note above states.
                                bool makeArmy = a == null || a.LeaderParty != party;

                            if (makeArmy)
                            {
                                // A mercenary or kingdomless player clan goes through the local
                                // CreateArmy; otherwise the kingdom's own CreateArmy is used.
                                if (Clan.PlayerClan.IsUnderMercenaryService || Clan.PlayerClan.Kingdom == null)
                                {
                                    CreateArmy(Hero.OneToOneConversationHero, t.Settlement, Army.ArmyTypes.Besieger);
                                }
                                else
                                {
                                    Clan.PlayerClan.Kingdom.CreateArmy(Hero.OneToOneConversationHero, t.Settlement, Army.ArmyTypes.Besieger);
                                }
                            }

                            // When the lord was in another leader's army, every party of that old
                            // army and the lord's own party get their AI back.
                            if (!hasNoArmy && makeArmy)
                            {
                                foreach (MobileParty mobileParty in a.Parties)
                                {
                                    mobileParty.EnableAi();
                                }
                                party.EnableAi();
                            }

                            // Orders the besiege directly. The tick then keeps reissuing it until
                            // the siege starts or the town is friendly.
                            SetPartyAiAction.GetActionForBesiegingSettlement(party, t.Settlement);
                            party.EnableAi();
                            PlayerEncounter.LeaveEncounter = true;

                            // Charges the full running total: the leader's cost plus one cost per
                            // called party.
                            Hero.MainHero.Clan.Influence -= totalCost;
                            MessageHelper.DisplayMessage("Asking " + hero.Name?.ToLower() + " to form an army cost you " + totalCost + " influence.", Colors.Yellow);

                            ReloadDisplayIndices(ref displayIndicesSiegeTowns, (x) => x.MapFaction.IsAtWarWith(Hero.MainHero.MapFaction), towns);
                            // Resets the count, so the cancel options cannot later remove entries
                            // of this confirmed order.
                            partiesAddedToSiege = 0;

                            }
                        );
                    }
                    cgs.AddPlayerLine("besiege_settlement_select", "besiege_settlement_select",
                        "besiege_settlement_select_think", "Hmmmm...", null,
                        () =>
                        {
                            // Pages through enemy towns the same way as the garrison Hmmmm option,
                            // wrapping to the start after a short page.
                            int lastDisplayedIndex = this.displayIndicesSiegeTowns.Last();
                            ReloadDisplayIndices(ref displayIndicesSiegeTowns, (x) => x.MapFaction.IsAtWarWith(Hero.MainHero.MapFaction), towns, lastDisplayedIndex);
                        });
                    cgs.AddDialogLine("besiege_settlement_select_think", "besiege_settlement_select_think", "besiege_settlement_select",
                        "...", null,
                        null);
                    cgs.AddPlayerLine("besiege_settlement_select", "besiege_settlement_select",
                        "besiege_settlement_select_cancel", "On second thought...", null, () => 
                        {
                            // Same trailing removal as the party-selection cancel, undoing every
                            // entry this conversation appended.
                            for (int i = siegeParties.Count - 1; i > -1; i--)
                            {
                                RemoveFromSiegeListsAtIndex(i);
                                partiesAddedToSiege--;
                                if (partiesAddedToSiege == 0)
                                {
                                    break;
                                }
                            }
                        });
                    cgs.AddDialogLine("besiege_settlement_select_cancel", "besiege_settlement_select_cancel", "lord_pretalk",
                        "...", null, null);
                }
                // cancel siege dialogue
                cgs.AddPlayerLine(
                    "besiege_cancel",
                    "hero_main_options",
                    "reinforce_cancel_resp",
                    "You no longer need to siege that enemy settlement.",
                    () => {
                        var hero = Hero.OneToOneConversationHero;
                        return
                            hero.MapFaction == Hero.MainHero.MapFaction &&
                            hero.IsPartyLeader &&
                            this.siegeLeaders.Contains(hero);
                    },
                    () =>
                    {
                        MobileParty m = Hero.OneToOneConversationHero.PartyBelongedTo;
                        // Removes every siege entry under this lord as leader, including those of
                        // parties he had called, before giving his party its AI back.
                        for (int i = this.siegeLeaders.Count - 1; i > -1; i--)
                        {
                            if (this.siegeLeaders[i] == Hero.OneToOneConversationHero)
                            {
                                this.RemoveFromSiegeListsAtIndex(i);
                            }
                        }
                        m.EnableAi();
                        m.Ai.SetDoNotMakeNewDecisions(false);
                    }
                );
            }
        }

        /// <summary>
        /// Fills displayIndices with up to five matching towns after lastIndex, then pads the rest
        /// with -1. When nothing matches after lastIndex, it starts again from the first town so
        /// the page is never empty while any town matches.
        /// </summary>
        private void ReloadDisplayIndices(ref int[] displayIndices, Func<Town, bool> predicate, IEnumerable<Town> towns, int lastIndex = -1)
        {
            int displayCount = LoadDisplayIndices(ref displayIndices, predicate, towns, lastIndex);
            if (displayCount == 0)
            {
                // The wrap-around call omits lastIndex, so the search starts at index 0.
                displayCount = LoadDisplayIndices(ref displayIndices, predicate, towns);
            }
            if (displayCount < 5)
            {
                for (int i = displayCount; i < 5; i++)
                {
                    displayIndices[i] = -1;
                }
            }
        }
        /// <summary>
        /// Scans towns from lastIndex + 1 and writes the list position of each matching town into
        /// the array, stopping at five. It returns how many were written; with the default -1 the
        /// scan starts at the first town.
        /// </summary>
        private int LoadDisplayIndices(ref int[] displayIndices, Func<Town, bool> predicate, IEnumerable<Town> towns, int lastIndex = -1)
        {
            int count = 0;
            for (int i = lastIndex + 1; i < towns.Count(); i++)
            {
                Town t = towns.ElementAt(i);
                if (predicate.Invoke(t))
                {
                    displayIndices[count] = i;
                    count++;
                }
                // The break at five keeps writes inside the five-slot arrays.
                if (count == 5)
                {
                    break;
                }
            }
            return count;
        }
        /// <summary>
        /// Saves and loads the seven order lists under fixed keys. The paging state, running cost,
        /// party count and town map are rebuilt or reset and are not stored.
        /// </summary>
        public override void SyncData(IDataStore dataStore)
        {
            // If any sync call throws, the catch ends the sequence, so the lists after it keep
            // whatever they held before.
            try
            {
                dataStore.SyncData("garrisonParties", ref this.garrisonParties);
                dataStore.SyncData("garrisonTowns", ref this.garrisonTowns);
                dataStore.SyncData("siegeLeaders", ref this.siegeLeaders);
                dataStore.SyncData("siegeParties", ref this.siegeParties);
                dataStore.SyncData("siegeTowns", ref this.siegeTowns);
                dataStore.SyncData("arrivedAtGarrison", ref this.arrivedAtGarrison);
                dataStore.SyncData("startedSiege", ref this.startedSiege);
            }
            catch (Exception)
            {
                //  silently fail
            }
        }
    }
}
