// Stand-in for the Unity engine (not the real one): the frame loop, time, logging, coroutines and scenes.
// A host program drives it by calling EngineLoop.Frame(deltaTime) once a frame.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public static class EngineLoop
    {
        internal static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        internal static readonly List<KeyValuePair<Object, float>> s_pendingDestroy = new List<KeyValuePair<Object, float>>();

        // Runs one frame: Start, Update, coroutines, LateUpdate, then due destroys.
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            Time.realtimeSinceStartupAsDouble += deltaTime;
            Time.frameCount++;
            foreach (MonoBehaviour mb in Live())
                if (!mb.m_started) { mb.m_started = true; mb.CallMagic("Start"); }
            foreach (MonoBehaviour mb in Live()) mb.CallMagic("Update");
            foreach (Coroutine c in s_coroutines.ToArray()) if (!c.m_done) c.Step();
            s_coroutines.RemoveAll(c => c.m_done);
            foreach (MonoBehaviour mb in Live()) mb.CallMagic("LateUpdate");
            foreach (KeyValuePair<Object, float> p in s_pendingDestroy.ToArray())
            {
                if (p.Value > Time.time) continue;
                s_pendingDestroy.Remove(p);
                Object.DestroyNow(p.Key);
            }
        }

        static List<MonoBehaviour> Live()
        {
            List<MonoBehaviour> l = new List<MonoBehaviour>();
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb.m_destroyed && mb.m_awoken && mb.isActiveAndEnabled) l.Add(mb);
            return l;
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledTime { get; internal set; }
        public static double unscaledTimeAsDouble => unscaledTime;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static int frameCount { get; internal set; }
        public static double realtimeSinceStartupAsDouble { get; internal set; }
    }

    public static class Debug
    {
        public static void Log(object message) => Write("", message);
        public static void LogWarning(object message) => Write("Warning: ", message);
        public static void LogError(object message) => Write("Error: ", message);
        /// <summary>
        /// The context argument is ignored and the exception goes to the console; Unity attaches it
        /// to the log entry so the editor can highlight that object.
        /// </summary>
        public static void LogException(Exception exception, Object context) => Write("Exception: ", exception);
        static void Write(string prefix, object message) => Console.WriteLine("[Unity] " + prefix + message);
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_seconds;
        public WaitForSeconds(float seconds) { m_seconds = seconds; }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour m_owner;
        readonly Stack<IEnumerator> m_stack = new Stack<IEnumerator>();
        internal bool m_done;
        float m_wakeAt;
        Coroutine m_waitFor;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_owner = owner;
            m_stack.Push(routine);
        }

        // Advances the routine to its next yield, unless it still waits.
        internal void Step()
        {
            // In this stub a coroutine ends only when its owner is destroyed; Unity also stops it
            // when the owner's GameObject is deactivated.
            if (m_done || m_owner.m_destroyed) { m_done = true; return; }
            if (Time.time < m_wakeAt || (m_waitFor != null && !m_waitFor.m_done)) return;
            m_waitFor = null;
            while (m_stack.Count > 0)
            {
                IEnumerator top = m_stack.Peek();
                if (!top.MoveNext()) { m_stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested) { m_stack.Push(nested); continue; }
                if (y is WaitForSeconds w) m_wakeAt = Time.time + w.m_seconds;
                else if (y is Coroutine c) m_waitFor = c;
                return;
            }
            m_done = true;
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Application
    {
        public static bool isFocused { get; set; } = true;
        /// <summary>
        /// This is a fixed string, unlike Unity, which reports the engine version.
        /// </summary>
        public static string unityVersion => "stand-in";
        public static string version => "1.0";
    }
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single = 0, Additive = 1 }

    public struct Scene
    {
        internal string m_name;
        internal bool m_loaded;
        public bool isLoaded => m_loaded;
    }

    public static class SceneManager
    {
        internal static Scene s_active = new Scene { m_name = "Init", m_loaded = false };
        internal static readonly Scene s_dontDestroy = new Scene { m_name = "DontDestroyOnLoad", m_loaded = true };

        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;

        public static Scene GetActiveScene() => s_active;

        // Host side: loads a scene by name, dropping the objects of the last one unless kept with DontDestroyOnLoad or marked DontSave.
        public static void LoadScene(string sceneName)
        {
            // Here the load happens at once: the old objects are destroyed and both events are
            // raised before this returns. Unity's LoadScene completes in the next frame.
            Scene old = s_active;
            foreach (Object o in Object.s_live.ToArray())
                if (o is GameObject g && g.transform != null && g.transform.parent == null && g.scene.m_name == old.m_name
                    && g.scene.m_name != s_dontDestroy.m_name && (g.hideFlags & HideFlags.DontSave) == 0)
                    Object.DestroyImmediate(g);
            if (old.m_loaded) sceneUnloaded?.Invoke(old);
            s_active = new Scene { m_name = sceneName, m_loaded = true };
            sceneLoaded?.Invoke(s_active, LoadSceneMode.Single);
        }
    }
}
