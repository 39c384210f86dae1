// Stand-in for Unity's runtime services (Time, coroutines, Resources, Application, Debug, scenes), with the one entry that is not Unity's own: PlayerLoop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
        public static int frameCount { get; internal set; }
        public static int renderedFrameCount => frameCount;
        public static float timeSinceLevelLoad => time - PlayerLoop.levelLoadTime;
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction { }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour owner;
        private readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        private float resumeAt;
        private Coroutine waitingFor;
        internal bool endOfFrame;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }

        // Runs the routine to its next yield; nested enumerators run inside it.
        internal void Step()
        {
            endOfFrame = false;
            while (!done)
            {
                if (owner == null) { done = true; return; }
                IEnumerator top = stack.Peek();
                bool more;
                // As in Unity, an exception ends the coroutine and is logged; the player loop goes on.
                try { more = top.MoveNext(); }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    done = true;
                    return;
                }
                if (!more)
                {
                    stack.Pop();
                    if (stack.Count == 0) done = true;
                    continue;
                }
                switch (top.Current)
                {
                    case IEnumerator nested:
                        stack.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        resumeAt = Time.time + wait.seconds;
                        return;
                    case WaitForEndOfFrame _:
                        endOfFrame = true;
                        return;
                    case Coroutine other:
                        waitingFor = other;
                        return;
                    default:
                        return;
                }
            }
        }

        /// <summary>
        /// A coroutine waits while its GameObject is inactive and resumes if it is reactivated;
        /// Unity stops every coroutine of a behaviour when its GameObject is deactivated.
        /// </summary>
        internal bool Ready => !done && Time.time >= resumeAt && (waitingFor == null || waitingFor.done)
            && owner != null && owner.gameObject.activeInHierarchy;
    }

    /// <summary>
    /// Not Unity's own: the one entry that plays Unity's part here. It runs frames of the player loop at a fixed step of
    /// stand-in time and loads scenes; host/ and the tests drive Unity through it.
    /// </summary>
    public static class PlayerLoop
    {
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static float levelLoadTime;
        public static float FrameStep { get; set; } = 1f / 60f;

        // One frame: Start for new behaviours, FixedUpdate (one physics step a frame), Update, coroutines, LateUpdate, then end-of-frame coroutines.
        public static void Frame()
        {
            Time.frameCount++;
            Time.deltaTime = FrameStep;
            Time.time += FrameStep;
            MonoBehaviour[] running = Object.live.OfType<MonoBehaviour>()
                .Where(b => b.enabled && b.awoken && b.gameObject.activeInHierarchy).ToArray();
            foreach (MonoBehaviour b in running.Where(b => !b.started))
            {
                b.started = true;
                Component.SendMessage(b, "Start");
            }
            foreach (MonoBehaviour b in running.Where(b => b)) Component.SendMessage(b, "FixedUpdate");
            foreach (MonoBehaviour b in running.Where(b => b)) Component.SendMessage(b, "Update");
            foreach (Coroutine co in coroutines.ToArray())
                if (!co.endOfFrame && co.Ready) co.Step();
            foreach (MonoBehaviour b in running.Where(b => b)) Component.SendMessage(b, "LateUpdate");
            foreach (Coroutine co in coroutines.ToArray())
                if (co.endOfFrame && co.Ready) co.Step();
            coroutines.RemoveAll(c => c.done);
        }

        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameStep);
            for (int i = 0; i < frames; i++) Frame();
        }

        // Destroys the scene's objects but those kept with DontDestroyOnLoad, makes the new scene's own objects
        // (loadObjects, when given), then raises SceneManager.sceneLoaded: Unity's handlers see the loaded scene.
        public static Scene LoadScene(string name, Action loadObjects = null)
        {
            foreach (GameObject go in Object.live.OfType<GameObject>()
                         .Where(g => g.transform.parent == null && !g.dontDestroyOnLoad).ToArray())
                Object.Destroy(go);
            var scene = new Scene(name, SceneManager.GetActiveScene().handle + 1);
            SceneManager.activeScene = scene;
            levelLoadTime = Time.time;
            loadObjects?.Invoke();
            SceneManager.RaiseSceneLoaded(scene, LoadSceneMode.Single);
            return scene;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.live.OfType<T>().ToArray();

        // A loaded object named after the resource's file name; null when none is loaded.
        public static T GetBuiltinResource<T>(string path) where T : Object =>
            Object.live.OfType<T>().FirstOrDefault(o => o.name == System.IO.Path.GetFileNameWithoutExtension(path));
    }

    public static class Application
    {
        public static bool isBatchMode { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static string version { get; set; } = "";
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Warnings and errors are written to standard output as plain text, just as Log is, with
        /// no severity marker or stack trace; Unity's console keeps them apart by type.
        /// </summary>
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogException(Exception exception) => Console.WriteLine(exception);
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Made with new, and no Awake or OnEnable is sent; Unity's CreateInstance calls both on
        /// the new object.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// The velocity is only stored, and nothing here moves the transform by it, as Unity's
        /// physics would on each step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Moves the transform at once; Unity's MovePosition takes effect during the next physics
        /// step.
        /// </summary>
        public void MovePosition(Vector3 position) => transform.position = position;
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal Scene(string name, int handle) { this.name = name; this.handle = handle; }
        public string name { get; }
        public int handle { get; }
        public override string ToString() => name ?? "";
    }

    public static class SceneManager
    {
        internal static Scene activeScene = new Scene("", 0);
        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => activeScene;
        internal static void RaiseSceneLoaded(Scene scene, LoadSceneMode mode) => sceneLoaded?.Invoke(scene, mode);
    }
}
