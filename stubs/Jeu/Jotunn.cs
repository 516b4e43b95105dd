// Tient lieu de Jotunn, qu'on ne peut pas avoir ici : seulement ce que le mod appelle. Ses commandes
// vont à la console du jeu, ses traductions à la Localization du jeu.
using Jotunn.Entities;
using System;
using System.Collections.Generic;

namespace Jotunn
{
    public class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod }

    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }
}

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public virtual string Help => "";
        public abstract void Run(string[] args, Terminal context);
    }

    public class CustomLocalization
    {
        public void AddTranslation(in string language, Dictionary<string, string> tokens)
        {
            foreach (KeyValuePair<string, string> jeton in tokens)
                Localization.instance.Ajouter(language, jeton.Key, jeton.Value);
        }
    }
}

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        public void AddConsoleCommand(ConsoleCommand cmd) { Terminal.commandes[cmd.Name] = cmd.Run; }
    }

    public class LocalizationManager
    {
        public static LocalizationManager Instance { get; } = new LocalizationManager();
        private readonly CustomLocalization traductions = new CustomLocalization();

        public CustomLocalization GetLocalization() { return traductions; }
    }

    public class GUIManager
    {
        // Le jeu a un écran : ce n'est pas un serveur sans affichage.
        public static bool IsHeadless() { return false; }
    }
}
