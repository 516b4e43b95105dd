// Tient lieu de Unity (UnityEngine), qu'on ne peut pas avoir ici : seulement ce que le mod appelle,
// avec le travail simple de Unity. Comme Unity, AddComponent appelle l'Awake du composant, et une
// image appelle l'Update de chaque comportement vivant (même privé, même déclaré plus haut).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);

        public static float Distance(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static bool operator ==(Vector3 a, Vector3 b) { return a.x == b.x && a.y == b.y && a.z == b.z; }
        public static bool operator !=(Vector3 a, Vector3 b) { return !(a == b); }
        public override bool Equals(object autre) { return autre is Vector3 v && this == v; }
        public override int GetHashCode() { return (x, y, z).GetHashCode(); }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public class Object
    {
        private static int dernierId;
        private readonly int id = ++dernierId;
        internal bool detruit;

        public virtual string name { get; set; }

        public int GetInstanceID() { return id; }

        public static void Destroy(Object objet)
        {
            if (objet is Component composant)
                composant.gameObject.composants.Remove(composant);
            else if (objet is GameObject go)
            {
                GameObject.scene.Remove(go);
                go.composants.ForEach(c => c.detruit = true);
            }
            if (objet != null)
                objet.detruit = true;
        }

        // Les objets vivants de ce type, ou d'un type dérivé.
        public static Object[] FindObjectsByType(Type type, FindObjectsSortMode sortMode)
        {
            return GameObject.scene.SelectMany(go => go.composants).Where(type.IsInstanceOfType).ToArray();
        }

        // Comme dans Unity, un objet détruit est égal à null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNul = (object)a == null || a.detruit, bNul = (object)b == null || b.detruit;
            return aNul || bNul ? aNul && bNul : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public override bool Equals(object autre) { return ReferenceEquals(this, autre); }
        public override int GetHashCode() { return id; }

        // Appelle la méthode sans paramètre de ce nom, publique ou non, déclarée sur le type ou plus haut.
        internal static void Appeler(object cible, string methode)
        {
            for (Type t = cible.GetType(); t != null; t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(methode, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    m.Invoke(cible, null);
                    return;
                }
            }
        }
    }

    public class GameObject : Object
    {
        // La scène : les objets vivants, dans l'ordre de leur création.
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal readonly List<Component> composants = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        // Un prefab ou un objet d'inventaire n'est pas dans la scène.
        internal GameObject(string name, bool dansLaScene)
        {
            this.name = name;
            AddComponent(typeof(Transform));
            if (dansLaScene)
                scene.Add(this);
        }

        public Transform transform => (Transform)composants[0];

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            Component composant = Ajouter(type);
            Appeler(composant, "Awake");
            return composant;
        }

        // Le composant, sans son Awake.
        internal Component Ajouter(Type type)
        {
            var composant = (Component)Activator.CreateInstance(type);
            composant.gameObject = this;
            composants.Add(composant);
            return composant;
        }

        public T GetComponent<T>() { return composants.OfType<T>().FirstOrDefault(); }

        public Component GetComponent(Type type) { return composants.FirstOrDefault(type.IsInstanceOfType); }

        // Ici un objet n'a pas d'enfants : ce sont ses propres composants.
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return composants.OfType<T>().ToArray(); }

        // Une image : l'Update de chaque comportement vivant.
        internal static void Image()
        {
            foreach (Object comportement in FindObjectsByType(typeof(MonoBehaviour), FindObjectsSortMode.None))
                if (comportement != null)
                    Appeler(comportement, "Update");
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
    }

    public class Transform : Component
    {
        public Vector3 position;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour { }

    public static class Time
    {
        public static float time { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random tirage = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) { return tirage.Next(minInclusive, maxExclusive); }
    }
}
