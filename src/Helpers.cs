using TaleWorlds.CampaignSystem;
using TaleWorlds.Library;

namespace Helpers
{
    public enum InfluenceCostType
    {
        Garrison
    }

    public static class HeroHelper
    {
        /// <summary>
        /// The influence the player pays to give this hero an order, or to call his party to an
        /// army: 10, plus 1 for every 10 men in his party. A hero with no party costs 10.
        /// </summary>
        public static int CalculateInfluenceCost(Hero hero, InfluenceCostType type)
        {
            MobileParty party = hero.PartyBelongedTo;
            return 10 + (party == null ? 0 : party.MemberRoster.TotalManCount / 10);
        }
    }

    public static class MessageHelper
    {
        /// <summary>Shows the text in the game's message log.</summary>
        public static void DisplayMessage(string text, Color color)
        {
            InformationManager.DisplayMessage(new InformationMessage(text, color));
        }
    }
}
