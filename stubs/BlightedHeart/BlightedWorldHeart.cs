// Tient lieu de BlightedWorldHeart 1.1.2, le mod que ce correctif répare, qu'on ne peut pas avoir
// ici : un plug-in à lui, avec juste ce que Plugin.Trouver et Plugin.Greffer y cherchent, et son
// travail simple. Une offrande de l'objet d'invocation éveille un Cœur près de l'autel ; le Cœur
// lance ses vagues tant qu'il a un biome, et appelle ses sous-boss. Les méthodes que le mod greffe
// ne sont jamais incorporées à leur appelant, pour qu'aucun appel ne passe à côté d'une greffe.
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace BlightedHeart
{
    [BepInPlugin("wubarrk.blightedworldheart", "BlightedWorldHeart", "1.1.2")]
    public class BlightedWorldHeartPlugin : BaseUnityPlugin
    {
        internal static ManualLogSource Journal;

        private void Awake()
        {
            Journal = Logger;
            foreach (Heightmap.Biome biome in Enum.GetValues(typeof(Heightmap.Biome)))
                BlightedConfigManager.BiomeConfigs[biome] = new BlightedConfigManager.BiomeConfig
                {
                    AltarSummonItem = Config.Bind(biome.ToString(), "AltarSummonItem", "BlightedEmber", "Item offered at this biome's altar to awaken a Blighted Heart.")
                };
            ZNetScene.AjouterPrefab("BlightedWorldHeart", null, typeof(ZNetView), typeof(BlightedWorldHeartAI));
        }

        private void Update() { BlightedHeartSpawning.Eveiller(); }
    }

    public static class BlightedConfigManager
    {
        public static Dictionary<Heightmap.Biome, BiomeConfig> BiomeConfigs = new Dictionary<Heightmap.Biome, BiomeConfig>();

        public class BiomeConfig
        {
            public ConfigEntry<string> AltarSummonItem;
        }
    }

    // Le sous-boss : c'est lui qui donne sa récompense, pas le butin ordinaire du personnage.
    public class BlightedSubBoss : MonoBehaviour { }

    public static class BlightedHeartSpawning
    {
        private const float DelaiDEveil = 5f;
        private static readonly List<KeyValuePair<OfferingBowl, float>> eveils = new List<KeyValuePair<OfferingBowl, float>>();

        // Le préfixe de l'offrande à l'autel : l'objet d'invocation du biome de l'autel lance un éveil,
        // et l'offrande est traitée ; tout autre objet laisse l'autel faire.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool UseItemPrefix(OfferingBowl __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (!BlightedConfigManager.BiomeConfigs.TryGetValue(Heightmap.FindBiome(__instance.transform.position), out BlightedConfigManager.BiomeConfig reglages)
                || item?.m_dropPrefab?.name != reglages.AltarSummonItem.Value)
                return true;
            SpawnBlightedHeart(__instance);
            __result = true;
            return false;
        }

        // Le Cœur apparaîtra près de l'autel quelques secondes de jeu plus tard.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void SpawnBlightedHeart(OfferingBowl bowl)
        {
            eveils.Add(new KeyValuePair<OfferingBowl, float>(bowl, Time.time + DelaiDEveil));
            BlightedWorldHeartPlugin.Journal.LogInfo("A Blighted Heart awakens at the altar.");
        }

        internal static void Eveiller()
        {
            foreach (KeyValuePair<OfferingBowl, float> eveil in eveils.Where(e => Time.time >= e.Value).ToList())
            {
                eveils.Remove(eveil);
                Vector3 autel = eveil.Key.transform.position;
                GameObject coeur = ZNetScene.Creer("BlightedWorldHeart", new Vector3(autel.x + 10f, autel.y, autel.z));
                coeur.GetComponent<BlightedWorldHeartAI>().Initialize(Heightmap.FindBiome(autel));
            }
        }
    }

    public class BlightedWorldHeartAI : MonoBehaviour
    {
        public static int ZDO_Health = "BlightedHeart_Health".GetStableHashCode();
        public static int ZDO_MaxHealth = "BlightedHeart_MaxHealth".GetStableHashCode();
        public static string ZDO_SubBoss1 = "BlightedHeart_SubBoss1";
        public static string ZDO_SubBoss2 = "BlightedHeart_SubBoss2";
        private const float VieDuCoeur = 5000f, EntreDeuxVagues = 30f;

        public Heightmap.Biome CurrentBiome;
        private float _lastWaveTime;
        private bool _subBoss1Spawned, _subBoss2Spawned;
        private List<GameObject> m_spawnedEnemies = new List<GameObject>();
        private Character m_subBoss1, m_subBoss2;
        private ZNetView m_nview;

        private void Awake() { m_nview = GetComponent<ZNetView>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Heightmap.Biome biome)
        {
            CurrentBiome = biome;
            m_nview.GetZDO().Set(ZDO_Health, VieDuCoeur);
            m_nview.GetZDO().Set(ZDO_MaxHealth, VieDuCoeur);
            _lastWaveTime = Time.time;
            ApplyBiomeVisuals(biome);
        }

        // Un Cœur sans biome ne fait rien ; sinon une vague à chaque intervalle.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            if (CurrentBiome == Heightmap.Biome.None || Time.time - _lastWaveTime < EntreDeuxVagues)
                return;
            _lastWaveTime = Time.time;
            SpawnWave();
        }

        // Trois ennemis près du Cœur ; un ennemi de vague ne laisse pas de butin.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnWave()
        {
            for (int i = 1; i <= 3; i++)
            {
                GameObject ennemi = ZNetScene.Creer("Greydwarf", new Vector3(transform.position.x + 5f * i, 0f, transform.position.z + 5f));
                Destroy(ennemi.GetComponent<CharacterDrop>());
                m_spawnedEnemies.Add(ennemi);
            }
            BlightedWorldHeartPlugin.Journal.LogInfo("Wave: 3 enemies around the Heart in " + CurrentBiome + ".");
        }

        // Un sous-boss plus grand et plus fort, une seule fois par Cœur, noté dans son ZDO.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnSubBoss(int index, float healthMultiplier)
        {
            if (index == 1 ? _subBoss1Spawned : _subBoss2Spawned)
                return;
            Character sousBoss = ZNetScene.Creer(index == 1 ? "Troll" : "Abomination", new Vector3(transform.position.x, 0f, transform.position.z - 10f * index)).GetComponent<Character>();
            Destroy(sousBoss.GetComponent<CharacterDrop>());
            sousBoss.gameObject.AddComponent<BlightedSubBoss>();
            sousBoss.transform.localScale = new Vector3(1f + 0.5f * index, 1f + 0.5f * index, 1f + 0.5f * index);
            sousBoss.SetMaxHealth(sousBoss.GetMaxHealth() * healthMultiplier);
            sousBoss.SetHealth(sousBoss.GetMaxHealth());
            m_nview.GetZDO().Set(ZDO.GetHashZDOID(index == 1 ? ZDO_SubBoss1 : ZDO_SubBoss2), sousBoss.GetComponent<ZNetView>().GetZDO().m_uid);
            if (index == 1)
            {
                m_subBoss1 = sousBoss;
                _subBoss1Spawned = true;
            }
            else
            {
                m_subBoss2 = sousBoss;
                _subBoss2Spawned = true;
            }
            BlightedWorldHeartPlugin.Journal.LogInfo("Sub-boss " + index + " summoned: " + sousBoss.name + ".");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ApplyBiomeVisuals(Heightmap.Biome biome)
        {
            BlightedWorldHeartPlugin.Journal.LogInfo("The Heart takes the colours of " + biome + ".");
        }
    }
}
