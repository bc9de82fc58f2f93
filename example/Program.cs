/*
 * Runs a small console campaign for trying out a module. World fills the shared static game state
 * with two warring kingdoms, their towns and the player's lords. LoadModule builds the module
 * class that SubModule.xml names. Main builds the World first, then hands a new Campaign and that
 * module to GameHost. It then turns each typed line into a conversation choice, a talk, ticks, a
 * status print, a save or a load, and while a conversation is open it accepts only option numbers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using TaleWorlds.CampaignSystem;
using TaleWorlds.Localization;
using TaleWorlds.MountAndBlade;

namespace Example
{
    /// <summary>One small world: the player's kingdom at war with a second one, seven towns each.</summary>
    public class World
    {
        public readonly Kingdom Kingdom = new Kingdom { Name = new TextObject("Vale") };
        public readonly Kingdom Enemy = new Kingdom { Name = new TextObject("Marsh") };
        public readonly Clan Clan;
        public readonly List<Hero> Lords = new List<Hero>();

        public World()
        {
            // Town.AllFiefs and MobileParty.All are static, so each new World clears them first;
            // otherwise an earlier World's towns and parties would stay in the lists that the host
            // ticks and the status prints.
            Town.AllFiefs.Clear();
            MobileParty.All.Clear();
            GameHost.DeclareWar(this.Kingdom, this.Enemy);
            this.Clan = new Clan { Name = new TextObject("Player's clan"), Kingdom = this.Kingdom, Influence = 300 };
            Clan.PlayerClan = this.Clan;
            Hero.MainHero = new Hero { Name = new TextObject("Player"), Clan = this.Clan };
            for (int i = 1; i <= 7; i++)
            {
                new Town("town_vale_" + i, "Vale " + i, this.Kingdom);
                new Town("town_marsh_" + i, "Marsh " + i, this.Enemy);
            }
            // Aldric leads an army that Berin is in; Corvin's party is under 40% of its size limit.
            this.AddLord("Aldric", 80, this.Clan);
            this.AddLord("Berin", 60, this.Clan);
            this.AddLord("Corvin", 30, this.Clan);
            this.AddLord("Dalia", 50, this.Clan);
            // The Army constructor makes Aldric's party both leader and member; the next line adds
            // Berin through the Army setter, which also puts his party into the army's Parties.
            new Army(this.Kingdom, this.Lords[0].PartyBelongedTo, Army.ArmyTypes.Besieger, null, null);
            this.Lords[1].PartyBelongedTo.Army = this.Lords[0].PartyBelongedTo.Army;
            // Ezran's clan belongs to the enemy kingdom, so his party goes into that kingdom's
            // WarParties, though he is still in Lords and shown by status.
            this.AddLord("Ezran", 70, new Clan { Name = new TextObject("Ezran's clan"), Kingdom = this.Enemy });
        }

        /// <summary>
        /// Every party gets a size limit of 100, so men is also its percentage of that limit; with
        /// HeroHelper's cost of 10 plus one per ten men, Aldric costs 18, Berin 16, Corvin 13 and
        /// Dalia 15 influence.
        /// </summary>
        private void AddLord(string name, int men, Clan clan)
        {
            Hero lord = new Hero { Name = new TextObject(name), Clan = clan };
            MobileParty party = new MobileParty { StringId = name.ToLower() + "_party", Name = new TextObject(name + "'s party"), LeaderHero = lord };
            party.MemberRoster.TotalManCount = men;
            party.Party.PartySizeLimit = 100;
            lord.PartyBelongedTo = party;
            ((Faction)lord.MapFaction).WarParties.Add(party);
            this.Lords.Add(lord);
        }

        /// <summary>
        /// Matches names case-insensitively and gives null when no lord has the name, which Main
        /// checks before talking.
        /// </summary>
        public Hero Lord(string name) => this.Lords.FirstOrDefault(l => l.Name.ToString().Equals(name, StringComparison.OrdinalIgnoreCase));

        /// <summary>Creates the module's class that SubModule.xml names, from the DLL that it names.</summary>
        public static MBSubModuleBase LoadModule()
        {
            // Both files are looked up in the program's own directory and only the first SubModule
            // element counts; a missing element or attribute ends in an exception, not null.
            XElement subModule = XDocument.Load(Path.Combine(AppContext.BaseDirectory, "SubModule.xml")).Descendants("SubModule").First();
            Assembly dll = Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, subModule.Element("DLLName").Attribute("value").Value));
            // An unknown type name makes GetType give null, so CreateInstance throws; a type that
            // is not an MBSubModuleBase fails the cast.
            return (MBSubModuleBase)Activator.CreateInstance(dll.GetType(subModule.Element("SubModuleClassType").Attribute("value").Value));
        }
    }

    public static class Program
    {
        public static void Main()
        {
            World world = new World();
            // The World is built before the host, so the towns, lords and army already exist when
            // the module starts and the session launches.
            GameHost host = new GameHost(new Campaign(), World.LoadModule());
            Console.WriteLine("Commands: talk NAME, a number in a conversation, tick [N], status, save, load, quit.");
            string input;
            // Reading also stops at end of input, when ReadLine gives null.
            while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
            {
                string[] words = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                int number = 0;
                // Options are shown from 1, so a typed 2 picks index 1; 0, a number past the last
                // option or any other text falls through to the refusal below.
                if (host.InConversation && words.Length == 1 && int.TryParse(words[0], out number) && number >= 1 && number <= host.Options.Count())
                {
                    host.Choose(number - 1);
                    Console.WriteLine(Hero.OneToOneConversationHero.Name + ": " + (host.LordLine ?? "..."));
                    // When no options follow, nothing is printed and InConversation turns false,
                    // so the next line is read as a command.
                    ShowOptions(host);
                }
                else if (host.InConversation)
                {
                    Console.WriteLine("Pick one of the numbered options.");
                }
                else if (words.Length == 2 && words[0] == "talk" && world.Lord(words[1]) != null)
                {
                    host.Talk(world.Lord(words[1]));
                    Console.WriteLine("You talk to " + words[1] + ".");
                    ShowOptions(host);
                }
                else if (words.Length >= 1 && words.Length <= 2 && words[0] == "tick" && (words.Length == 1 || int.TryParse(words[1], out number)))
                {
                    // A bare tick steps once and tick 5 steps five times; zero or a negative count
                    // steps no times, and a non-number went to the unknown branch instead.
                    for (int i = 0; i < (words.Length == 1 ? 1 : number); i++)
                    {
                        host.Tick();
                    }
                }
                else if (input.Trim() == "status")
                {
                    ShowStatus(world);
                }
                else if (input.Trim() == "save")
                {
                    host.Save();
                    Console.WriteLine("Saved.");
                }
                else if (input.Trim() == "load")
                {
                    Console.WriteLine(host.Load() ? "Loaded." : "Nothing is saved yet.");
                }
                else
                {
                    Console.WriteLine("Unknown command or name: " + input);
                }
            }
        }

        private static void ShowOptions(GameHost host)
        {
            int number = 1;
            foreach (string option in host.Options)
            {
                Console.WriteLine("  " + number++ + ". " + option);
            }
        }

        private static void ShowStatus(World world)
        {
            Console.WriteLine("Influence: " + world.Clan.Influence);
            foreach (Hero lord in world.Lords)
            {
                MobileParty party = lord.PartyBelongedTo;
                Console.WriteLine(party.Name + ": army " + (party.Army == null ? "none" : "of " + party.Army.LeaderParty.LeaderHero.Name)
                    + ", in " + TownName(party.CurrentSettlement) + ", target " + TownName(party.TargetSettlement)
                    + ", " + party.DefaultBehavior + (party.Ai.IsDisabled ? ", AI off" : ", AI on"));
            }
            foreach (Town town in Town.AllFiefs)
            {
                Console.WriteLine(town.Name + ": " + town.MapFaction + (town.Settlement.SiegeEvent == null ? "" : ", under siege"));
            }
        }

        /// <summary>
        /// Each Town makes its own Settlement, so a null or non-town settlement matches none and
        /// shows as -.
        /// </summary>
        private static string TownName(Settlement settlement) => Town.AllFiefs.FirstOrDefault(t => t.Settlement == settlement)?.Name.ToString() ?? "-";
    }
}
