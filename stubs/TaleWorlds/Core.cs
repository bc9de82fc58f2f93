// Stand-in for the host game's TaleWorlds API, not the game: the engine-side types that src/ uses.
using System;

namespace TaleWorlds.Core
{
    public interface IGameStarter
    {
    }

    public abstract class GameType
    {
    }

    public class Game
    {
        public Game(GameType gameType)
        {
            this.GameType = gameType;
        }

        public GameType GameType { get; }
    }
}

namespace TaleWorlds.MountAndBlade
{
    using TaleWorlds.Core;

    public abstract class MBSubModuleBase
    {
        protected internal virtual void OnGameStart(Game game, IGameStarter gameStarterObject)
        {
        }
    }
}

namespace TaleWorlds.Library
{
    public struct Vec2
    {
        public float X;
        public float Y;
    }

    public struct Color
    {
        public float Red;
        public float Green;
        public float Blue;
    }

    public static class Colors
    {
        public static readonly Color Yellow = new Color { Red = 1f, Green = 1f };
    }

    public class InformationMessage
    {
        public InformationMessage(string information, Color color)
        {
            this.Information = information;
            this.Color = color;
        }

        public string Information { get; }
        public Color Color { get; }
    }

    public static class InformationManager
    {
        /// <summary>
        /// Only the text goes to the console and the colour is dropped; the game shows the message,
        /// in that colour, in its on-screen log.
        /// </summary>
        public static void DisplayMessage(InformationMessage message)
        {
            Console.WriteLine(message.Information);
        }
    }
}

namespace TaleWorlds.Localization
{
    public class TextObject
    {
        private readonly string value;

        public TextObject(string value)
        {
            this.value = value;
        }

        public string ToLower() => this.value.ToLowerInvariant();

        public override string ToString() => this.value;
    }
}

namespace TaleWorlds.SaveSystem
{
    [AttributeUsage(AttributeTargets.Field)]
    public class SaveableFieldAttribute : Attribute
    {
        public SaveableFieldAttribute(int localSaveId)
        {
            this.LocalSaveId = localSaveId;
        }

        public int LocalSaveId { get; }
    }
}
