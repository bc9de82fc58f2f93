// Stand-in for the host game's TaleWorlds API, not the game: the campaign types that src/ uses, holding
// plain state that the host's side (Host.cs) sets and steps.
using System;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.Core;
using TaleWorlds.Library;
using TaleWorlds.Localization;

namespace TaleWorlds.CampaignSystem
{
    public class Campaign : GameType
    {
    }

    public interface IDataStore
    {
        void SyncData<T>(string key, ref T data);
    }

    public abstract class CampaignBehaviorBase
    {
        public abstract void RegisterEvents();

        public abstract void SyncData(IDataStore dataStore);
    }

    internal class ConversationLine
    {
        internal bool IsPlayerLine;
        internal string Input;
        internal string Output;
        internal string Text;
        internal Func<bool> Condition;
        internal Action Consequence;

        internal bool Holds() => this.Condition == null || this.Condition();
    }

    public class CampaignGameStarter : IGameStarter
    {
        internal readonly List<ConversationLine> Lines = new List<ConversationLine>();

        public List<CampaignBehaviorBase> Behaviors { get; } = new List<CampaignBehaviorBase>();

        public void AddBehavior(CampaignBehaviorBase behavior) => this.Behaviors.Add(behavior);

        public void AddPlayerLine(string id, string inputToken, string outputToken, string text, Func<bool> condition, Action consequence)
        {
            this.Lines.Add(new ConversationLine { IsPlayerLine = true, Input = inputToken, Output = outputToken, Text = text, Condition = condition, Consequence = consequence });
        }

        public void AddDialogLine(string id, string inputToken, string outputToken, string text, Func<bool> condition, Action consequence)
        {
            this.Lines.Add(new ConversationLine { Input = inputToken, Output = outputToken, Text = text, Condition = condition, Consequence = consequence });
        }
    }

    public class MbEvent<T>
    {
        private readonly List<Action<T>> listeners = new List<Action<T>>();

        /// <summary>
        /// The owner is dropped here, so listeners cannot be removed by owner; the game keeps it so
        /// that an owner's listeners can be cleared.
        /// </summary>
        public void AddNonSerializedListener(object owner, Action<T> action) => this.listeners.Add(action);

        internal void Invoke(T argument)
        {
            foreach (Action<T> listener in this.listeners)
            {
                listener(argument);
            }
        }
    }

    public static class CampaignEvents
    {
        public static MbEvent<CampaignGameStarter> OnSessionLaunchedEvent { get; internal set; }
        public static MbEvent<float> TickEvent { get; internal set; }
    }

    public class CampaignEventDispatcher
    {
        public static CampaignEventDispatcher Instance { get; } = new CampaignEventDispatcher();

        /// <summary>
        /// Here forming an army only writes a console line; the game's dispatcher passes the new
        /// army on to the campaign's listeners.
        /// </summary>
        private void OnArmyCreated(Army army)
        {
            Console.WriteLine("The army of " + army.LeaderParty.LeaderHero.Name + " was formed.");
        }
    }

    public interface IMapPoint
    {
    }

    public interface IFaction
    {
        List<MobileParty> WarParties { get; }

        bool IsAtWarWith(IFaction other);
    }

    /// <summary>What Clan and Kingdom share here: a name, the wars the host declared and their parties.</summary>
    public abstract class Faction : IFaction
    {
        public TextObject Name { get; set; }
        public List<IFaction> Enemies { get; } = new List<IFaction>();
        public List<MobileParty> WarParties { get; } = new List<MobileParty>();

        public bool IsAtWarWith(IFaction other) => this.Enemies.Contains(other);

        public override string ToString() => this.Name.ToString();
    }

    public class Clan : Faction
    {
        public static Clan PlayerClan { get; set; }
        public Kingdom Kingdom { get; set; }
        public float Influence { get; set; }
        public bool IsUnderMercenaryService { get; set; }
    }

    public class Kingdom : Faction
    {
        public void CreateArmy(Hero armyLeader, IMapPoint target, Army.ArmyTypes selectedArmyType)
        {
            new Army(this, armyLeader.PartyBelongedTo, selectedArmyType, target, null).Gather();
        }
    }

    public class Hero
    {
        public static Hero MainHero { get; set; }
        public static Hero OneToOneConversationHero { get; set; }
        public TextObject Name { get; set; }
        public Clan Clan { get; set; }
        public MobileParty PartyBelongedTo { get; set; }
        public Town GovernorOf { get; set; }
        public bool IsActive { get; set; } = true;
        public IFaction MapFaction => (IFaction)this.Clan.Kingdom ?? this.Clan;
        public bool IsPartyLeader => this.PartyBelongedTo?.LeaderHero == this;
    }

    public class Settlement : IMapPoint
    {
        public IFaction MapFaction { get; set; }
        public PartyBase Party { get; } = new PartyBase();
        public Vec2 GatePosition { get; set; }
        public SiegeEvent SiegeEvent { get; set; }
    }

    public class Town
    {
        /// <summary>Every town made, in the order made.</summary>
        public static List<Town> AllFiefs { get; } = new List<Town>();

        public Town(string stringId, string name, IFaction owner)
        {
            this.StringId = stringId;
            this.Name = new TextObject(name);
            this.Settlement = new Settlement { MapFaction = owner };
            AllFiefs.Add(this);
        }

        public string StringId { get; }
        public TextObject Name { get; }
        public Settlement Settlement { get; }
        public IFaction MapFaction => this.Settlement.MapFaction;
    }

    public class TroopRoster
    {
        public int TotalManCount { get; set; }
    }

    public class PartyBase
    {
        public TroopRoster MemberRoster { get; } = new TroopRoster();
        public int PartySizeLimit { get; set; }
        public int NumberOfAllMembers => this.MemberRoster.TotalManCount;
    }

    public enum AiBehavior
    {
        None,
        GoToSettlement,
        BesiegeSettlement,
        AssaultSettlement,
        EscortParty
    }

    public class MobilePartyAi
    {
        public bool IsDisabled { get; internal set; }
        public bool DoNotMakeNewDecisions { get; private set; }

        public void SetDoNotMakeNewDecisions(bool doNotMakeNewDecisions) => this.DoNotMakeNewDecisions = doNotMakeNewDecisions;
    }

    public class MobileParty
    {
        /// <summary>Every party made; the host steps them on each tick.</summary>
        public static List<MobileParty> All { get; } = new List<MobileParty>();

        private Army army;

        public MobileParty()
        {
            All.Add(this);
        }

        public string StringId { get; set; }
        public TextObject Name { get; set; }
        public Hero LeaderHero { get; set; }
        public PartyBase Party { get; } = new PartyBase();
        public TroopRoster MemberRoster => this.Party.MemberRoster;
        public bool IsActive { get; set; } = true;
        public bool IsDisbanding { get; set; }
        public bool IsGarrison { get; set; }
        public bool IsMilitia { get; set; }
        public bool IsVillager { get; set; }
        public bool IsCaravan { get; set; }
        public bool IsMainParty { get; set; }
        public bool IsJoiningArmy { get; set; }
        public Settlement CurrentSettlement { get; set; }
        public Settlement TargetSettlement { get; set; }
        public AiBehavior DefaultBehavior { get; set; }
        public AiBehavior ShortTermBehavior { get; set; }
        public SiegeEvent SiegeEvent { get; set; }
        public MobilePartyAi Ai { get; } = new MobilePartyAi();

        public Army Army
        {
            get => this.army;
            set
            {
                this.army?.Parties.Remove(this);
                this.army = value;
                value?.Parties.Add(this);
            }
        }

        public void DisableAi() => this.Ai.IsDisabled = true;

        public void EnableAi() => this.Ai.IsDisabled = false;

        public void SetMoveGoToSettlement(Settlement settlement)
        {
            this.DefaultBehavior = AiBehavior.GoToSettlement;
            this.TargetSettlement = settlement;
        }

        // The stand-in's parties keep no initiative: their steps do not depend on it.
        public void SetInititave(float attackInitiative, float avoidInitiative, float hoursUntilReset)
        {
        }

        private void SetAiBehavior(AiBehavior behavior, PartyBase targetParty, Vec2 position) => this.ShortTermBehavior = behavior;
    }

    public class Army
    {
        public enum ArmyTypes
        {
            Besieger
        }

        public enum AIBehaviorFlags
        {
            Unassigned,
            Gathering
        }

        public enum ArmyDispersionReason
        {
            LeaderPartyRemoved
        }

        public Army(Kingdom kingdom, MobileParty leaderParty, ArmyTypes armyType, IMapPoint target, TextObject name)
        {
            this.Kingdom = kingdom;
            this.ArmyType = armyType;
            this.Target = target;
            this.LeaderParty = leaderParty;
            leaderParty.Army = this;
        }

        public Kingdom Kingdom { get; }
        public ArmyTypes ArmyType { get; }
        public IMapPoint Target { get; }
        public MobileParty LeaderParty { get; private set; }
        public List<MobileParty> Parties { get; } = new List<MobileParty>();
        public AIBehaviorFlags AIBehavior { get; set; }

        public void Gather() => this.AIBehavior = AIBehaviorFlags.Gathering;

        public bool ElectNewLeader()
        {
            MobileParty leader = this.Parties.FirstOrDefault(p => p != this.LeaderParty && p.LeaderHero != null);
            if (leader != null)
            {
                this.LeaderParty = leader;
            }
            return leader != null;
        }

        /// <summary>
        /// The reason is not used and only each party's membership is cleared; the game's dispersal
        /// also raises the campaign's army-dispersed event.
        /// </summary>
        public void DisperseArmy(ArmyDispersionReason reason)
        {
            foreach (MobileParty party in this.Parties.ToList())
            {
                party.Army = null;
            }
        }
    }

    public class BesiegerCamp
    {
        public bool IsReadyToBesiege { get; internal set; }
    }

    public class SiegeEvent
    {
        public BesiegerCamp BesiegerCamp { get; } = new BesiegerCamp();
    }

    public static class PlayerEncounter
    {
        public static bool LeaveEncounter { get; set; }
    }
}

namespace TaleWorlds.CampaignSystem.Actions
{
    public static class SetPartyAiAction
    {
        public static void GetActionForBesiegingSettlement(MobileParty owner, Settlement settlement)
        {
            owner.DefaultBehavior = AiBehavior.BesiegeSettlement;
            owner.TargetSettlement = settlement;
        }

        /// <summary>
        /// The escorted party is ignored here and only the default behaviour is set, while the game
        /// also makes the owner follow that party.
        /// </summary>
        public static void GetActionForEscortingParty(MobileParty owner, MobileParty mobileParty)
        {
            owner.DefaultBehavior = AiBehavior.EscortParty;
        }
    }

    public static class LeaveSettlementAction
    {
        /// <summary>
        /// Only clears the current settlement; the game's action also raises the campaign's
        /// settlement-left event.
        /// </summary>
        public static void ApplyForParty(MobileParty mobileParty) => mobileParty.CurrentSettlement = null;
    }
}
