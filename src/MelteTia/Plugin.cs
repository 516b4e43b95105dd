/*
 * Corrects how the BlightedWorldHeart mod behaves while the game runs, using Harmony patches.
 * First it checks that mod's version and uses reflection to find every type, field, method and ZDO
 * key it relies on; if anything fails, no patch is applied and the coeur console command reports
 * why. Once patched, the Heart's biome and a raid number are written into its ZDO, and every wave
 * enemy and sub-boss is tagged with that number. From those tags a reloaded Heart gets back its
 * biome, sub-boss flags and wave, and a reloaded sub-boss gets back its component, size and
 * health, while tagged characters lose their drops. Offerings are refused while a Heart is near
 * the altar or an awakening there was recorded recently, and awakenings are shared through a
 * routed RPC. Every patch returns at once while the static flag actif is false.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using CyriVan;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using UnityEngine;

namespace MelteTia
{
    /// <summary>
    /// The hard dependency keeps BepInEx from loading this plugin without BlightedWorldHeart, and
    /// the Jotunn compatibility level requires every peer to have this mod at a matching minor
    /// version.
    /// </summary>
    [BepInPlugin(ModGuid, ModNom, ModVersion)]
    [BepInDependency(GuidDuCoeur, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Greffer.
        /// </summary>
        public const string ModGuid = "cyrivan.coeur";
        public const string ModNom = "CyriVan Coeur";
        public const string ModVersion = "1.0.1";

        /// <summary>
        /// Set in Awake; the static patch methods reach the logger through it.
        /// </summary>
        internal static Plugin Instance;
        /// <summary>
        /// Bound in Awake; the coeur command writes its Value to switch the fix on or off.
        /// </summary>
        private ConfigEntry<bool> reglageActif;

        /// <summary>
        /// Used both for the dependency attribute and for looking up the installed version in
        /// Chainloader.PluginInfos.
        /// </summary>
        public const string GuidDuCoeur = "wubarrk.blightedworldheart";
        /// <summary>
        /// Matches the number of Poser calls in Greffer; a lower count is logged as an incomplete
        /// fix.
        /// </summary>
        private const int GreffesAttendues = 7;
        /// <summary>
        /// Mirror of reglageActif kept static so the static patch methods can read it; it is
        /// updated by the SettingChanged handler set in Awake.
        /// </summary>
        private static bool actif;
        /// <summary>
        /// Count of successful Harmony.Patch calls; while it is zero, Update never registers the
        /// RPC.
        /// </summary>
        private static int greffesPosees;
        /// <summary>
        /// Non-null only when Awake stopped before patching; the command then reports this reason
        /// instead of a status.
        /// </summary>
        private static string pourquoiRien;
        /// <summary>
        /// English counterpart of pourquoiRien, chosen by the command when the language is not
        /// French.
        /// </summary>
        private static string pourquoiRienAnglais;
        /// <summary>
        /// Labels passed to Erreur; the first failure of a label is logged, repeats are silent, and
        /// the command lists all of them.
        /// </summary>
        private static readonly HashSet<string> gestesEnErreur = new HashSet<string>();

        /// <summary>
        /// Each entry holds an altar position and the Time.time of an awakening there; NoterUnEveil
        /// prunes old entries.
        /// </summary>
        private static readonly List<KeyValuePair<Vector3, float>> eveils = new List<KeyValuePair<Vector3, float>>();
        /// <summary>
        /// RPC name, registered in Update and invoked in ApresDebutDEveil; it must be the same on
        /// every peer.
        /// </summary>
        private const string MessageEveil = "CyriVanCoeur_Eveil";
        // Chaque Cœur n'est contrôlé qu'une fois par seconde.
        private static readonly Dictionary<int, float> prochainControle = new Dictionary<int, float>();

        // Le biome du Cœur, noté dans son sauvegardé à son éveil.
        private static readonly int HashBiome = Regles.CleBiome.GetStableHashCode();
        // Le numéro du raid en cours.
        private static readonly int HashRaid = Regles.CleRaid.GetStableHashCode();
        // Le raid auquel appartient un ennemi de vague.
        internal static readonly int HashVague = Regles.CleVague.GetStableHashCode();
        // Le raid qui a appelé un sous-boss.
        internal static readonly int HashSousBoss = Regles.CleSousBoss.GetStableHashCode();
        // La taille du sous-boss.
        private static readonly int HashTaille = Regles.CleTaille.GetStableHashCode();
        // La vie maximale du sous-boss.
        private static readonly int HashVieDuSousBoss = Regles.CleVie.GetStableHashCode();

        /// <summary>
        /// Filled by Trouver and null before it; EtatDesCoeurs tests TypeCoeur for null to tell
        /// whether BlightedWorldHeart was found.
        /// </summary>
        internal static Type TypeCoeur, TypeSousBoss, TypeEveil, TypeReglages;
        /// <summary>
        /// Instance fields of the Heart AI, read and written by reflection; Champ rejects any whose
        /// declared type differs from the expected one.
        /// </summary>
        private static FieldInfo champBiome, champVagueAvant, champSousBoss1Fait, champSousBoss2Fait,
            champEnnemis, champSousBoss1, champSousBoss2, champVue, champReglagesParBiome;
        /// <summary>
        /// ApplyBiomeVisuals(Biome), invoked by Reprendre to redraw the Heart for a restored biome.
        /// </summary>
        private static MethodInfo methodeCouleurs;
        /// <summary>
        /// Values of the Heart class's static ZDO_Health and ZDO_MaxHealth fields, used as ZDO keys
        /// for logs and the status line.
        /// </summary>
        internal static int HashVie, HashVieMax;
        /// <summary>
        /// Key pairs built by ZDO.GetHashZDOID from the Heart's sub-boss key names; a ZDOID other
        /// than None under them means that sub-boss was recorded.
        /// </summary>
        internal static KeyValuePair<int, int> HashSousBoss1, HashSousBoss2;
        /// <summary>
        /// The ZRoutedRpc instance on which MessageEveil is registered; a different current
        /// instance means a new session to register on.
        /// </summary>
        private static ZRoutedRpc reseauEcoute;

        /// <summary>
        /// Order matters: the command is registered before the version and reflection checks so
        /// that coeur can still explain why nothing was patched.
        /// </summary>
        private void Awake()
        {
            Instance = this;
            reglageActif = Config.Bind("General", "Actif", true,
                Langue.Reglage("true: the fix works. false: BlightedWorldHeart behaves as without it (to compare). Can also be changed in game: coeur on, coeur off.",
                               "true : le correctif agit. false : BlightedWorldHeart se comporte comme sans lui (pour comparer). Se change aussi en jeu : coeur on, coeur off."));
            // actif starts from the saved setting, and the handler keeps it in step when the
            // config file or the coeur command changes Value.
            actif = reglageActif.Value;
            reglageActif.SettingChanged += delegate { actif = reglageActif.Value; };
            Traduire();
            CommandManager.Instance.AddConsoleCommand(new CommandeCoeur());

            // version stays null when no plugin with GuidDuCoeur is loaded; the message then shows
            // "absent" or "missing".
            string version = Chainloader.PluginInfos.TryGetValue(GuidDuCoeur, out PluginInfo info) ? info.Metadata.Version.ToString() : null;
            // Regles.VersionConnue decides; on refusal, no reflection is done and no patch is
            // applied.
            if (!Regles.VersionConnue(version))
            {
                pourquoiRien = "BlightedWorldHeart " + (version ?? "absent") + " : ce correctif ne connaît que la " + Regles.VersionVisee;
                pourquoiRienAnglais = "BlightedWorldHeart " + (version ?? "missing") + ": this fix only knows version " + Regles.VersionVisee;
                Logger.LogError(pourquoiRien + ". Aucune greffe posée, il ne fait rien.");
                return;
            }
            // Trouver returns null when everything was found, otherwise a comma-separated list of
            // missing names.
            string manques = Trouver();
            if (manques != null)
            {
                pourquoiRien = "introuvable dans BlightedWorldHeart " + version + " : " + manques;
                pourquoiRienAnglais = "not found in BlightedWorldHeart " + version + ": " + manques;
                Logger.LogError(pourquoiRien + ". Aucune greffe posée, il ne fait rien.");
                return;
            }
            // Reached only when both the version check and the reflection lookup passed.
            Greffer();
        }

        /// <summary>
        /// Runs every frame; the early return keeps the cost to a few comparisons once registration
        /// is done.
        /// </summary>
        private void Update()
        {
            // Le réseau n'est pas encore en place à Awake, on s'y branche dès qu'il existe ;
            // quand l'instance change, on se rebranche.
            if (greffesPosees == 0 || ZRoutedRpc.instance == null || ZRoutedRpc.instance == reseauEcoute)
                return;
            // Recorded before Register so that a throwing Register is not retried on every frame;
            // Erreur logs its failure once.
            reseauEcoute = ZRoutedRpc.instance;
            try
            {
                // RecevoirUnEveil gets the sender's UID and the altar position.
                reseauEcoute.Register<Vector3>(MessageEveil, RecevoirUnEveil);
                Logger.LogInfo("Annonce des éveils : écoute posée sur cette session réseau.");
            }
            catch (Exception e) { Erreur("écouter l'annonce des éveils", e); }
        }

        // Tout ce qu'il faut de BlightedWorldHeart est cherché par réflexion ; renvoie ce qui
        // manque, ou null.
        private static string Trouver()
        {
            // Names are gathered rather than returned at the first miss, so one log line lists
            // everything absent.
            var manques = new List<string>();
            TypeCoeur = Classe("BlightedHeart.BlightedWorldHeartAI", manques);
            TypeSousBoss = Classe("BlightedHeart.BlightedSubBoss", manques);
            TypeEveil = Classe("BlightedHeart.BlightedHeartSpawning", manques);
            TypeReglages = Classe("BlightedHeart.BlightedConfigManager", manques);
            // Fields cannot be looked up on a null type, so lookup stops here if any class is
            // missing.
            if (manques.Count > 0)
                return string.Join(", ", manques);
            champBiome = Champ(TypeCoeur, "CurrentBiome", typeof(Heightmap.Biome), manques);
            champVagueAvant = Champ(TypeCoeur, "_lastWaveTime", typeof(float), manques);
            champSousBoss1Fait = Champ(TypeCoeur, "_subBoss1Spawned", typeof(bool), manques);
            champSousBoss2Fait = Champ(TypeCoeur, "_subBoss2Spawned", typeof(bool), manques);
            champEnnemis = Champ(TypeCoeur, "m_spawnedEnemies", typeof(List<GameObject>), manques);
            champSousBoss1 = Champ(TypeCoeur, "m_subBoss1", typeof(Character), manques);
            champSousBoss2 = Champ(TypeCoeur, "m_subBoss2", typeof(Character), manques);
            champVue = Champ(TypeCoeur, "m_nview", typeof(ZNetView), manques);
            // Read later with GetValue(null) as a static field; any field type that implements
            // IDictionary is accepted.
            champReglagesParBiome = AccessTools.Field(TypeReglages, "BiomeConfigs");
            if (champReglagesParBiome == null || !typeof(IDictionary).IsAssignableFrom(champReglagesParBiome.FieldType))
                manques.Add("BlightedConfigManager.BiomeConfigs");
            methodeCouleurs = AccessTools.Method(TypeCoeur, "ApplyBiomeVisuals", new[] { typeof(Heightmap.Biome) });
            if (methodeCouleurs == null)
                manques.Add("BlightedWorldHeartAI.ApplyBiomeVisuals");
            // Each of these returns the boxed field value, or null when the field is missing, not
            // static or of another type.
            object vie = Statique(TypeCoeur, "ZDO_Health", typeof(int), manques);
            object vieMax = Statique(TypeCoeur, "ZDO_MaxHealth", typeof(int), manques);
            object cleSousBoss1 = Statique(TypeCoeur, "ZDO_SubBoss1", typeof(string), manques);
            object cleSousBoss2 = Statique(TypeCoeur, "ZDO_SubBoss2", typeof(string), manques);
            if (manques.Count > 0)
                return string.Join(", ", manques);
            // The casts hold because Statique accepted only fields of exactly these types.
            HashVie = (int)vie;
            HashVieMax = (int)vieMax;
            HashSousBoss1 = ZDO.GetHashZDOID((string)cleSousBoss1);
            HashSousBoss2 = ZDO.GetHashZDOID((string)cleSousBoss2);
            return null;
        }

        /// <summary>
        /// A field that exists with the right type but holds null is also reported as missing.
        /// </summary>
        private static object Statique(Type type, string nom, Type attendu, List<string> manques)
        {
            FieldInfo champ = AccessTools.Field(type, nom);
            object valeur = champ != null && champ.IsStatic && champ.FieldType == attendu ? champ.GetValue(null) : null;
            if (valeur == null)
                manques.Add(type.Name + "." + nom);
            return valeur;
        }

        /// <summary>
        /// Resolves by full name through HarmonyLib; a null result is added to manques.
        /// </summary>
        private static Type Classe(string nom, List<string> manques)
        {
            Type type = AccessTools.TypeByName(nom);
            if (type == null)
                manques.Add(nom);
            return type;
        }

        /// <summary>
        /// The field is returned even on a type mismatch; the non-empty manques list then stops
        /// Trouver before it is used.
        /// </summary>
        private static FieldInfo Champ(Type type, string nom, Type attendu, List<string> manques)
        {
            FieldInfo champ = AccessTools.Field(type, nom);
            if (champ == null || champ.FieldType != attendu)
                manques.Add(type.Name + "." + nom);
            return champ;
        }

        /// <summary>
        /// Applies seven patches, one per Poser call, each independent of the others.
        /// </summary>
        private void Greffer()
        {
            Harmony harmony = new Harmony(ModGuid);
            greffesPosees = 0;
            // Postfixes on Initialize(Biome), SpawnWave, SpawnSubBoss(int, float),
            // SpawnBlightedHeart and Character.Awake; prefixes on the Heart's Update and on
            // UseItemPrefix.
            Poser(harmony, AccessTools.Method(TypeCoeur, "Initialize", new[] { typeof(Heightmap.Biome) }), null, "ApresEveil");
            Poser(harmony, AccessTools.Method(TypeCoeur, "Update"), "AvantChaqueImage");
            Poser(harmony, AccessTools.Method(TypeCoeur, "SpawnWave"), null, "ApresVague");
            Poser(harmony, AccessTools.Method(TypeCoeur, "SpawnSubBoss", new[] { typeof(int), typeof(float) }), null, "ApresSousBoss");
            Poser(harmony, AccessTools.Method(TypeEveil, "UseItemPrefix"), "AvantOffrande");
            Poser(harmony, AccessTools.Method(TypeEveil, "SpawnBlightedHeart"), null, "ApresDebutDEveil");
            // Character.Awake runs for every character in the game, so ApresNaissance checks the
            // ZDO tags before doing anything.
            Poser(harmony, AccessTools.Method(typeof(Character), "Awake"), null, "ApresNaissance");
            if (greffesPosees == GreffesAttendues)
                Logger.LogInfo("Greffes : " + greffesPosees + " posée(s) sur " + GreffesAttendues + ". Actif : " + (actif ? "oui" : "non") + ".");
            else
                Logger.LogError("Greffes : " + greffesPosees + " posée(s) sur " + GreffesAttendues + " : le correctif est incomplet.");
        }

        // Chaque greffe est posée à part : toutes les autres tournent si l'une se refuse, et la
        // commande coeur dit combien tiennent.
        private void Poser(Harmony harmony, MethodInfo cible, string prefix = null, string postfix = null)
        {
            // A missing target is logged under the patch method's name and does not increase
            // greffesPosees.
            if (cible == null)
            {
                Logger.LogError("Greffe NON posée : " + (prefix ?? postfix) + ", méthode visée introuvable.");
                return;
            }
            try
            {
                // HarmonyMethod resolves the patch method on Plugin by name, so the strings given
                // to Poser must match method names in this class.
                harmony.Patch(cible,
                              prefix: prefix == null ? null : new HarmonyMethod(typeof(Plugin), prefix),
                              postfix: postfix == null ? null : new HarmonyMethod(typeof(Plugin), postfix));
                // Counted only after Patch returns without throwing.
                greffesPosees++;
                Logger.LogInfo("Greffe posée : " + cible.DeclaringType.Name + "." + cible.Name);
            }
            catch (Exception e)
            {
                Logger.LogError("Greffe NON posée sur " + cible.DeclaringType.Name + "." + cible.Name + " : " + e.Message);
            }
        }

        // Initialize reçoit le biome du Cœur : on le note dans son sauvegardé, avec un numéro
        // de raid.
        private static void ApresEveil(MonoBehaviour __instance, Heightmap.Biome biome)
        {
            // Only the owner writes, so each Heart ZDO receives its biome and raid number from a
            // single peer.
            if (!actif) return;
            try
            {
                ZNetView vue = Vue(__instance);
                if (vue == null || !vue.IsValid() || !vue.IsOwner())
                    return;
                // Stored as an int; Reprendre reads it back with 0 as the default.
                vue.GetZDO().Set(HashBiome, (int)biome);
                // Called here so the raid number exists from initialization; the return value is
                // not needed.
                Raid(vue);
            }
            catch (Exception e) { Erreur("noter le biome du Cœur", e); }
        }

        /// <summary>
        /// Prefix returning void, so the Heart's own Update always runs after it.
        /// </summary>
        private static void AvantChaqueImage(MonoBehaviour __instance)
        {
            if (!actif) return;
            try
            {
                ZNetView vue = Vue(__instance);
                if (vue == null || !vue.IsValid())
                    return;
                ZDO zdo = vue.GetZDO();

                // Runs on every peer, not only the owner, so each client restores the biome and
                // visuals for its own copy of the Heart.
                if (Regles.DoitReprendre(actif, (int)(Heightmap.Biome)champBiome.GetValue(__instance)))
                    Reprendre(__instance, zdo);

                // The rest writes Heart state and the enemy list, which is left to the owner.
                if (!vue.IsOwner())
                    return;

                // Au plus une fois par seconde.
                int instance = __instance.GetInstanceID();
                // Keyed by Unity instance id: a check at Time.time 10.2 sets the next allowed
                // check to 11.2, and frames before that return here.
                if (prochainControle.TryGetValue(instance, out float controle) && Time.time < controle)
                    return;
                prochainControle[instance] = Time.time + 1f;

                // Un sous-boss déjà noté dans le sauvegardé n'est pas appelé une deuxième fois.
                if (!(bool)champSousBoss1Fait.GetValue(__instance) && zdo.GetZDOID(HashSousBoss1) != ZDOID.None)
                    champSousBoss1Fait.SetValue(__instance, true);
                // Same check for the second sub-boss, through its own flag and key.
                if (!(bool)champSousBoss2Fait.GetValue(__instance) && zdo.GetZDOID(HashSousBoss2) != ZDOID.None)
                    champSousBoss2Fait.SetValue(__instance, true);

                // As owner, Raid creates the number if it is still zero before the wave search
                // uses it.
                RetrouverLaVague(__instance, Raid(vue));
            }
            catch (Exception e) { Erreur("reprendre le Cœur", e); }
        }

        /// <summary>
        /// Restores the Heart's biome from its ZDO or from its location, depending on what
        /// Regles.BiomeARendre returns.
        /// </summary>
        private static void Reprendre(MonoBehaviour coeur, ZDO zdo)
        {
            // 0 is the default when no biome was written by ApresEveil.
            int note = zdo.GetInt(HashBiome, 0);
            // Biome at the Heart's position, or None when no world generator exists yet.
            int la = WorldGenerator.instance != null ? (int)WorldGenerator.instance.GetBiome(coeur.transform.position) : (int)Heightmap.Biome.None;
            int biome = Regles.BiomeARendre((int)Heightmap.Biome.None, note, la);
            // None from BiomeARendre means there is nothing to restore.
            if (biome == (int)Heightmap.Biome.None)
                return;
            champBiome.SetValue(coeur, (Heightmap.Biome)biome);
            // Sets _lastWaveTime to the current Time.time together with the biome.
            champVagueAvant.SetValue(coeur, Time.time);
            // Pas de visuels sur un serveur sans affichage.
            if (!GUIManager.IsHeadless())
                methodeCouleurs.Invoke(coeur, new object[] { (Heightmap.Biome)biome });
            // The log says whether the biome came from the ZDO or from the terrain because none
            // was stored.
            string noteDit = note != (int)Heightmap.Biome.None ? "noté à son éveil" : "lu à l'endroit : éveillé avant ce correctif";
            Instance.Logger.LogInfo("Cœur repris : biome " + (Heightmap.Biome)biome + " (" + noteDit + "), vie " + Nombre(zdo.GetFloat(HashVie)) + " sur " + Nombre(zdo.GetFloat(HashVieMax)) + ".");
        }

        // Lit le numéro du raid ; seul le propriétaire le crée.
        private static int Raid(ZNetView vue)
        {
            // Zero means no number yet; non-owners get zero until the owner's write reaches them.
            ZDO zdo = vue.GetZDO();
            int raid = zdo.GetInt(HashRaid, 0);
            if (raid != 0 || !vue.IsOwner())
                return raid;
            // Only the owner reaches here; Regles.NumeroDeRaid gets the current zero and a random
            // int, and the result is stored.
            int nouveau = Regles.NumeroDeRaid(raid, UnityEngine.Random.Range(int.MinValue, int.MaxValue));
            zdo.Set(HashRaid, nouveau);
            return nouveau;
        }

        // Aux ennemis suivis par le Cœur s'ajoutent ceux dont le sauvegardé porte ce raid.
        private static void RetrouverLaVague(MonoBehaviour coeur, int raid)
        {
            // A zero raid is skipped because untagged characters read 0 from HashVague and would
            // all match.
            if (raid == 0 || !(champEnnemis.GetValue(coeur) is List<GameObject> suivis))
                return;
            int retrouves = 0;
            // Scans every loaded character; matches are appended to the Heart's own
            // m_spawnedEnemies list in place.
            foreach (Character ennemi in Character.GetAllCharacters())
            {
                // Dead characters and those already tracked are skipped, so repeated checks add no
                // duplicates.
                if (ennemi == null || ennemi.IsDead() || suivis.Contains(ennemi.gameObject))
                    continue;
                ZNetView vue = ennemi.GetComponent<ZNetView>();
                if (vue == null || !vue.IsValid() || vue.GetZDO().GetInt(HashVague, 0) != raid)
                    continue;
                suivis.Add(ennemi.gameObject);
                retrouves++;
            }
            if (retrouves > 0)
                Instance.Logger.LogInfo("Cœur pris en charge : " + retrouves + " ennemi(s) de la vague en cours retrouvé(s).");
        }

        /// <summary>
        /// Postfix of SpawnWave: tags each enemy in the Heart's list with the raid number so
        /// RetrouverLaVague can find it later.
        /// </summary>
        private static void ApresVague(MonoBehaviour __instance)
        {
            if (!actif) return;
            try
            {
                ZNetView vue = Vue(__instance);
                if (vue == null || !vue.IsValid() || !(champEnnemis.GetValue(__instance) is List<GameObject> ennemis))
                    return;
                // Non-owners can get zero here and then tag nothing.
                int raid = Raid(vue);
                if (raid == 0)
                    return;
                foreach (GameObject ennemi in ennemis)
                {
                    // Proprietaire gives null for destroyed enemies and for those owned by another
                    // peer; only owned ZDOs are written.
                    ZNetView vueDeLEnnemi = Proprietaire(ennemi);
                    // The write is skipped when the enemy already carries this raid.
                    if (vueDeLEnnemi != null && vueDeLEnnemi.GetZDO().GetInt(HashVague, 0) != raid)
                        vueDeLEnnemi.GetZDO().Set(HashVague, raid);
                }
            }
            catch (Exception e) { Erreur("marquer une vague", e); }
        }

        /// <summary>
        /// Postfix of SpawnSubBoss: index 1 reads m_subBoss1 and any other value reads m_subBoss2.
        /// </summary>
        private static void ApresSousBoss(MonoBehaviour __instance, int index)
        {
            if (!actif) return;
            try
            {
                ZNetView vue = Vue(__instance);
                Character sousBoss = (index == 1 ? champSousBoss1 : champSousBoss2).GetValue(__instance) as Character;
                if (vue == null || !vue.IsValid() || sousBoss == null)
                    return;
                int raid = Raid(vue);
                ZNetView vueDuSousBoss = Proprietaire(sousBoss.gameObject);
                if (raid == 0 || vueDuSousBoss == null)
                    return;
                // Raid, scale and maximum health are stored on the sub-boss ZDO for
                // RefaireLeSousBoss to read after a reload.
                vueDuSousBoss.GetZDO().Set(HashSousBoss, raid);
                vueDuSousBoss.GetZDO().Set(HashTaille, sousBoss.transform.localScale);
                vueDuSousBoss.GetZDO().Set(HashVieDuSousBoss, sousBoss.GetMaxHealth());
            }
            catch (Exception e) { Erreur("marquer un sous-boss", e); }
        }

        // La vue de l'objet si elle est à moi, sinon null.
        private static ZNetView Proprietaire(GameObject objet)
        {
            ZNetView vue = objet != null ? objet.GetComponent<ZNetView>() : null;
            return vue != null && vue.IsValid() && vue.IsOwner() ? vue : null;
        }

        // Un personnage qui porte nos marques : un sous-boss est refait, un ennemi de vague
        // perd son butin.
        private static void ApresNaissance(Character __instance)
        {
            if (!actif) return;
            try
            {
                ZNetView vue = __instance.GetComponent<ZNetView>();
                if (vue == null || !vue.IsValid())
                    return;
                ZDO zdo = vue.GetZDO();
                if (zdo.GetInt(HashSousBoss, 0) != 0)
                    RefaireLeSousBoss(__instance, zdo);
                else if (zdo.GetInt(HashVague, 0) != 0)
                    SansButin(__instance.gameObject);
            }
            catch (Exception e) { Erreur("refaire un sous-boss ou un ennemi de vague", e); }
        }

        /// <summary>
        /// Runs on every peer: adds the sub-boss component if it is missing, removes drops and
        /// applies the stored scale; health is changed only by the owner.
        /// </summary>
        private static void RefaireLeSousBoss(Character sousBoss, ZDO zdo)
        {
            if (sousBoss.GetComponent(TypeSousBoss) == null)
                sousBoss.gameObject.AddComponent(TypeSousBoss);
            SansButin(sousBoss.gameObject);
            // A zero vector means no scale was stored, and the current scale is kept.
            Vector3 taille = zdo.GetVec3(HashTaille, Vector3.zero);
            if (taille != Vector3.zero)
                sousBoss.transform.localScale = taille;
            float vieSauvegardee = zdo.GetFloat(HashVieDuSousBoss, 0f);
            ZNetView vue = sousBoss.GetComponent<ZNetView>();
            if (vue == null || !vue.IsOwner())
                return;
            // Regles.VieDuSousBoss compares the stored health, the current maximum, base health
            // times level and current health, and returns one of three outcomes.
            Regles.Vie vie = Regles.VieDuSousBoss(vieSauvegardee, sousBoss.GetMaxHealth(), sousBoss.GetMaxHealthBase() * sousBoss.GetLevel(), sousBoss.GetHealth());
            if (vie == Regles.Vie.RienAFaire)
                return;
            // Removes "(Clone)" from the instance name for the log only.
            string nom = sousBoss.name.Replace("(Clone)", "");
            if (vie == Regles.Vie.Rendre)
            {
                Instance.Logger.LogInfo("Sous-boss " + nom + " : vie rendue, " + Nombre(sousBoss.GetMaxHealth()) + " -> " + Nombre(vieSauvegardee) + ".");
                // The maximum is set before the health, so the new health is not limited by the
                // old maximum.
                sousBoss.SetMaxHealth(vieSauvegardee);
                sousBoss.SetHealth(vieSauvegardee);
            }
            else
                Instance.Logger.LogInfo("Sous-boss " + nom + " : vie NON rendue (vie " + Nombre(sousBoss.GetHealth()) + " sur " + Nombre(sousBoss.GetMaxHealth()) + ", notée " + Nombre(vieSauvegardee) + ", de base " + Nombre(sousBoss.GetMaxHealthBase() * sousBoss.GetLevel()) + ") : blessé, ou maximum posé par un autre mod.");
        }

        /// <summary>
        /// Removes CharacterDrop components from the object and its children, inactive ones
        /// included; Unity destroys them at the end of the frame.
        /// </summary>
        private static void SansButin(GameObject personnage)
        {
            foreach (CharacterDrop drop in personnage.GetComponentsInChildren<CharacterDrop>(true))
                UnityEngine.Object.Destroy(drop);
            // DropOnDestroy et SpawnOnDestroy sont reconnus par leur nom.
            foreach (Component composant in personnage.GetComponentsInChildren<Component>(true))
            {
                if (composant == null)
                    continue;
                // Matched by simple type name, so a class with either name in any namespace is
                // removed.
                string type = composant.GetType().Name;
                if (type == "DropOnDestroy" || type == "SpawnOnDestroy")
                    UnityEngine.Object.Destroy(composant);
            }
        }

        /// <summary>
        /// Prefix on UseItemPrefix using positional Harmony arguments: the bowl, the user, the item
        /// and a ref flag; returning false skips the original with __result false.
        /// </summary>
        private static bool AvantOffrande(OfferingBowl __0, Humanoid __1, ItemDrop.ItemData __2, ref bool __3, ref bool __result)
        {
            if (!actif || __0 == null || __0.m_bossPrefab == null)
                return true;
            try
            {
                // Offerings of items that are not the Heart's summon item for this biome pass
                // through untouched.
                if (!EstUneOffrandeDuCoeur(__0, __2))
                    return true;
                bool present = CoeurPres(__0.transform.position, Regles.RayonDeLAutel);
                // Infinity when no awakening was recorded at this altar.
                double depuis = DepuisLeDernierEveil(__0.transform.position);
                if (!Regles.AutelOccupe(present, depuis))
                    return true;
                if (__1 != null)
                    __1.Message(MessageHud.MessageType.Center, present ? "$cyrivan_coeur_deja_la" : "$cyrivan_coeur_eveil_en_cours");
                Instance.Logger.LogInfo("Offrande refusée à l'autel : " + (present ? "un Cœur est déjà là" : "éveil lancé il y a " + Nombre((float)depuis) + " s") + ".");
                // __3 is set to true together with a false __result before the original method is
                // skipped.
                __3 = true;
                __result = false;
                return false;
            }
            catch (Exception e) { Erreur("contrôler une offrande", e); return true; }
        }

        // En réseau l'éveil est annoncé à tous ; hors ligne il est seulement noté ici.
        private static void ApresDebutDEveil(OfferingBowl bowl)
        {
            // Postfix of SpawnBlightedHeart with the bowl as its argument.
            if (!actif || bowl == null) return;
            try
            {
                Vector3 autel = bowl.transform.position;
                // When registered on the current session, the position goes to every peer, this
                // one included; otherwise it is recorded only locally.
                if (reseauEcoute != null && reseauEcoute == ZRoutedRpc.instance)
                    reseauEcoute.InvokeRoutedRPC(ZRoutedRpc.Everybody, MessageEveil, autel);
                else
                    NoterUnEveil(autel);
            }
            catch (Exception e) { Erreur("annoncer un éveil", e); }
        }

        private static void RecevoirUnEveil(long expediteur, Vector3 autel)
        {
            if (!actif) return;
            try
            {
                NoterUnEveil(autel);
                // Compares the sender's UID with this peer's, only to word the log line.
                bool chezMoi = expediteur == ZNet.GetUID();
                Instance.Logger.LogInfo("Éveil annoncé à l'autel en " + Texte(autel) + " par " + (chezMoi ? "ce jeu" : "un autre jeu") + ".");
            }
            catch (Exception e) { Erreur("noter un éveil annoncé", e); }
        }

        private static void NoterUnEveil(Vector3 autel)
        {
            // Entries older than Regles.SecondesEntreDeuxEveils are pruned first, so the list
            // keeps only awakenings that can still block an altar.
            eveils.RemoveAll(e => Time.time - e.Value >= Regles.SecondesEntreDeuxEveils);
            eveils.Add(new KeyValuePair<Vector3, float>(autel, Time.time));
        }

        private static double DepuisLeDernierEveil(Vector3 autel)
        {
            // Keeps the smallest elapsed time over entries whose x and z match this altar by
            // Regles.MemeAutel; height is not compared.
            double depuis = double.PositiveInfinity;
            foreach (KeyValuePair<Vector3, float> eveil in eveils)
            {
                if (Regles.MemeAutel(eveil.Key.x, eveil.Key.z, autel.x, autel.z))
                    depuis = Math.Min(depuis, Time.time - eveil.Value);
            }
            return depuis;
        }

        // L'objet offert est celui que les réglages de BlightedWorldHeart demandent pour le
        // biome de l'autel.
        private static bool EstUneOffrandeDuCoeur(OfferingBowl autel, ItemDrop.ItemData objet)
        {
            // Items without a drop prefab cannot match a configured name.
            if (objet == null || objet.m_dropPrefab == null)
                return false;
            if (!(champReglagesParBiome.GetValue(null) is IDictionary parBiome))
                return false;
            // The biome is taken at the altar's position; biomes without configuration give false.
            Heightmap.Biome biome = Heightmap.FindBiome(autel.transform.position);
            if (!parBiome.Contains(biome))
                return false;
            object reglages = parBiome[biome];
            // AltarSummonItem is looked up by reflection on every call; a missing field or a
            // non-string entry gives false.
            ConfigEntry<string> invocation = AccessTools.Field(reglages.GetType(), "AltarSummonItem")?.GetValue(reglages) as ConfigEntry<string>;
            // Compares the prefab name with the configured string exactly.
            return invocation != null && objet.m_dropPrefab.name == invocation.Value;
        }

        internal static bool CoeurPres(Vector3 ou, float rayon)
        {
            // Finds every loaded Heart object and measures straight 3D distance to the given
            // point, returning at the first one within the radius.
            foreach (UnityEngine.Object objet in FindObjectsByType(TypeCoeur, FindObjectsSortMode.None))
            {
                if (objet is MonoBehaviour coeur && coeur != null && Vector3.Distance(coeur.transform.position, ou) <= rayon)
                    return true;
            }
            return false;
        }

        internal static ZNetView Vue(MonoBehaviour coeur)
        {
            // The Heart's m_nview, or null when unset.
            return champVue.GetValue(coeur) as ZNetView;
        }

        /// <summary>
        /// No decimals and an invariant culture: 1234.6 becomes "1235".
        /// </summary>
        private static string Nombre(float valeur) { return valeur.ToString("F0", CultureInfo.InvariantCulture); }

        // Un seul message par genre d'erreur : l'exception reviendrait à chaque image.
        private static void Erreur(string geste, Exception e)
        {
            // HashSet.Add returns false for a label already seen, so each label is logged once per
            // session.
            if (!gestesEnErreur.Add(geste))
                return;
            Instance?.Logger.LogError("Erreur en voulant " + geste + " ; BlightedWorldHeart continue sans le correctif pour ce geste : " + e);
        }

        /// <summary>
        /// Builds one line per loaded Heart, joined by " | ", for the coeur command.
        /// </summary>
        internal static string EtatDesCoeurs(bool francais = true)
        {
            if (TypeCoeur == null)
                return francais ? "BlightedWorldHeart non trouvé" : "BlightedWorldHeart not found";
            var lignes = new List<string>();
            foreach (UnityEngine.Object objet in FindObjectsByType(TypeCoeur, FindObjectsSortMode.None))
            {
                if (!(objet is MonoBehaviour coeur) || coeur == null)
                    continue;
                ZNetView vue = Vue(coeur);
                ZDO zdo = vue != null && vue.IsValid() ? vue.GetZDO() : null;
                // Counts only non-null entries of the tracked enemies list.
                int suivis = champEnnemis.GetValue(coeur) is List<GameObject> enn ? enn.FindAll(e => e != null).Count : 0;
                bool raidNumerote = zdo != null && zdo.GetInt(HashRaid, 0) != 0;
                bool aMoi = vue != null && vue.IsValid() && vue.IsOwner();
                // Two characters for the sub-boss flags: "1-" when only the first is set, "12"
                // when both are.
                string sousBoss = ((bool)champSousBoss1Fait.GetValue(coeur) ? "1" : "-") + ((bool)champSousBoss2Fait.GetValue(coeur) ? "2" : "-");
                if (francais)
                    lignes.Add("Cœur en " + Texte(coeur.transform.position) + " : biome " + champBiome.GetValue(coeur) + (zdo != null ? " (noté : " + (Heightmap.Biome)zdo.GetInt(HashBiome, (int)Heightmap.Biome.None) + ", raid " + (raidNumerote ? "numéroté" : "SANS numéro") + ")" : "") + ", vie " + Nombre(zdo != null ? zdo.GetFloat(HashVie) : 0) + ", " + (aMoi ? "chez moi" : "chez un autre") + ", sous-boss appelés " + sousBoss + ", ennemis suivis " + suivis);
                else
                    lignes.Add("Heart at " + Texte(coeur.transform.position) + ": biome " + champBiome.GetValue(coeur) + (zdo != null ? " (stored: " + (Heightmap.Biome)zdo.GetInt(HashBiome, (int)Heightmap.Biome.None) + ", raid " + (raidNumerote ? "numbered" : "WITHOUT number") + ")" : "") + ", health " + Nombre(zdo != null ? zdo.GetFloat(HashVie) : 0) + ", " + (aMoi ? "owned by me" : "owned by another") + ", sub-bosses summoned " + sousBoss + ", tracked enemies " + suivis);
            }
            return lignes.Count > 0 ? string.Join(" | ", lignes) : (francais ? "aucun Cœur à portée" : "no Heart in range");
        }

        /// <summary>
        /// "(x, y, z)" with each value rounded: (12.4, 30, -5.6) gives "(12, 30, -6)".
        /// </summary>
        internal static string Texte(Vector3 v) { return "(" + Nombre(v.x) + ", " + Nombre(v.y) + ", " + Nombre(v.z) + ")"; }

        internal void Repondre(Terminal terminal, string texte)
        {
            // Writes to the console when there is one and always logs the text.
            if (terminal != null)
                terminal.AddString(texte);
            Logger.LogMessage(texte);
        }

        private void Traduire()
        {
            // The two token keys given here must match those used by AvantOffrande.
            CustomLocalization t = LocalizationManager.Instance.GetLocalization();
            t.AddTranslation("French", new Dictionary<string, string>
            {
                ["cyrivan_coeur_deja_la"] = "Un Cœur maudit bat déjà près de cet autel",
                ["cyrivan_coeur_eveil_en_cours"] = "Le Cœur maudit s'éveille déjà",
            });
            t.AddTranslation("English", new Dictionary<string, string>
            {
                ["cyrivan_coeur_deja_la"] = "A Blighted Heart already beats near this altar",
                ["cyrivan_coeur_eveil_en_cours"] = "The Blighted Heart is already awakening",
            });
        }

        /// <summary>
        /// Console command: with no argument it reports status, with on or off it sets the config
        /// first, and anything else is refused.
        /// </summary>
        private class CommandeCoeur : ConsoleCommand
        {
            public override string Name => "coeur";
            public override string Help => Langue.T(
                "coeur : état du correctif de BlightedWorldHeart. coeur on / coeur off : l'activer ou le couper sans relancer le jeu.",
                "coeur: status of the BlightedWorldHeart fix. coeur on / coeur off: turn it on or off without restarting the game.");

            public override void Run(string[] args, Terminal context)
            {
                try
                {
                    bool francais = Langue.Francais;
                    // Lowercased, so "ON" and "on" are treated the same.
                    string action = args.Length > 0 ? args[0].ToLowerInvariant() : "";
                    if (action == "on" || action == "off")
                        Instance.reglageActif.Value = action == "on";
                    else if (action != "")
                    {
                        Instance.Repondre(context, francais ? "coeur : « " + action + " » n'existe pas. Écris coeur, coeur on ou coeur off." : "coeur: \"" + action + "\" does not exist. Type coeur, coeur on or coeur off.");
                        return;
                    }
                    // When Awake stopped early, the reason replaces the status report.
                    if (pourquoiRien != null)
                    {
                        Instance.Repondre(context, francais
                            ? ModNom + " " + ModVersion + " NE FAIT RIEN : " + pourquoiRien + ". BlightedWorldHeart tourne sans correctif."
                            : ModNom + " " + ModVersion + " DOES NOTHING: " + pourquoiRienAnglais + ". BlightedWorldHeart runs without the fix.");
                        return;
                    }
                    // Status: on or off, patches applied out of seven, and the labels of actions
                    // in error, followed by one line per Heart.
                    Instance.Repondre(context, francais
                        ? ModNom + " " + ModVersion + " : " + (actif ? "actif" : "coupé") + ", " + greffesPosees + " greffe(s) posée(s) sur " + GreffesAttendues + (gestesEnErreur.Count > 0 ? ", en erreur pour : " + string.Join(", ", gestesEnErreur) : "") + "."
                        : ModNom + " " + ModVersion + ": " + (actif ? "on" : "off") + ", " + greffesPosees + " of " + GreffesAttendues + " patch(es) applied" + (gestesEnErreur.Count > 0 ? ", errors in: " + string.Join(", ", gestesEnErreur) : "") + ".");
                    Instance.Repondre(context, EtatDesCoeurs(francais));
                }
                catch (Exception e) { Instance.Logger.LogError(e); }
            }
        }
    }
}
