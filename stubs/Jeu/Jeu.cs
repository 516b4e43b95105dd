// Tient lieu des classes du jeu (espace de noms global), qu'on ne peut pas avoir ici : seulement ce
// que le mod, BlightedWorldHeart et le lanceur appellent, avec leur travail simple. Les ZDO sont la
// sauvegarde du monde : ils survivent à une reconnexion, et les objets sont refaits à partir d'eux.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public static class StringExtensionMethods
{
    // Un hachage fixe de la chaîne, le même d'une partie à l'autre.
    public static int GetStableHashCode(this string texte)
    {
        unchecked
        {
            int hachage = 5381;
            foreach (char c in texte)
                hachage = hachage * 33 ^ c;
            return hachage;
        }
    }
}

public class Localization
{
    public static Localization instance = new Localization();
    internal string langue = "English";
    private readonly Dictionary<string, Dictionary<string, string>> textes = new Dictionary<string, Dictionary<string, string>>();

    public string GetSelectedLanguage() { return langue; }

    internal void Ajouter(string langue, string jeton, string texte)
    {
        if (!textes.TryGetValue(langue, out Dictionary<string, string> deLaLangue))
            textes[langue] = deLaLangue = new Dictionary<string, string>();
        deLaLangue[jeton] = texte;
    }

    // Chaque $jeton est remplacé par sa traduction dans la langue choisie.
    public string Localize(string texte)
    {
        if (textes.TryGetValue(langue, out Dictionary<string, string> deLaLangue))
            foreach (KeyValuePair<string, string> jeton in deLaLangue)
                texte = texte.Replace("$" + jeton.Key, jeton.Value);
        return texte;
    }
}

public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID();
    public long UserID;
    public uint ID;

    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public static bool operator ==(ZDOID a, ZDOID b) { return a.UserID == b.UserID && a.ID == b.ID; }
    public static bool operator !=(ZDOID a, ZDOID b) { return !(a == b); }
    public override bool Equals(object autre) { return autre is ZDOID z && this == z; }
    public override int GetHashCode() { return (UserID, ID).GetHashCode(); }
}

public class ZDO
{
    // Tous les ZDO du monde : sa sauvegarde.
    internal static readonly List<ZDO> monde = new List<ZDO>();
    private static uint dernierId;

    public ZDOID m_uid;
    internal readonly string prefab;
    internal readonly Vector3 position;
    internal long proprietaire = ZNet.GetUID();
    // Une valeur par clé, lue seulement sous le type où elle a été écrite.
    private readonly Dictionary<int, object> valeurs = new Dictionary<int, object>();

    internal ZDO(string prefab, Vector3 position)
    {
        m_uid = new ZDOID(ZNet.GetUID(), ++dernierId);
        this.prefab = prefab;
        this.position = position;
        monde.Add(this);
    }

    public static KeyValuePair<int, int> GetHashZDOID(string name)
    {
        return new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    }

    public void Set(int hash, int value) { valeurs[hash] = value; }
    public void Set(int hash, float value) { valeurs[hash] = value; }
    public void Set(int hash, Vector3 value) { valeurs[hash] = value; }

    public void Set(KeyValuePair<int, int> hash, ZDOID id)
    {
        valeurs[hash.Key] = id.UserID;
        valeurs[hash.Value] = (long)id.ID;
    }

    public int GetInt(int hash, int defaultValue = 0) { return Lire(hash, defaultValue); }
    public float GetFloat(int hash, float defaultValue = 0f) { return Lire(hash, defaultValue); }
    public Vector3 GetVec3(int hash, Vector3 defaultValue) { return Lire(hash, defaultValue); }

    public ZDOID GetZDOID(KeyValuePair<int, int> hash)
    {
        return new ZDOID(Lire(hash.Key, 0L), (uint)Lire(hash.Value, 0L));
    }

    private T Lire<T>(int hash, T defaut)
    {
        return valeurs.TryGetValue(hash, out object valeur) && valeur is T lue ? lue : defaut;
    }
}

public class ZNet
{
    private static readonly long uid = new System.Random().Next(1, int.MaxValue);

    public static long GetUID() { return uid; }
}

// Lie un objet à son ZDO ; le ZDO lui est donné par la scène avant son Awake.
public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    private ZDO zdo;

    private void Awake()
    {
        zdo = m_initZDO;
        m_initZDO = null;
    }

    public bool IsValid() { return zdo != null; }
    public bool IsOwner() { return IsValid() && zdo.proprietaire == ZNet.GetUID(); }
    public ZDO GetZDO() { return zdo; }
}

// Les prefabs par nom, et les objets faits d'eux et de leur ZDO.
public class ZNetScene
{
    private static readonly Dictionary<string, KeyValuePair<Dictionary<string, object>, Type[]>> prefabs = new Dictionary<string, KeyValuePair<Dictionary<string, object>, Type[]>>();

    // Un prefab : ses composants dans l'ordre, et les champs posés sur eux avant leur Awake.
    public static void AjouterPrefab(string nom, Dictionary<string, object> valeurs, params Type[] composants)
    {
        prefabs[nom] = new KeyValuePair<Dictionary<string, object>, Type[]>(valeurs ?? new Dictionary<string, object>(), composants);
    }

    // Un nouvel objet du prefab, avec un nouveau ZDO.
    public static GameObject Creer(string prefab, Vector3 position) { return Faire(new ZDO(prefab, position)); }

    // L'objet est détruit, et son ZDO avec lui.
    public static void Detruire(GameObject objet)
    {
        ZDO.monde.Remove(objet.GetComponent<ZNetView>()?.GetZDO());
        UnityEngine.Object.Destroy(objet);
    }

    // Refait l'objet de son ZDO comme Unity fait un prefab : tous ses composants et leurs champs
    // d'abord, puis leurs Awake dans l'ordre. Taille et vie de base sont du prefab, le reste du ZDO.
    internal static GameObject Faire(ZDO zdo)
    {
        KeyValuePair<Dictionary<string, object>, Type[]> prefab = prefabs[zdo.prefab];
        var objet = new GameObject(zdo.prefab + "(Clone)");
        objet.transform.position = zdo.position;
        List<Component> composants = prefab.Value.Select(objet.Ajouter).ToList();
        foreach (Component composant in composants)
            foreach (KeyValuePair<string, object> champ in prefab.Key)
                composant.GetType().GetField(champ.Key)?.SetValue(composant, champ.Value);
        ZNetView.m_initZDO = zdo;
        composants.ForEach(composant => UnityEngine.Object.Appeler(composant, "Awake"));
        return objet;
    }
}

public class Heightmap : MonoBehaviour
{
    public enum Biome
    {
        None = 0,
        Meadows = 1,
        Swamp = 2,
        Mountain = 4,
        BlackForest = 8,
        Plains = 16,
        AshLands = 32,
        DeepNorth = 64,
        Ocean = 256,
        Mistlands = 512
    }

    public static Biome FindBiome(Vector3 point)
    {
        return WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
    }
}

public class WorldGenerator
{
    public static WorldGenerator instance;

    // Une règle simple : un anneau de 1000 unités par biome autour du centre du monde, puis l'océan.
    internal static readonly Heightmap.Biome[] anneaux =
    {
        Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
        Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
    };

    public Heightmap.Biome GetBiome(Vector3 point)
    {
        int anneau = (int)(Math.Sqrt(point.x * point.x + point.z * point.z) / 1000);
        return anneau < anneaux.Length ? anneaux[anneau] : Heightmap.Biome.Ocean;
    }
}

// Sa vie est dans son ZDO ; son maximum, sa vie de base fois son niveau.
public class Character : MonoBehaviour
{
    private static readonly List<Character> tous = new List<Character>();
    private static readonly int hashVie = "health".GetStableHashCode();

    public float m_health = 10f;
    public int m_level = 1;
    protected ZNetView m_nview;
    private float vieMax;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        tous.Add(this);
        SetMaxHealth(m_health * m_level);
    }

    public static List<Character> GetAllCharacters()
    {
        tous.RemoveAll(c => c == null);
        return tous;
    }

    public float GetHealth() { return m_nview.GetZDO().GetFloat(hashVie, vieMax); }
    public void SetHealth(float health) { m_nview.GetZDO().Set(hashVie, health); }
    public float GetMaxHealth() { return vieMax; }
    public float GetMaxHealthBase() { return m_health; }
    public int GetLevel() { return m_level; }
    public bool IsDead() { return GetHealth() <= 0f; }

    // La vie ne dépasse pas le nouveau maximum.
    public void SetMaxHealth(float health)
    {
        vieMax = health;
        if (GetHealth() > health)
            SetHealth(health);
    }
}

public class Humanoid : Character
{
    // Le message est montré traduit dans la langue du jeu.
    public void Message(MessageHud.MessageType type, string msg)
    {
        Console.WriteLine("[" + type + "] " + Localization.instance.Localize(msg));
    }
}

public class CharacterDrop : MonoBehaviour { }

public class OfferingBowl : MonoBehaviour
{
    public GameObject m_bossPrefab;
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public GameObject m_dropPrefab;
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Terminal
{
    // Les commandes de la console par nom ; Jotunn y ajoute les siennes.
    internal static readonly Dictionary<string, Action<string[], Terminal>> commandes = new Dictionary<string, Action<string[], Terminal>>();

    public void AddString(string text) { Console.WriteLine(text); }

    // Le premier mot nomme la commande, les autres sont ses arguments.
    public void TryRunCommand(string text)
    {
        string[] mots = text.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (mots.Length == 0)
            return;
        if (commandes.TryGetValue(mots[0], out Action<string[], Terminal> commande))
            commande(mots.Skip(1).ToArray(), this);
        else
            AddString("Unknown command: " + mots[0]);
    }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<int, Action<long, object[]>> ecoutes = new Dictionary<int, Action<long, object[]>>();

    public void Register<T>(string name, Action<long, T> f)
    {
        ecoutes.Add(name.GetStableHashCode(), (expediteur, valeurs) => f(expediteur, (T)valeurs[0]));
    }

    // Ce jeu est le seul de la session : un message à tous, ou à lui, lui revient, de lui.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if ((targetPeerID == Everybody || targetPeerID == ZNet.GetUID())
            && ecoutes.TryGetValue(methodName.GetStableHashCode(), out Action<long, object[]> ecoute))
            ecoute(ZNet.GetUID(), parameters);
    }
}
