// Tient lieu du jeu lui-même, qu'on ne peut pas avoir ici. Il charge les plug-ins posés dans
// BepInEx/plugins comme BepInEx (chacun après ceux dont il dépend), fait un monde (un autel par
// biome, un joueur, une session réseau), puis lit les lignes tapées jusqu'à la fin de l'entrée :
// les gestes du monde ci-dessous, et tout le reste va à la console du jeu.
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Lanceur
{
    internal static class Program
    {
        private const float DureeDUneImage = 0.5f;
        private static readonly Terminal console = new Terminal();
        private static GameObject greffons;

        // Le seul argument, facultatif : le dossier du jeu (BepInEx/plugins, BepInEx/config).
        private static void Main(string[] args)
        {
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            string jeu = args.Length > 0 ? args[0] : AppContext.BaseDirectory;
            Paths.ConfigPath = Path.Combine(jeu, "BepInEx", "config");
            Charger(Path.Combine(jeu, "BepInEx", "plugins"));
            Monde();
            string ligne;
            while ((ligne = Console.ReadLine()) != null)
            {
                try { Geste(ligne.Split(' ', StringSplitOptions.RemoveEmptyEntries), ligne); }
                catch (Exception e) { Console.WriteLine("Geste impossible : " + (e.InnerException ?? e).Message); }
            }
        }

        private static void Charger(string dossier)
        {
            var types = new List<Type>();
            foreach (string dll in Directory.Exists(dossier) ? Directory.GetFiles(dossier, "*.dll") : new string[0])
                types.AddRange(Assembly.LoadFrom(dll).GetTypes().Where(t => t.IsSubclassOf(typeof(BaseUnityPlugin)) && !t.IsAbstract));
            greffons = new GameObject("BepInEx_Manager");
            while (types.Count > 0)
            {
                Type suivant = types.First(t => !t.GetCustomAttributes<BepInDependency>().Any(d => types.Any(autre => autre.GetCustomAttribute<BepInPlugin>().GUID == d.DependencyGUID)));
                types.Remove(suivant);
                BepInPlugin info = suivant.GetCustomAttribute<BepInPlugin>();
                Chainloader.PluginInfos[info.GUID] = new PluginInfo { Metadata = info };
                greffons.AddComponent(suivant);
            }
        }

        // Les prefabs du jeu, puis ses objets : un autel par biome au milieu de son anneau, un joueur.
        private static void Monde()
        {
            WorldGenerator.instance = new WorldGenerator();
            ZNetScene.AjouterPrefab("Player", null, typeof(ZNetView), typeof(Humanoid));
            ZNetScene.AjouterPrefab("Greydwarf", new Dictionary<string, object> { ["m_health"] = 40f }, typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
            ZNetScene.AjouterPrefab("Troll", new Dictionary<string, object> { ["m_health"] = 600f }, typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
            ZNetScene.AjouterPrefab("Abomination", new Dictionary<string, object> { ["m_health"] = 800f }, typeof(ZNetView), typeof(Character), typeof(CharacterDrop));
            for (int i = 0; i < WorldGenerator.anneaux.Length; i++)
            {
                string autel = "offeraltar_" + WorldGenerator.anneaux[i].ToString().ToLowerInvariant();
                var boss = new Dictionary<string, object> { ["m_bossPrefab"] = new GameObject("Boss_" + WorldGenerator.anneaux[i], false) };
                ZNetScene.AjouterPrefab(autel, boss, typeof(ZNetView), typeof(OfferingBowl));
                ZNetScene.Creer(autel, new Vector3(1000f * i + 500f, 0f, 0f));
            }
            ZNetScene.Creer("Player", new Vector3(500f, 0f, -20f));
            ZRoutedRpc.instance = new ZRoutedRpc();
        }

        private static void Geste(string[] mots, string ligne)
        {
            switch (mots.FirstOrDefault())
            {
                case null:
                    return;
                case "offer":
                    Offrir(Enum.Parse<Heightmap.Biome>(mots[1], true), mots[2]);
                    return;
                case "wait":
                    for (float fin = Time.time + float.Parse(mots[1]); Time.time < fin; GameObject.Image())
                        Time.time = Math.Min(Time.time + DureeDUneImage, fin);
                    return;
                case "subboss":
                    // Les Cœurs appellent ce sous-boss, trois fois plus fort que son prefab.
                    foreach (Object coeur in Object.FindObjectsByType(AccessTools.TypeByName("BlightedHeart.BlightedWorldHeartAI"), FindObjectsSortMode.None))
                        AccessTools.Method(coeur.GetType(), "SpawnSubBoss").Invoke(coeur, new object[] { int.Parse(mots[1]), 3f });
                    return;
                case "hit":
                    Frapper(mots[1], float.Parse(mots[2]));
                    return;
                case "reload":
                    Recharger();
                    return;
                case "list":
                    foreach (GameObject objet in GameObject.scene.Where(o => o != greffons))
                    {
                        Character perso = objet.GetComponent<Character>();
                        Console.WriteLine(objet.name + " en " + Texte(objet.transform.position) + ", taille " + objet.transform.localScale.x
                            + (perso != null ? ", vie " + perso.GetHealth() + " sur " + perso.GetMaxHealth() : "")
                            + " : " + string.Join(", ", objet.composants.Select(c => c.GetType().Name)));
                    }
                    return;
                case "language":
                    Localization.instance.langue = mots[1];
                    return;
                default:
                    console.TryRunCommand(ligne);
                    return;
            }
        }

        // Le joueur offre l'objet à l'autel du biome ; le préfixe de BlightedWorldHeart décide d'abord,
        // comme sa greffe sur l'autel.
        private static void Offrir(Heightmap.Biome biome, string nom)
        {
            OfferingBowl autel = Object.FindObjectsByType(typeof(OfferingBowl), FindObjectsSortMode.None).Cast<OfferingBowl>().First(a => Heightmap.FindBiome(a.transform.position) == biome);
            Object joueur = Object.FindObjectsByType(typeof(Humanoid), FindObjectsSortMode.None).First();
            var valeurs = new object[] { autel, joueur, new ItemDrop.ItemData { m_dropPrefab = new GameObject(nom, false) }, false };
            MethodInfo prefixe = AccessTools.Method("BlightedHeart.BlightedHeartSpawning:UseItemPrefix");
            bool suite = prefixe == null || (bool)prefixe.Invoke(null, valeurs);
            Console.WriteLine("Autel de " + biome + " : " + nom + (suite ? " offert, l'autel suit son cours." : " retenu avant l'autel."));
        }

        // Une mort détruit le personnage et son ZDO ; son butin tombe s'il en a un.
        private static void Frapper(string nom, float degats)
        {
            Character cible = Character.GetAllCharacters().First(c => c.name.Replace("(Clone)", "") == nom);
            cible.SetHealth(cible.GetHealth() - degats);
            Console.WriteLine(nom + " : vie " + cible.GetHealth() + " sur " + cible.GetMaxHealth() + ".");
            if (!cible.IsDead())
                return;
            Console.WriteLine(nom + " meurt" + (cible.GetComponent<CharacterDrop>() != null ? " et laisse son butin." : ", sans butin."));
            ZNetScene.Detruire(cible.gameObject);
        }

        // Se déconnecter et revenir : les objets du monde sont détruits, les plug-ins et les ZDO
        // restent ; une nouvelle session réseau, et chaque objet est refait de son ZDO.
        private static void Recharger()
        {
            foreach (GameObject objet in GameObject.scene.Where(o => o != greffons).ToList())
                Object.Destroy(objet);
            ZRoutedRpc.instance = new ZRoutedRpc();
            foreach (ZDO zdo in ZDO.monde.ToList())
                ZNetScene.Faire(zdo);
            Console.WriteLine("Reconnecté : " + ZDO.monde.Count + " objet(s) refait(s) de leur ZDO.");
        }

        private static string Texte(Vector3 v) { return "(" + v.x + ", " + v.y + ", " + v.z + ")"; }
    }
}
