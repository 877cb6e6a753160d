// Stand-in for the Unity engine (UnityEngine and its UI, Audio, Networking and SceneManagement namespaces)
// and TextMesh Pro (TMPro): objects and components, coroutines, a frame loop that the host drives with
// Engine.Frame, keys and the mouse that the host sets, an immediate-mode GUI that records what it draws,
// scenes, audio clips read from files and the UI types that the shop plugin sets. Nothing is rendered.

using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new();

        public Object() => Live.Add(this);

        public string name { get; set; } = "";

        public static void Destroy(Object obj)
        {
            // Destroys at once; Unity waits until the end of the current frame.
            if (!Live.Remove(obj)) return;
            if (obj is GameObject gameObject)
                foreach (var component in gameObject.Components.ToArray())
                    Destroy(component);
            else if (obj is Component component)
            {
                component.gameObject.Components.Remove(component);
                Engine.Call(component, "OnDestroy");
            }
        }

        public static void Destroy(Object obj, float t) => Engine.Destroys.Add((Time.time + t, obj));

        public static void DontDestroyOnLoad(Object target) =>
            ((target as Component)?.gameObject ?? (GameObject)target).Kept = true;

        /// <summary>
        /// Every live object of the type, assets included; Unity's FindObjectsByType does not
        /// return assets.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => Live.OfType<T>().ToArray();
    }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool Kept;

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }

        // Kept across scene loads: marked so, or under a parent that is.
        internal bool KeptOnLoad => Kept || transform.parent != null && transform.parent.gameObject.KeptOnLoad;

        public T AddComponent<T>() where T : Component, new()
        {
            // The component's name is copied once here, whereas in Unity it always reads the
            // GameObject's current name.
            var component = new T { gameObject = this, name = name };
            Components.Add(component);
            // Unity calls Awake here too, but this stub never calls Start, OnEnable or Update,
            // which Unity does.
            Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : Component => Components.OfType<T>().FirstOrDefault()!;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; } = null!;
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() where T : Component => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Transform? parent { get; private set; }
        public void SetParent(Transform p) => parent = p;
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// True while the component is alive; Unity also requires it to be enabled and its
        /// GameObject active.
        /// </summary>
        public bool isActiveAndEnabled => Live.Contains(this);
    }

    public class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            // As in the engine, the routine runs at once up to its first yield.
            if (coroutine.Resume()) Engine.Coroutines.Add(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Engine.Coroutines.Remove(routine);
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour Owner;
        private readonly Stack<IEnumerator> _routines = new();
        private object? _waitingFor;
        private float _resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            Owner = owner;
            _routines.Push(routine);
        }

        private bool Due => _waitingFor switch
        {
            WaitForSeconds => Time.time >= _resumeAt,
            AsyncOperation operation => operation.isDone,
            _ => true
        };

        // Runs to the next wait that is not yet over; false once the routine has ended.
        internal bool Resume()
        {
            while (_routines.Count > 0)
            {
                if (!Due) return true;
                _waitingFor = null;
                var routine = _routines.Peek();
                if (!routine.MoveNext())
                {
                    _routines.Pop();
                    continue;
                }

                switch (routine.Current)
                {
                    case IEnumerator nested:
                        _routines.Push(nested);
                        continue;
                    case WaitForSeconds wait:
                        _resumeAt = Time.time + wait.Seconds;
                        break;
                }

                _waitingFor = routine.Current;
                return true;
            }

            return false;
        }
    }

    public class WaitForSeconds
    {
        internal readonly float Seconds;
        public WaitForSeconds(float seconds) => Seconds = seconds;
    }

    public class AsyncOperation
    {
        public bool isDone { get; internal set; }
    }

    // The player loop, driven by the host: one call is one frame.
    public static class Engine
    {
        internal static readonly List<Coroutine> Coroutines = new();
        internal static readonly List<(float at, Object obj)> Destroys = new();

        public static void Frame(float seconds)
        {
            Time.time += seconds;
            foreach (var coroutine in Coroutines.ToArray())
                if (Coroutines.Contains(coroutine) && !(Object.Live.Contains(coroutine.Owner) && coroutine.Resume()))
                    Coroutines.Remove(coroutine);
            foreach (var due in Destroys.Where(d => d.at <= Time.time).ToArray())
            {
                Destroys.Remove(due);
                Object.Destroy(due.obj);
            }

            // OnGUI runs once per frame here; Unity calls it several times per frame, once per GUI
            // event such as layout, repaint and input.
            GUI.Pass(Object.Live.OfType<MonoBehaviour>().ToArray());
        }

        internal static void Call(object target, string method) =>
            target.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)
                ?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, null, null);
    }

    public static class Time
    {
        /// <summary>
        /// Moves only when the host calls Engine.Frame, by the seconds it passes; Unity advances it
        /// with real frame time.
        /// </summary>
        public static float time { get; internal set; }
    }

    public static class Input
    {
        // Host side: the keys the player holds, a pending click (screen point, top left origin) and the
        // mouse wheel turned over the shop (pixels); the click and the wheel last one GUI pass.
        public static readonly HashSet<KeyCode> Held = new();
        public static Vector2? Click;
        public static float Wheel;

        public static bool GetKey(KeyCode key) => Held.Contains(key);
    }

    public enum KeyCode
    {
        None,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        PageUp, PageDown,
        LeftAlt, RightAlt, LeftControl, RightControl, LeftShift, RightShift
    }

    public static class GUI
    {
        public class Control
        {
            internal Control(string kind, string text, Rect rect, GUIStyle? style)
            {
                Kind = kind;
                Text = text;
                Rect = rect;
                Style = style;
            }

            public string Kind { get; }
            public string Text { get; }
            public Rect Rect { get; }
            public GUIStyle? Style { get; }
        }

        // What the last GUI pass drew, on screen and visible, for the host to read.
        public static readonly List<Control> Drawn = new();
        private static Vector2 _offset;
        private static Rect? _clip;

        public static GUISkin skin { get; } = new();

        internal static void Pass(IEnumerable<MonoBehaviour> behaviours)
        {
            Drawn.Clear();
            foreach (var behaviour in behaviours) Engine.Call(behaviour, "OnGUI");
            Input.Click = null;
            Input.Wheel = 0;
        }

        private static Control? Draw(string kind, Rect position, string text, GUIStyle? style)
        {
            var shown = new Rect(position.x + _offset.x, position.y + _offset.y, position.width, position.height);
            // Only controls wholly outside the scroll view are dropped; Unity clips partly visible
            // ones to the view.
            if (_clip is { } view && !view.Overlaps(shown)) return null;
            var control = new Control(kind, text, shown, style);
            Drawn.Add(control);
            return control;
        }

        public static void Box(Rect position, string text) => Draw("Box", position, text, null);
        public static void Label(Rect position, string text) => Draw("Label", position, text, skin.label);
        public static void DrawTexture(Rect position, Texture image) => Draw("Texture", position, image.name, null);
        public static bool Button(Rect position, string text) => Button(position, text, skin.button);

        public static bool Button(Rect position, string text, GUIStyle? style)
        {
            var control = Draw("Button", position, text, style ?? skin.button);
            // A button fires on a pending click inside it, and the first button hit takes the
            // click; Unity's button fires on the mouse release.
            if (control == null || Input.Click is not { } click || !control.Rect.Contains(click) ||
                _clip is { } view && !view.Contains(click))
                return false;
            Input.Click = null;
            return true;
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            // The wheel adds to the vertical scroll; Unity also draws scrollbars, which this stub
            // does not.
            scrollPosition = new Vector2(
                Mathf.Clamp(scrollPosition.x, 0, Math.Max(0, viewRect.width - position.width)),
                Mathf.Clamp(scrollPosition.y + Input.Wheel, 0, Math.Max(0, viewRect.height - position.height)));
            Input.Wheel = 0;
            _clip = position;
            _offset = new Vector2(position.x - scrollPosition.x, position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            _clip = null;
            _offset = Vector2.zero;
        }
    }

    public class GUISkin
    {
        public GUIStyle button { get; } = new() { normal = { textColor = new Color(.9f, .9f, .9f) } };
        public GUIStyle label { get; } = new() { normal = { textColor = new Color(.9f, .9f, .9f) } };
    }

    public class GUIStyle
    {
        public GUIStyle()
        {
        }

        public GUIStyle(GUIStyle other)
        {
            normal = new GUIStyleState(other.normal);
            hover = new GUIStyleState(other.hover);
            active = new GUIStyleState(other.active);
            alignment = other.alignment;
        }

        public GUIStyleState normal { get; } = new();
        public GUIStyleState hover { get; } = new();
        public GUIStyleState active { get; } = new();
        public TextAnchor alignment { get; set; }
    }

    public class GUIStyleState
    {
        public GUIStyleState()
        {
        }

        internal GUIStyleState(GUIStyleState other)
        {
            textColor = other.textColor;
            background = other.background;
        }

        public Color textColor { get; set; }
        public Texture2D? background { get; set; }
    }

    public enum TextAnchor
    {
        UpperLeft,
        UpperCenter
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080; Unity reports the actual window size.
        /// </summary>
        public static int width { get; } = 1920;
        public static int height { get; } = 1080;
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public enum CursorLockMode
    {
        None,
        Locked
    }

    public enum FindObjectsSortMode
    {
        None
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int FloorToInt(float f) => (int)Math.Floor(f);
        public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    }

    public static class Random
    {
        private static readonly System.Random Generator = new();

        // The upper bound is excluded; an empty range gives its lower bound.
        public static int Range(int minInclusive, int maxExclusive) =>
            minInclusive >= maxExclusive ? minInclusive : Generator.Next(minInclusive, maxExclusive);
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f);
        public static Color yellow => new(1f, 235f / 255f, 4f / 255f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 zero => new(0, 0);
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public bool Contains(Vector2 point) => point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;

        public bool Overlaps(Rect other) =>
            other.x < x + width && other.x + other.width > x && other.y < y + height && other.y + other.height > y;
    }

    public class Texture : Object
    {
    }

    public class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) => _pixels = new Color[width * height];

        public void SetPixels(Color[] colors) => _pixels = colors.ToArray();

        public void Apply()
        {
            // Uploads the pixels to the graphics card; nothing is rendered here.
        }
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay
    }

    public class RectTransform : Component
    {
        public Vector2 sizeDelta { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
    }

    public class AudioClip : Object
    {
    }

    public enum AudioType
    {
        OGGVORBIS,
        WAV
    }

    public enum AudioRolloffMode
    {
        Linear
    }

    public class AudioSource : Behaviour
    {
        public AudioClip? clip { get; set; }
        public bool loop { get; set; }
        public bool playOnAwake { get; set; }
        public float spatialBlend { get; set; }
        public float dopplerLevel { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; }
        public float maxDistance { get; set; }
        public bool ignoreListenerPause { get; set; }
        public bool bypassEffects { get; set; }
        public bool bypassListenerEffects { get; set; }
        public bool bypassReverbZones { get; set; }
        public Audio.AudioMixerGroup? outputAudioMixerGroup { get; set; }
        public float volume { get; set; } = 1f;

        public void Play()
        {
            Console.WriteLine($"Playing {clip?.name} at volume {volume.ToString(CultureInfo.InvariantCulture)}");
        }
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}

namespace UnityEngine.UI
{
    public class CanvasScaler : Behaviour
    {
    }

    public class GraphicRaycaster : Behaviour
    {
    }
}

namespace UnityEngine.Networking
{
    public class UnityWebRequest : IDisposable
    {
        public enum Result
        {
            Success,
            ConnectionError
        }

        internal byte[]? Data;

        public UnityWebRequest(string url) => this.url = url;

        public string url { get; }
        public Result result { get; private set; }
        public string? error { get; private set; }

        // Only file URLs are served here: the file is read at once.
        public AsyncOperation SendWebRequest()
        {
            try
            {
                Data = File.ReadAllBytes(new Uri(url).LocalPath);
                result = Result.Success;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                result = Result.ConnectionError;
                error = ex.Message;
            }

            return new AsyncOperation { isDone = true };
        }

        public void Dispose() => Data = null;
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType) => new(uri);
    }

    public static class DownloadHandlerAudioClip
    {
        // A clip named after the file when the bytes are a WAV or an Ogg stream, else null.
        public static AudioClip? GetContent(UnityWebRequest www)
        {
            var magic = www.Data is { Length: >= 4 } data ? Encoding.ASCII.GetString(data, 0, 4) : "";
            return magic is "RIFF" or "OggS"
                ? new AudioClip { name = Path.GetFileNameWithoutExtension(new Uri(www.url).LocalPath) }
                : null;
        }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        public string name { get; internal set; }
    }

    public static class SceneManager
    {
        private static Scene _active;

        public static event Action<Scene, Scene>? activeSceneChanged;

        public static void LoadScene(string sceneName)
        {
            // Loads at once; Unity finishes a LoadScene in the next frame.
            foreach (var gameObject in Object.Live.OfType<GameObject>().Where(g => !g.KeptOnLoad).ToArray())
                Object.Destroy(gameObject);
            var old = _active;
            _active = new Scene { name = sceneName };
            activeSceneChanged?.Invoke(old, _active);
        }
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_FontAsset : Object
    {
        public FaceInfo faceInfo { get; set; }
    }

    public struct FaceInfo
    {
        public string familyName { get; set; }
    }

    public class TextMeshProUGUI : MonoBehaviour
    {
        public string text { get; set; } = "";
        public float fontSize { get; set; }
        public TextAlignmentOptions alignment { get; set; }
        public Color color { get; set; }
        public bool raycastTarget { get; set; } = true;
        public TextWrappingModes textWrappingMode { get; set; }
        public FontStyles fontStyle { get; set; }
        public TMP_FontAsset? font { get; set; }

        // A UI text comes with its RectTransform.
        protected void Awake() => gameObject.AddComponent<RectTransform>();
    }

    public enum TextAlignmentOptions
    {
        Center
    }

    public enum TextWrappingModes
    {
        Normal
    }

    public enum FontStyles
    {
        Bold
    }
}
