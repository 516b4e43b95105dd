// Tient lieu de BepInEx, qu'on ne peut pas avoir ici : seulement ce que le mod, BlightedWorldHeart et
// le lanceur appellent. Chaque plug-in a son fichier de réglages (BepInEx/config/<GUID>.cfg), relu
// à Bind et récrit à chaque changement, et son journal, écrit « [Niveau: Nom] texte ».
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new System.Version(Version);
        }

        public string GUID { get; }
        public string Name { get; }
        public System.Version Version { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// The flags argument is ignored and not kept, unlike BepInEx, whose attribute also exposes
        /// it as Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
            Logger = new ManualLogSource(info.Name);
        }

        public ConfigFile Config { get; }
        protected ManualLogSource Logger { get; }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string chemin;
        private readonly List<ConfigEntryBase> entrees = new List<ConfigEntryBase>();
        // Les valeurs lues dans le fichier, par « section.clé ».
        private readonly Dictionary<string, string> lues = new Dictionary<string, string>();

        public ConfigFile(string configPath)
        {
            chemin = configPath;
            string section = "";
            foreach (string ligne in File.Exists(chemin) ? File.ReadAllLines(chemin).Select(l => l.Trim()) : Enumerable.Empty<string>())
            {
                int egal = ligne.IndexOf('=');
                if (ligne.StartsWith("["))
                    section = ligne.Trim('[', ']');
                else if (egal > 0 && !ligne.StartsWith("#"))
                    lues[section + "." + ligne.Substring(0, egal).Trim()] = ligne.Substring(egal + 1).Trim();
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            T valeur = lues.TryGetValue(section + "." + key, out string lue) ? (T)Convert.ChangeType(lue, typeof(T), CultureInfo.InvariantCulture) : defaultValue;
            var entree = new ConfigEntry<T>(this, section, key, description, valeur);
            entrees.Add(entree);
            Save();
            return entree;
        }

        public void Save()
        {
            var texte = new StringBuilder();
            foreach (IGrouping<string, ConfigEntryBase> section in entrees.GroupBy(e => e.section))
            {
                // Only the description and the key line are written here, while BepInEx also
                // writes a file header and each setting's type and default value as comment lines.
                texte.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (ConfigEntryBase e in section)
                    texte.AppendLine("## " + e.description.Replace("\n", "\n## ")).AppendLine(e.key + " = " + e.Texte).AppendLine();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(chemin));
            File.WriteAllText(chemin, texte.ToString());
        }
    }

    public abstract class ConfigEntryBase
    {
        internal string section, key, description;
        internal abstract string Texte { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile fichier;
        private T valeur;

        internal ConfigEntry(ConfigFile fichier, string section, string key, string description, T valeur)
        {
            this.fichier = fichier;
            this.section = section;
            this.key = key;
            this.description = description;
            this.valeur = valeur;
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => valeur;
            // The event fires and the file is saved on every set, even when the new value equals
            // the old one, unlike BepInEx, which returns early on an equal value.
            set
            {
                valeur = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                fichier.Save();
            }
        }

        internal override string Texte => valeur is bool oui ? (oui ? "true" : "false") : Convert.ToString(valeur, CultureInfo.InvariantCulture);
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        private readonly string nom;

        public ManualLogSource(string sourceName) { nom = sourceName; }

        public void LogInfo(object data) { Ecrire("Info", data); }
        public void LogMessage(object data) { Ecrire("Message", data); }
        public void LogError(object data) { Ecrire("Error", data); }

        private void Ecrire(string niveau, object data) { Console.WriteLine("[" + niveau + ": " + nom + "] " + data); }
    }
}
