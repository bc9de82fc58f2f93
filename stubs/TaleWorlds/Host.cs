// Stand-in for the host game's TaleWorlds API, not the game: the host's side, which starts a game with
// its modules, runs conversations, steps the world on each campaign tick, saves and loads.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Core;

namespace TaleWorlds.MountAndBlade
{
    public class GameHost
    {
        private readonly MBSubModuleBase[] modules;
        private List<ConversationLine> options = new List<ConversationLine>();
        private DataStore save;

        public GameHost(GameType gameType, params MBSubModuleBase[] modules)
        {
            this.modules = modules;
            this.Start(gameType, null);
        }

        public Game Game { get; private set; }
        public CampaignGameStarter Starter { get; private set; }
        /// <summary>What the lord said last in the conversation.</summary>
        public string LordLine { get; private set; }
        public IEnumerable<string> Options => this.options.Select(line => line.Text);
        public bool InConversation => this.options.Count > 0;

        public static void DeclareWar(Faction faction, Faction other)
        {
            faction.Enemies.Add(other);
            other.Enemies.Add(faction);
        }

        private void Start(GameType gameType, DataStore loaded)
        {
            this.Game = new Game(gameType);
            this.Starter = new CampaignGameStarter();
            CampaignEvents.OnSessionLaunchedEvent = new MbEvent<CampaignGameStarter>();
            CampaignEvents.TickEvent = new MbEvent<float>();
            foreach (MBSubModuleBase module in this.modules)
            {
                module.OnGameStart(this.Game, this.Starter);
            }
            foreach (CampaignBehaviorBase behavior in this.Starter.Behaviors)
            {
                if (loaded != null)
                {
                    behavior.SyncData(loaded);
                }
                behavior.RegisterEvents();
            }
            if (gameType is Campaign)
            {
                CampaignEvents.OnSessionLaunchedEvent.Invoke(this.Starter);
                // The game's own way out of a conversation, offered after the modules' lines.
                this.Starter.AddPlayerLine("leave", "hero_main_options", "close_window", "That is all.", null, null);
            }
        }

        public void Talk(Hero hero)
        {
            Hero.OneToOneConversationHero = hero;
            this.LordLine = null;
            this.Show("hero_main_options");
        }

        public void Choose(int index)
        {
            ConversationLine chosen = this.options[index];
            chosen.Consequence?.Invoke();
            ConversationLine reply = this.Starter.Lines.FirstOrDefault(line => !line.IsPlayerLine && line.Input == chosen.Output && line.Holds());
            this.LordLine = reply?.Text;
            reply?.Consequence?.Invoke();
            this.Show(reply?.Output == "lord_pretalk" ? "hero_main_options" : reply?.Output);
        }

        /// <summary>Chooses the shown option with this text.</summary>
        public void Say(string text) => this.Choose(this.Options.ToList().IndexOf(text));

        private void Show(string token)
        {
            this.options = this.Starter.Lines.Where(line => line.IsPlayerLine && line.Input == token && line.Holds()).ToList();
        }

        /// <summary>The world moves one plain step, then the campaign tick fires.</summary>
        public void Tick()
        {
            foreach (MobileParty party in MobileParty.All)
            {
                Settlement target = party.TargetSettlement;
                if (target == null)
                {
                    continue;
                }
                if (party.DefaultBehavior == AiBehavior.GoToSettlement)
                {
                    party.CurrentSettlement = target;
                }
                else if (party.DefaultBehavior == AiBehavior.BesiegeSettlement)
                {
                    if (party.ShortTermBehavior == AiBehavior.AssaultSettlement)
                    {
                        target.MapFaction = party.LeaderHero.MapFaction;
                        target.SiegeEvent = party.SiegeEvent = null;
                        party.CurrentSettlement = target;
                        party.DefaultBehavior = party.ShortTermBehavior = AiBehavior.None;
                    }
                    else if (party.SiegeEvent == null)
                    {
                        party.SiegeEvent = target.SiegeEvent = target.SiegeEvent ?? new SiegeEvent();
                    }
                    else
                    {
                        party.SiegeEvent.BesiegerCamp.IsReadyToBesiege = true;
                    }
                }
            }
            CampaignEvents.TickEvent.Invoke(1f);
        }

        public void Save()
        {
            // Each save replaces the last and lives only in memory, gone when the program ends;
            // the game writes a save file.
            this.save = new DataStore { IsSaving = true };
            foreach (CampaignBehaviorBase behavior in this.Starter.Behaviors)
            {
                behavior.SyncData(this.save);
            }
        }

        /// <summary>Starts a fresh campaign with the same modules and world, and hands it the last save.</summary>
        public bool Load()
        {
            if (this.save == null)
            {
                return false;
            }
            this.save.IsSaving = false;
            // The game's load restores the whole saved world; here only the behaviours' SyncData
            // is replayed, while heroes, parties and towns keep their current state.
            this.Start(new Campaign(), this.save);
            return true;
        }

        private class DataStore : IDataStore
        {
            private readonly Dictionary<string, object> values = new Dictionary<string, object>();
            internal bool IsSaving;

            public void SyncData<T>(string key, ref T data)
            {
                if (this.IsSaving)
                {
                    this.values[key] = Copy(data);
                }
                else
                {
                    data = Copy((T)this.values[key]);
                }
            }

            // A save holds what the lists held then, not the lists the campaign goes on changing.
            private static T Copy<T>(T value) => value is IEnumerable ? (T)Activator.CreateInstance(typeof(T), value) : value;
        }
    }
}
