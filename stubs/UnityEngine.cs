// Stand-in for the Unity engine: a plain, single-threaded model of the objects, components, frames,
// coroutines, audio, asset bundles and scene events that the plugin uses, so its code can run here.
// Engine.Run plays frames and SceneManager.LoadScene raises sceneLoaded; both are the host's part.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Clones the object, its children and its components' field values into a live object
        // named "<name>(Clone)", then runs Awake on the clone's behaviours.
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a GameObject original works here, because other types fail this cast. Unity
            // also accepts a component and returns the matching component on the clone.
            GameObject clone = Clone((GameObject)(Object)original, null);
            clone.name = original.name + "(Clone)";
            clone.transform.position = position;
            clone.transform.rotation = rotation;
            clone.Activate();
            return (T)(Object)clone;
        }

        private static GameObject Clone(GameObject original, Transform parent)
        {
            var clone = new GameObject(original.name, false);
            clone.transform.localScale = original.transform.localScale;
            clone.transform.SetParent(parent, false);
            foreach (Component component in original.components.Skip(1))
                clone.Attach((Component)component.MemberwiseClone());
            foreach (Transform child in original.transform.children)
                Clone(child.gameObject, clone.transform);
            return clone;
        }

        // Runs OnDestroy on the object's and its children's behaviours and takes them out of Find.
        public static void Destroy(Object obj)
        {
            var gameObject = (GameObject)obj;
            // Destruction is immediate here, while Unity waits until the end of the frame. The
            // object also keeps its components and, with no null overload, never compares equal to
            // null as a destroyed Unity object does.
            if (!GameObject.live.Remove(gameObject))
                return;
            foreach (Transform child in gameObject.transform.children.ToList())
                Destroy(child.gameObject);
            foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>())
            {
                behaviour.Send("OnDestroy");
                Engine.coroutines.RemoveAll(c => c.owner == behaviour);
            }
            gameObject.transform.SetParent(null, false);
        }

        public override string ToString() => name;
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, true) { }

        // An object made by a bundle is inert: no Awake runs until Instantiate clones it.
        internal GameObject(string name, bool isLive)
        {
            this.name = name;
            Attach(new Transform());
            if (isLive)
                Activate();
        }

        public Transform transform => (Transform)components[0];

        internal void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        internal void Activate()
        {
            live.Add(this);
            foreach (Transform child in transform.children)
                child.gameObject.Activate();
            foreach (MonoBehaviour behaviour in components.OfType<MonoBehaviour>().ToList())
                behaviour.Send("Awake");
        }

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            Attach(component);
            if (live.Contains(this) && component is MonoBehaviour behaviour)
                behaviour.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>() =>
            GetComponent<T>() ?? transform.children.Select(c => c.gameObject.GetComponentInChildren<T>())
                .FirstOrDefault(c => c != null);

        public static GameObject Find(string name) => live.FirstOrDefault(o => o.name == name);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component { }

    public class MonoBehaviour : Behaviour
    {
        // Calls a message method such as Awake, Update or OnDestroy, private ones too.
        internal void Send(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(this, null);

        // Runs the routine at once up to its first yield, as Unity does.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine { owner = this, routine = routine };
            Engine.coroutines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Engine.coroutines.Remove(routine);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 position;
        public Quaternion rotation;
        public Vector3 localScale = new Vector3(1f, 1f, 1f);

        public Transform Find(string name) => children.FirstOrDefault(c => c.name == name);

        /// <summary>
        /// worldPositionStays is ignored and position stays as given, while Unity keeps the world
        /// position when it is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }
    }

    public struct Quaternion
    {
        public Vector3 eulerAngles;

        public static Quaternion Euler(float x, float y, float z) =>
            new Quaternion { eulerAngles = new Vector3(x, y, z) };
    }

    public static class Mathf
    {
        public static float Lerp(float a, float b, float t) => a + (b - a) * Math.Clamp(t, 0f, 1f);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Random
    {
        private static readonly System.Random random = new System.Random();

        public static int Range(int minInclusive, int maxExclusive) => random.Next(minInclusive, maxExclusive);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    public class Coroutine
    {
        internal MonoBehaviour owner;
        internal IEnumerator routine;
        internal float resumeAt;

        // Steps the routine to its next yield; a WaitForSeconds sets when it resumes.
        internal void Resume()
        {
            if (!routine.MoveNext())
                Engine.coroutines.Remove(this);
            else
                resumeAt = Time.time + (routine.Current is WaitForSeconds wait ? wait.seconds : 0f);
        }
    }

    // The host's frame loop: each frame advances the clock, calls every live behaviour's Update,
    // then resumes the coroutines whose wait has passed.
    public static class Engine
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();

        public static void Run(float seconds, float deltaTime = 0.05f)
        {
            for (float elapsed = 0f; elapsed < seconds - 0.0001f; elapsed += deltaTime)
            {
                Time.deltaTime = deltaTime;
                Time.time += deltaTime;
                foreach (GameObject gameObject in GameObject.live.ToList())
                    foreach (MonoBehaviour behaviour in gameObject.components.OfType<MonoBehaviour>().ToList())
                        behaviour.Send("Update");
                foreach (Coroutine coroutine in coroutines.Where(c => c.resumeAt <= Time.time + 0.0001f).ToList())
                    if (coroutines.Contains(coroutine))
                        coroutine.Resume();
            }
        }
    }

    public class AudioClip : Object { }

    // Prints each play: which clip, on which object, at what pitch.
    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float pitch = 1f;
        public bool playOnAwake = true;
        public float spatialBlend;

        public void Play() => Print(clip);
        /// <summary>
        /// Stop does nothing here and playOnAwake is never acted on. Unity halts the playing clip
        /// on Stop and plays the clip on awake.
        /// </summary>
        public void Stop() { }
        public void PlayOneShot(AudioClip oneShot) => Print(oneShot);

        private void Print(AudioClip played) =>
            Console.WriteLine($"[Audio {Time.time:0.00} s] {played} plays on {name} at pitch {pitch}");
    }

    // A bundle is a JSON file: each asset's name maps to its description. A clip needs none; a
    // prefab gives its "name", its "components" (type name to field values) and its "children".
    public class AssetBundle : Object
    {
        private static readonly List<AssetBundle> loaded = new List<AssetBundle>();
        private JsonElement assets;

        public static AssetBundle LoadFromFile(string path)
        {
            if (!File.Exists(path))
                return null;
            var bundle = new AssetBundle { name = Path.GetFileName(path), assets = JsonDocument.Parse(File.ReadAllText(path)).RootElement };
            loaded.Add(bundle);
            return bundle;
        }

        public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles() => loaded.ToList();

        /// <summary>
        /// Each call builds a new object, whereas Unity returns the same loaded asset for the same
        /// name.
        /// </summary>
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.TryGetProperty(name, out JsonElement asset))
                return null;
            if (typeof(T) == typeof(AudioClip))
                return (T)(Object)new AudioClip { name = name };
            return (T)(Object)Build(asset, null);
        }

        private static GameObject Build(JsonElement asset, Transform parent)
        {
            var gameObject = new GameObject(asset.GetProperty("name").GetString(), false);
            gameObject.transform.SetParent(parent, false);
            if (asset.TryGetProperty("components", out JsonElement components))
                foreach (JsonProperty component in components.EnumerateObject())
                {
                    Type type = typeof(AssetBundle).Assembly.GetType(component.Name);
                    var instance = (Component)Activator.CreateInstance(type);
                    foreach (JsonProperty field in component.Value.EnumerateObject())
                    {
                        FieldInfo info = type.GetField(field.Name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                        info.SetValue(instance, field.Value.Deserialize(info.FieldType));
                    }
                    gameObject.Attach(instance);
                }
            if (asset.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray())
                    Build(child, gameObject.transform);
            return gameObject;
        }

        /// <summary>
        /// The argument is ignored here, while Unity destroys the bundle's loaded assets when it is
        /// true.
        /// </summary>
        public void Unload(bool unloadAllLoadedObjects) => loaded.Remove(this);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public enum LoadSceneMode { Single, Additive }

    public static class SceneManager
    {
        public static event Action<Scene, LoadSceneMode> sceneLoaded;

        /// <summary>
        /// The event fires at once and no object is destroyed, while Unity loads the scene on the
        /// next frame and destroys the previous scene's objects.
        /// </summary>
        public static void LoadScene(string sceneName) =>
            sceneLoaded?.Invoke(new Scene { name = sceneName }, LoadSceneMode.Single);
    }
}
