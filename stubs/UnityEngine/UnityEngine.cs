// Stand-in for the Unity engine: not the engine, and no renderer. It holds only the members the
// launcher and patcher call, so their code can build and run outside Unity. GUI calls record the
// texts a frame draws, GUI.Button returns true once for a click queued on its text, Debug writes
// to the console, and EngineLoop does the host's part: it runs Awake, Start, Update, FixedUpdate
// and OnGUI on the live components while Time advances.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public static Object FindObjectOfType(Type type)
        {
            return EngineLoop.Components.Find(type.IsInstanceOfType);
        }

        public static void DontDestroyOnLoad(Object target) { }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    public class MonoBehaviour : Component
    {
        /// <summary>Runs the routine one step each frame after Update, as Unity does.</summary>
        public object StartCoroutine(IEnumerator routine)
        {
            EngineLoop.Routines.Add(routine);
            return routine;
        }
    }

    public sealed class GameObject : Object
    {
        public string name;

        public GameObject(string name)
        {
            this.name = name;
        }

        /// <summary>Creates the component and runs its Awake at once.</summary>
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            EngineLoop.Components.Add(component);
            EngineLoop.Call(component, "Awake");
            return component;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ContextMenu : Attribute
    {
        public ContextMenu(string itemName) { }
    }

    public class GUIStyle
    {
        public string name = string.Empty;
    }

    /// <summary>Blank skin: every style asked for exists and is plain.</summary>
    public class GUISkin
    {
        private readonly Dictionary<string, GUIStyle> styles = new Dictionary<string, GUIStyle>();

        public GUIStyle GetStyle(string styleName)
        {
            GUIStyle style;
            if (!styles.TryGetValue(styleName, out style))
            {
                style = new GUIStyle { name = styleName };
                styles.Add(styleName, style);
            }
            return style;
        }

        public GUIStyle FindStyle(string styleName)
        {
            return GetStyle(styleName);
        }
    }

    public class Texture
    {
        public int width;
        public int height;
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height)
        {
            this.width = width;
            this.height = height;
        }
    }

    public struct Vector2
    {
        public float x;
        public float y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max)
        {
            return value < min ? min : (value > max ? max : value);
        }
    }

    /// <summary>Advanced by EngineLoop.RunFrame.</summary>
    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    /// <summary>The launcher's window size.</summary>
    public static class Screen
    {
        public static int width { get { return 1000; } }
        public static int height { get { return 720; } }
    }

    public static class Application
    {
        public static bool isEditor { get { return false; } }
        public static bool isPlaying { get { return true; } }
        public static string dataPath { get { return Environment.CurrentDirectory + "/Data"; } }
        public static string persistentDataPath { get { return Environment.CurrentDirectory; } }

        /// <summary>True once Quit was asked for; the host ends its loop on it.</summary>
        public static bool IsQuitRequested { get; private set; }

        public static void Quit()
        {
            IsQuitRequested = true;
        }

        public static void OpenURL(string url)
        {
            Console.WriteLine("OpenURL: " + url);
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine(message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("Error: " + message);
        }

        public static void LogException(Exception exception)
        {
            Console.WriteLine("Exception: " + exception);
        }
    }

    public sealed class WaitForSeconds
    {
        public WaitForSeconds(float seconds) { }
    }

    public sealed class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly List<string> clicks = new List<string>();

        public static GUISkin skin;

        /// <summary>The texts drawn since the frame's OnGUI pass began, in order.</summary>
        public static List<string> DrawnTexts { get; } = new List<string>();

        /// <summary>The stand-in's mouse: the next button drawn with this text reports a click.</summary>
        public static void QueueClick(string buttonText)
        {
            clicks.Add(buttonText);
        }

        internal static void ClearClicks()
        {
            clicks.Clear();
        }

        internal static void Record(string text)
        {
            if (!string.IsNullOrEmpty(text))
            {
                DrawnTexts.Add(text);
            }
        }

        public static void Box(Rect position, string text) { Record(text); }
        public static void Box(Rect position, string text, GUIStyle style) { Record(text); }
        public static void Label(Rect position, string text) { Record(text); }
        public static void Label(Rect position, string text, GUIStyle style) { Record(text); }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { }

        public static bool Button(Rect position, string text)
        {
            Record(text);
            return clicks.Remove(text);
        }

        public static bool Button(Rect position, string text, GUIStyle style)
        {
            return Button(position, text);
        }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text)
        {
            Record(text);
            func(id);
            return clientRect;
        }
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect) { }
        public static void EndArea() { }
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(); }

        public static Vector2 BeginScrollView(Vector2 scrollPosition, bool alwaysShowHorizontal, bool alwaysShowVertical, params GUILayoutOption[] options)
        {
            return scrollPosition;
        }

        public static void EndScrollView() { }

        public static string TextArea(string text)
        {
            GUI.Record(text);
            return text;
        }
    }

    /// <summary>
    /// The host's player loop: each frame it runs Start on new components, then Update,
    /// FixedUpdate and OnGUI on every live component, with Time advanced by the frame's time.
    /// A throwing callback is logged and the frame goes on, as in the engine.
    /// </summary>
    public static class EngineLoop
    {
        internal static readonly List<Component> Components = new List<Component>();
        internal static readonly List<IEnumerator> Routines = new List<IEnumerator>();
        private static readonly HashSet<Component> started = new HashSet<Component>();

        public static void RunFrame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            // A component added during a Start joins this frame, as in the engine.
            Component[] components;
            do
            {
                components = Components.ToArray();
                foreach (var component in components)
                {
                    if (started.Add(component))
                    {
                        Call(component, "Start");
                    }
                }
            }
            while (components.Length < Components.Count);
            foreach (var component in components)
            {
                Call(component, "Update");
            }
            Routines.RemoveAll(routine => !routine.MoveNext());
            foreach (var component in components)
            {
                Call(component, "FixedUpdate");
            }
            GUI.DrawnTexts.Clear();
            foreach (var component in components)
            {
                Call(component, "OnGUI");
            }
            // A click that no button took this frame is gone.
            GUI.ClearClicks();
        }

        internal static void Call(Component component, string methodName)
        {
            MethodInfo method = component.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (method == null)
            {
                return;
            }
            try
            {
                method.Invoke(component, null);
            }
            catch (TargetInvocationException ex)
            {
                Debug.LogException(ex.InnerException);
            }
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name;
    }

    public static class SceneManager
    {
        private static Scene active = new Scene { name = "Launcher" };

        public static Scene GetActiveScene()
        {
            return active;
        }

        public static void LoadScene(string sceneName)
        {
            active = new Scene { name = sceneName };
        }
    }
}
