// Stand-in for the Unity engine's player loop (not Unity's code): the frame loop that runs the
// MonoBehaviour lifecycle in Unity's order, and the typed commands that replace window, mouse,
// keyboard and loudspeaker (see DESIGN.md, "The start").
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

namespace UnityEngine
{
    /// <summary>
    /// Drives the simulated game from typed lines. Start runs the [RuntimeInitializeOnLoadMethod]
    /// methods around loading build index 0. Each input command changes input or UI state and then
    /// runs one or more Frames, so time moves only when commands run frames, by the constant
    /// FrameTime each. Within a frame, behaviours are called in DefaultExecutionOrder, with ties in
    /// registration order, and only started, enabled behaviours get FixedUpdate, Update and
    /// LateUpdate. Destroys are queued and carried out near the end of the frame, before the
    /// one-frame input flags clear.
    /// </summary>
    public static class Player
    {
        public const float FrameTime = 1f / 60f;

        internal static readonly List<GameObject> GameObjects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<(Object obj, float time)> s_pendingDestroy = new List<(Object, float)>();
        private static readonly HashSet<Object> s_dying = new HashSet<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static List<(MethodInfo method, RuntimeInitializeLoadType type)> s_initializers;
        private static bool s_quitRequested, s_quitDone;

        public static bool QuitRequested => s_quitRequested;

        /// <summary>Adds a scene; its build index is the order of registration.</summary>
        public static void RegisterScene(string name, Action build) => SceneManager.s_registered.Add((name, build));

        /// <summary>Forgets scenes, objects, time, input, UI and audio, with no callbacks (for tests).</summary>
        public static void ResetAll()
        {
            foreach (GameObject go in GameObjects)
            {
                go._destroyed = true;
                foreach (Component c in go._components) c._destroyed = true;
            }
            GameObjects.Clear();
            s_behaviours.Clear();
            s_pendingDestroy.Clear();
            s_dying.Clear();
            Coroutine.s_running.Clear();
            s_quitRequested = s_quitDone = false;
            SceneManager.Reset();
            Time.Reset();
            Input.Reset();
            Cursor.Reset();
            Screen.Reset();
            PlayerPrefs.Reset();
            Resources.Reset();
            Guard(UIRuntime.Reset);
            Guard(AudioRuntime.Reset);
        }

        /// <summary>Runs the [RuntimeInitializeOnLoadMethod] methods and loads build index 0.</summary>
        public static void Start()
        {
            RunInitializers(RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad);
            if (SceneManager.s_registered.Count > 0) SceneManager.LoadNow(0, LoadSceneMode.Single);
            RunInitializers(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame of FrameTime, in the order of Unity's player loop.</summary>
        public static void Frame()
        {
            Time.Advance(FrameTime);
            SceneManager.LoadPending();
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (!mb._started && mb._enableCalled && !mb._destroyed)
                {
                    mb._started = true;
                    Call(mb, "Start");
                }
            while (Time.s_fixedTime + Time.fixedDeltaTime <= Time.s_time + 1e-5f)
            {
                Time.s_fixedTime += Time.fixedDeltaTime;
                Time.s_inFixedStep = true;
                try { Broadcast("FixedUpdate"); }
                finally { Time.s_inFixedStep = false; }
            }
            Broadcast("Update");
            Coroutine.Resume(false);
            Guard(UIRuntime.Tick);
            Broadcast("LateUpdate");
            Guard(() => AudioRuntime.MixFrame(Time.unscaledDeltaTime));
            Coroutine.Resume(true);
            float now = Time.time + 1e-5f;
            var due = s_pendingDestroy.FindAll(e => e.time <= now);
            s_pendingDestroy.RemoveAll(e => e.time <= now);
            foreach (var entry in due) DestroyNow(entry.obj);
            Input.EndFrame();
        }

        /// <summary>Runs one typed command; false once Application.Quit was called.</summary>
        public static bool Execute(string line, TextWriter output)
        {
            string text = line?.Trim();
            if (!s_quitRequested && !string.IsNullOrEmpty(text) && !text.StartsWith("#"))
            {
                try { Command(text, output); }
                catch (Exception e) when (e is FormatException || e is OverflowException || e is IndexOutOfRangeException)
                {
                    output.WriteLine("error: bad command '" + text + "'");
                }
            }
            if (!s_quitRequested) return true;
            Shutdown();
            return false;
        }

        /// <summary>Start, then each line of input until its end or Application.Quit.</summary>
        public static int Run(TextReader input, TextWriter output)
        {
            Start();
            string line;
            while ((line = input.ReadLine()) != null)
                if (!Execute(line, output)) break;
            Shutdown();
            output.Flush();
            Guard(AudioRuntime.Finish);
            return 0;
        }

        private static void Command(string line, TextWriter output)
        {
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            switch (p[0].ToLowerInvariant())
            {
                case "click":
                    UIRuntime.Click(Rest(line, 1), output);
                    Frame();
                    break;
                case "pointer":
                    int button = p.Length > 5 ? int.Parse(p[5], CultureInfo.InvariantCulture) : 0;
                    string phase = p[2].ToLowerInvariant();
                    if (phase == "down" || phase == "up") Input.SetKey(KeyCode.Mouse0 + button, phase == "down");
                    UIRuntime.Pointer(p[1], phase, ParseFloat(p[3]), ParseFloat(p[4]), button, output);
                    Frame();
                    break;
                case "wheel":
                    Input.Scroll(ParseFloat(p[1]));
                    Frame();
                    break;
                case "set":
                    UIRuntime.Set(p[1], Rest(line, 2), output);
                    Frame();
                    break;
                case "key":
                    Key(p[1], p[2].ToLowerInvariant(), output);
                    break;
                case "wait":
                    RunFrames((int)Math.Ceiling(ParseFloat(p[1]) / FrameTime - 1e-3));
                    break;
                case "frames":
                    RunFrames(int.Parse(p[1], CultureInfo.InvariantCulture));
                    break;
                case "scene":
                    string scene = Rest(line, 1);
                    if (int.TryParse(scene, NumberStyles.Integer, CultureInfo.InvariantCulture, out int index)) SceneManager.LoadScene(index);
                    else SceneManager.LoadScene(scene);
                    Frame();
                    break;
                case "dump":
                    output.Write(UIRuntime.Dump(p.Length > 1 ? Rest(line, 1) : null));
                    break;
                case "inspect":
                    output.Write(Inspect(Rest(line, 1)));
                    break;
                default:
                    output.WriteLine("unknown command: " + p[0]);
                    break;
            }
        }

        private static void Key(string name, string phase, TextWriter output)
        {
            if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
            if (int.TryParse(name, out _) || !Enum.TryParse(name, true, out KeyCode key))
            {
                output.WriteLine("unknown key: " + name);
                return;
            }
            if (phase != "up")
            {
                Input.SetKey(key, true);
                UIRuntime.Key(key, true, output);
                Frame();
            }
            if (phase != "down")
            {
                Input.SetKey(key, false);
                UIRuntime.Key(key, false, output);
                Frame();
            }
        }

        private static void RunFrames(int count)
        {
            for (int i = 0; i < count && !s_quitRequested; i++) Frame();
        }

        private static float ParseFloat(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        private static string Rest(string line, int tokens)
        {
            int i = 0;
            for (int k = 0; k < tokens; k++)
            {
                while (i < line.Length && char.IsWhiteSpace(line[i])) i++;
                while (i < line.Length && !char.IsWhiteSpace(line[i])) i++;
            }
            return line.Substring(i).Trim();
        }

        private static string Inspect(string name)
        {
            GameObject go = FindForInspect(name);
            if (go == null) return "no object named '" + name + "'\n";
            var sb = new StringBuilder();
            Vector3 pos = go.transform.position, rot = go.transform.eulerAngles, scale = go.transform.localScale;
            sb.Append(go._name).Append(" active=").Append(go.activeInHierarchy)
              .Append(" position=(").Append(F(pos.x)).Append(", ").Append(F(pos.y)).Append(", ").Append(F(pos.z))
              .Append(") rotation=(").Append(F(rot.x)).Append(", ").Append(F(rot.y)).Append(", ").Append(F(rot.z))
              .Append(") scale=(").Append(F(scale.x)).Append(", ").Append(F(scale.y)).Append(", ").Append(F(scale.z)).Append(")\n");
            foreach (Component c in go._components)
            {
                if (c is Transform || c._destroyed) continue;
                sb.Append("  ").Append(c.GetType().Name);
                if (c is Behaviour b) sb.Append(" enabled=").Append(b.enabled);
                sb.Append('\n');
                foreach (FieldInfo f in c.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                    sb.Append("    ").Append(f.Name).Append(" = ").Append(Describe(f.GetValue(c))).Append('\n');
                // The stand-in's own components keep their state in properties: the plain ones are
                // listed too, and a renderer adds its materials' and property blocks' values.
                if (c.GetType().Assembly != typeof(Player).Assembly) continue;
                foreach (PropertyInfo p in c.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public))
                {
                    if (!p.CanRead || p.GetIndexParameters().Length > 0 || !IsPlain(p.PropertyType)) continue;
                    if (p.DeclaringType == typeof(Object) || p.DeclaringType == typeof(Component) || p.DeclaringType == typeof(Behaviour)) continue;
                    object value;
                    try { value = p.GetValue(c); }
                    catch (TargetInvocationException) { continue; }
                    sb.Append("    ").Append(p.Name).Append(" = ").Append(Describe(value)).Append('\n');
                }
                if (c is Renderer r) r.DescribeValues(sb, "    ");
                if (c is AudioSource a)
                {
                    sb.Append("    clip = ").Append(Describe(a.clip)).Append('\n');
                    foreach (AudioSource.Voice v in a.oneShots)
                        sb.Append("    oneShot = ").Append(Describe(v.clip)).Append('\n');
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// An object by name, or by a path of child names below it ("Root/Child"); an active object
        /// is preferred over an inactive one of the same name (a prefab's child beside its clone).
        /// </summary>
        private static GameObject FindForInspect(string name)
        {
            int slash = name.IndexOf('/');
            string first = slash < 0 ? name : name.Substring(0, slash);
            GameObject go = GameObjects.Find(g => !g._destroyed && g._name == first && g.activeInHierarchy)
                ?? GameObjects.Find(g => !g._destroyed && g._name == first);
            if (go == null || slash < 0) return go;
            Transform child = go.transform.Find(name.Substring(slash + 1));
            return child != null ? child.gameObject : null;
        }

        private static bool IsPlain(Type t)
            => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(Vector2) || t == typeof(Vector3)
               || t == typeof(Vector4) || t == typeof(Quaternion) || t == typeof(Color) || t == typeof(Bounds);

        private static string F(float v) => ((float)Math.Round(v, 3) + 0f).ToString("0.###", CultureInfo.InvariantCulture);

        private static string Describe(object v)
        {
            switch (v)
            {
                case null: return "null";
                case Object o: return o == null ? "null" : (o.name.Length > 0 ? o.name + " " : "") + "(" + o.GetType().Name + ")";
                case string s: return s;
                case float f: return f.ToString(CultureInfo.InvariantCulture);
                case ICollection c: return v.GetType().Name + "[" + c.Count + "]";
                case IFormattable fm: return fm.ToString(null, CultureInfo.InvariantCulture);
                default: return v.ToString();
            }
        }

        internal static void RequestQuit() => s_quitRequested = true;

        /// <summary>OnApplicationQuit, Application.quitting, then every object is destroyed.</summary>
        private static void Shutdown()
        {
            if (s_quitDone) return;
            s_quitDone = true;
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb._awoken && !mb._destroyed) Call(mb, "OnApplicationQuit");
            Guard(Application.RaiseQuitting);
            foreach (GameObject go in GameObjects.ToArray())
                if (go.transform._parent is null) DestroyNow(go);
        }

        // ---- lifecycle ----

        internal static void Register(MonoBehaviour mb)
        {
            mb._order = mb.GetType().GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            int i = s_behaviours.Count;
            while (i > 0 && s_behaviours[i - 1]._order > mb._order) i--;
            s_behaviours.Insert(i, mb);
        }

        /// <summary>Awake once, then OnEnable if enabled, for a behaviour on an active GameObject.</summary>
        internal static void Wake(MonoBehaviour mb)
        {
            if (mb._destroyed) return;
            if (!mb._awoken)
            {
                mb._awoken = true;
                Call(mb, "Awake");
            }
            if (mb.enabled && !mb._enableCalled && !mb._destroyed && mb._gameObject.activeInHierarchy)
            {
                mb._enableCalled = true;
                Call(mb, "OnEnable");
            }
        }

        internal static void ActivationChanged(GameObject go, bool wasActive)
        {
            bool now = go.activeInHierarchy;
            if (now == wasActive) return;
            if (now) Activate(go);
            else Deactivate(go);
        }

        private static void Activate(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
            {
                if (!go.activeInHierarchy) return;
                if (c is MonoBehaviour mb) Wake(mb);
            }
            foreach (Transform child in go.transform._children.ToArray())
                if (child.gameObject._activeSelf && go.activeInHierarchy) Activate(child.gameObject);
        }

        private static void Deactivate(GameObject go)
        {
            foreach (Component c in go._components.ToArray())
                if (c is MonoBehaviour mb)
                {
                    Coroutine.StopAll(mb, null);
                    if (mb._enableCalled)
                    {
                        mb._enableCalled = false;
                        Call(mb, "OnDisable");
                    }
                }
            foreach (Transform child in go.transform._children.ToArray())
                if (child.gameObject._activeSelf) Deactivate(child.gameObject);
        }

        internal static void EnabledChanged(MonoBehaviour mb)
        {
            if (mb._destroyed || !mb._awoken || mb._gameObject == null || !mb._gameObject.activeInHierarchy) return;
            if (mb.enabled && !mb._enableCalled)
            {
                mb._enableCalled = true;
                Call(mb, "OnEnable");
            }
            else if (!mb.enabled && mb._enableCalled)
            {
                mb._enableCalled = false;
                Call(mb, "OnDisable");
            }
        }

        internal static void ScheduleDestroy(Object obj, float delay) => s_pendingDestroy.Add((obj, Time.time + delay));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj._destroyed || !s_dying.Add(obj)) return;
            try
            {
                switch (obj)
                {
                    case GameObject go:
                        if (go.activeInHierarchy) Deactivate(go);
                        DestroyTree(go);
                        go.transform._parent?._children.Remove(go.transform);
                        go.transform._parent = null;
                        break;
                    case Transform _:
                        Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject instead.");
                        break;
                    case Component c:
                        if (c is MonoBehaviour mb)
                        {
                            Coroutine.StopAll(mb, null);
                            if (mb._enableCalled)
                            {
                                mb._enableCalled = false;
                                Call(mb, "OnDisable");
                            }
                            if (mb._awoken) Call(mb, "OnDestroy");
                            s_behaviours.Remove(mb);
                        }
                        c._gameObject?._components.Remove(c);
                        c._destroyed = true;
                        break;
                    default:
                        if (obj is ScriptableObject) Send(obj, "OnDisable", "OnDestroy");
                        obj._destroyed = true;
                        break;
                }
            }
            finally { s_dying.Remove(obj); }
        }

        private static void DestroyTree(GameObject go)
        {
            if (go._destroyed) return;
            foreach (Component c in go._components.ToArray())
            {
                if (c is MonoBehaviour mb)
                {
                    Coroutine.StopAll(mb, null);
                    if (mb._awoken) Call(mb, "OnDestroy");
                    s_behaviours.Remove(mb);
                }
                c._destroyed = true;
            }
            foreach (Transform child in go.transform._children.ToArray()) DestroyTree(child.gameObject);
            go._destroyed = true;
            GameObjects.Remove(go);
        }

        // ---- messages ----

        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour mb in s_behaviours.ToArray())
                if (mb._started && mb._enableCalled && !mb._destroyed) Call(mb, message);
        }

        internal static void Send(Object target, params string[] messages)
        {
            foreach (string m in messages) Call(target, m);
        }

        /// <summary>Calls a magic method (any access level) if the object's class declares it.</summary>
        private static void Call(Object target, string message)
        {
            Type type = target.GetType();
            if (!s_methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                s_methods[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                object result = method.Invoke(target, null);
                // Any magic method on a MonoBehaviour that returns an IEnumerator is started as a
                // coroutine here, Update and Awake included. Unity accepts coroutines only for
                // Start and some event methods, and reports an error for Update.
                if (result is IEnumerator routine && target is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
        }

        private static void Guard(Action action)
        {
            try { action(); }
            catch (Exception e) { Debug.LogException(e); }
        }

        private static void RunInitializers(params RuntimeInitializeLoadType[] types)
        {
            s_initializers ??= FindInitializers();
            foreach (RuntimeInitializeLoadType type in types)
                foreach (var (method, loadType) in s_initializers)
                    if (loadType == type)
                    {
                        try { method.Invoke(null, null); }
                        catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    }
        }

        /// <summary>The [RuntimeInitializeOnLoadMethod] methods of every assembly that references this one.</summary>
        private static List<(MethodInfo, RuntimeInitializeLoadType)> FindInitializers()
        {
            var result = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            string self = typeof(Player).Assembly.GetName().Name;
            var seen = new HashSet<string>();
            var queue = new Queue<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
            while (queue.Count > 0)
            {
                Assembly a = queue.Dequeue();
                string name = a.GetName().Name;
                if (a.IsDynamic || IsFramework(name) || !seen.Add(name)) continue;
                bool usesUnity = false;
                foreach (AssemblyName r in a.GetReferencedAssemblies())
                {
                    usesUnity |= r.Name == self;
                    if (IsFramework(r.Name) || seen.Contains(r.Name)) continue;
                    try { queue.Enqueue(Assembly.Load(r)); }
                    catch (Exception) { }
                }
                if (!usesUnity) continue;
                Type[] typesInAssembly;
                try { typesInAssembly = a.GetTypes(); }
                catch (ReflectionTypeLoadException e) { typesInAssembly = Array.FindAll(e.Types, t => t != null); }
                foreach (Type t in typesInAssembly)
                {
                    if (t.ContainsGenericParameters) continue;
                    foreach (MethodInfo m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0) result.Add((m, attr.loadType));
                    }
                }
            }
            return result;
        }

        private static bool IsFramework(string name)
            => name.StartsWith("System") || name.StartsWith("Microsoft") || name == "netstandard" || name == "mscorlib"
               || name.StartsWith("xunit") || name.StartsWith("Newtonsoft") || name.StartsWith("testhost") || name.StartsWith("NuGet");
    }
}
