// Stand-in for Jotunn, the modding library: its GUID, its logger, console commands and the
// network compatibility attribute. It is not Jotunn.
using System;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }

    // writes each line with its level to standard output
    public static class Logger
    {
        public static void LogInfo(object data) => Write("Info", data);
        public static void LogWarning(object data) => Write("Warning", data);
        public static void LogError(object data) => Write("Error", data);

        private static void Write(string level, object data) => System.Console.WriteLine($"[{level}] {data}");
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public abstract void Run(string[] args);
    }
}

namespace Jotunn.Managers
{
    using Jotunn.Entities;

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        // makes the command known to the game's console, one created later included
        public void AddConsoleCommand(ConsoleCommand command)
        {
            global::Console.AddCommand(command.Name, command.IsCheat, command.Run);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel
    {
        NotEnforced
    }

    public enum VersionStrictness
    {
        None
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness strictness)
        {
        }
    }
}
