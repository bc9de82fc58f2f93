/*
 * Adds a CommandFactionBehavior to the game starter when a game begins, but only when that game is
 * a campaign.
 */
using TaleWorlds.Core;
using TaleWorlds.MountAndBlade;
using TaleWorlds.CampaignSystem;
using TaleWorlds.CampaignSystem.Actions;

namespace CommandFactionParties
{
    public class MySubModule : MBSubModuleBase
    {
        protected override void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
            // Any other game type skips this block and gets no behavior added.
            if (game.GameType is Campaign)
            {
                CampaignGameStarter gameInitializer = gameStarterObject as CampaignGameStarter;
                gameInitializer.AddBehavior(new CommandFactionBehavior());
            }
        }
    }
}
