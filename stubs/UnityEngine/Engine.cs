// Stand-in of the Unity player loop: one main thread, frames, lifecycle messages, prefabs (not Unity's code).
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.Events;

namespace UnityEngine
{
    public static class Engine
    {
        private static readonly List<GameObject> _objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _pendingDestroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        private static MainThreadContext _context;

        public static Thread MainThread { get; private set; }
        public static bool QuitRequested { get; internal set; }
        public static SynchronizationContext Context => _context;

        // Делает текущий поток главным потоком движка.
        public static void Init()
        {
            MainThread = Thread.CurrentThread;
            _context = new MainThreadContext();
            SynchronizationContext.SetSynchronizationContext(_context);
            QuitRequested = false;
            Time.Reset();
            Input.Reset();
            // The display and screen are fixed at 1920 by 1080 windowed here, whatever the real
            // monitor is, unlike Unity, which reports the actual display.
            Display.SetDisplays((1920, 1080));
            Screen.SetResolution(1920, 1080, FullScreenMode.Windowed);
            PlayerPrefs.Reload();
        }

        // Один кадр: Start, Update, корутины, отложенные задачи, уничтожение.
        public static void Step(float deltaTime)
        {
            Time.Advance(deltaTime);
            Input.NextFrame();
            _context.Pump();
            for (var pending = Unstarted(); pending.Count > 0; pending = Unstarted())
            {
                foreach (var b in pending)
                {
                    if (b.destroyed || !b.isActiveAndEnabled || b.started) continue;
                    b.started = true;
                    if (Call(b, "Start") is IEnumerator routine && b is MonoBehaviour mb) mb.StartCoroutine(routine);
                }
            }
            foreach (var b in Behaviours())
            {
                if (!b.destroyed && b.started && b.isActiveAndEnabled) Call(b, "Update");
            }
            AudioSource.StepAll(deltaTime);
            Video.VideoPlayer.StepAll(deltaTime);
            foreach (var mb in Behaviours().OfType<MonoBehaviour>())
            {
                if (mb.destroyed || !mb.isActiveAndEnabled) continue;
                foreach (var co in mb.coroutines.ToList()) co.Step();
            }
            _context.Pump();
            foreach (var (obj, _) in _pendingDestroy.Where(p => p.at <= Time.time).ToList())
            {
                _pendingDestroy.RemoveAll(p => ReferenceEquals(p.obj, obj));
                DestroyNow(obj);
            }
        }

        public static void Quit()
        {
            if (QuitRequested) return;
            QuitRequested = true;
            foreach (var b in Behaviours()) Call(b, "OnApplicationQuit");
            PlayerPrefs.Save();
        }

        // Конец работы: выход, затем уничтожение всей сцены.
        public static void Shutdown()
        {
            Quit();
            foreach (var go in _objects.Where(g => g.transform.parent == null).ToList()) DestroyNow(go);
            _objects.Clear();
            _pendingDestroy.Clear();
            _context?.Pump();
        }

        internal static void Register(GameObject go) => _objects.Add(go);

        internal static IEnumerable<GameObject> SceneObjects() => _objects.Where(g => !g.destroyed && !g.Root.isAsset).ToList();

        private static List<Behaviour> Unstarted() => Behaviours().Where(b => !b.started && b.isActiveAndEnabled).ToList();

        private static List<Behaviour> Behaviours() => SceneObjects().SelectMany(g => g.components.OfType<Behaviour>()).ToList();

        internal static object Call(Component c, string method)
        {
            var type = c.GetType();
            if (!_methods.TryGetValue((type, method), out var mi))
            {
                for (var t = type; t != null && mi == null; t = t.BaseType)
                    mi = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                _methods[(type, method)] = mi;
            }
            if (mi == null) return null;
            try
            {
                return mi.Invoke(c, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        // Awake и OnEnable компонента активного объекта.
        internal static void Awaken(Component c)
        {
            if (c is not Behaviour b || b.destroyed) return;
            if (!b.awoken)
            {
                b.awoken = true;
                Call(b, "Awake");
            }
            if (b.enabled && !b.destroyed && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
        }

        internal static void Wake(GameObject root)
        {
            foreach (var g in root.Hierarchy().ToList())
            {
                if (!g.activeInHierarchy) continue;
                foreach (var c in g.components.ToList()) Awaken(c);
            }
        }

        internal static void Disable(GameObject go)
        {
            foreach (var b in go.components.OfType<Behaviour>().ToList())
            {
                if (b.awoken && b.enabled) Call(b, "OnDisable");
                if (b is MonoBehaviour mb) mb.StopAllCoroutines();
            }
        }

        internal static void ScheduleDestroy(Object obj, float t) => _pendingDestroy.Add((obj, Time.time + t));

        internal static void DestroyNow(Object obj)
        {
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var g in go.Hierarchy().Reverse().ToList())
                {
                    if (g.activeInHierarchy) Disable(g);
                    foreach (var b in g.components.OfType<Behaviour>().Where(b => b.awoken).ToList()) Call(b, "OnDestroy");
                    foreach (var c in g.components) c.destroyed = true;
                    g.destroyed = true;
                }
                go.transform.SetParent(null);
                _objects.RemoveAll(g => g.destroyed);
                return;
            }
            if (obj is Component c2 && !(c2 is Transform))
            {
                if (c2 is Behaviour b2 && b2.awoken)
                {
                    if (b2.enabled && c2.gameObject.activeInHierarchy) Call(b2, "OnDisable");
                    Call(b2, "OnDestroy");
                }
                c2.gameObject.components.Remove(c2);
            }
            obj.destroyed = true;
        }

        // Главный поток: продолжения async-методов и UniTask.SwitchToMainThread ставятся в очередь кадра.
        private sealed class MainThreadContext : SynchronizationContext
        {
            private readonly ConcurrentQueue<(SendOrPostCallback, object)> _queue = new ConcurrentQueue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) => _queue.Enqueue((d, state));

            public override void Send(SendOrPostCallback d, object state)
            {
                if (Thread.CurrentThread == MainThread) d(state);
                else
                {
                    using var done = new ManualResetEventSlim();
                    Post(s => { try { d(s); } finally { done.Set(); } }, state);
                    done.Wait();
                }
            }

            public override SynchronizationContext CreateCopy() => this;

            public void Pump()
            {
                int count = _queue.Count;
                while (count-- > 0 && _queue.TryDequeue(out var item))
                {
                    try
                    {
                        item.Item1(item.Item2);
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
        }
    }

    // Префабы: ассеты вне сцены и их копии (Instantiate).
    public static class Prefabs
    {
        // Корень префаба: ассет, его объекты не живут в сцене, пока их не скопируют.
        public static GameObject Create(string name)
        {
            var go = new GameObject(name);
            go.isAsset = true;
            return go;
        }

        internal static GameObject Clone(GameObject original, Transform parent)
        {
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clones = new List<Component>();
            foreach (var g in original.Hierarchy())
            {
                var ng = (GameObject)Copy(g);
                InitClone(g, ng);
                map[g] = ng;
                foreach (var c in g.components.Where(c => !c.destroyed))
                {
                    var nc = (Component)Copy(c);
                    map[c] = nc;
                    clones.Add(nc);
                }
            }
            foreach (var g in original.Hierarchy())
            {
                var ng = (GameObject)map[g];
                foreach (var c in g.components.Where(c => !c.destroyed)) ng.components.Add((Component)map[c]);
            }
            foreach (var nc in clones) RemapFields(nc, map);
            var root = (GameObject)map[original];
            root.transform._parent = null;
            root.transform.SetParent(parent);
            Engine.Wake(root);
            return root;
        }

        private static void InitClone(GameObject from, GameObject to)
        {
            typeof(GameObject).GetField("components", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(to, new List<Component>());
            var active = typeof(GameObject).GetField("_activeSelf", BindingFlags.Instance | BindingFlags.NonPublic);
            active.SetValue(to, active.GetValue(from));
            to.name = from.name;
            to.isAsset = false;
            Engine.Register(to);
        }

        private static object Copy(Object o)
        {
            // MemberwiseClone copies every field, private and non-serialized ones included, and
            // leaves reference-type fields shared with the original, whereas Unity's Instantiate
            // copies only serialized fields and gives the rest their initial values.
            var clone = (Object)typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
            typeof(Object).GetField("_id", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(clone, NextId());
            if (clone is Behaviour b)
            {
                b.awoken = false;
                b.started = false;
            }
            if (clone is MonoBehaviour mb) mb.coroutines = new List<Coroutine>();
            return clone;
        }

        private static int _cloneIds = 1 << 30;
        private static int NextId() => Interlocked.Increment(ref _cloneIds);

        private static void RemapFields(object target, Dictionary<object, object> map)
        {
            for (var t = target.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly && f.FieldType.IsValueType) continue;
                    f.SetValue(target, Remap(f.GetValue(target), map));
                }
            }
        }

        private static object Remap(object value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out var mapped) ? mapped : o;
                case UnityEventBase e:
                    return e.CloneRemapped(o => (Object)Remap(o, map));
                // Only Object references, UnityEvents, arrays of non-primitive elements and
                // List<T> get remapped or new instances, so primitive arrays, dictionaries and
                // other collections stay shared between original and clone, unlike Unity, which
                // gives the clone its own copy of each serialized array or list.
                case Array a when a.GetType().GetElementType() is Type et && !et.IsPrimitive:
                    var na = Array.CreateInstance(et, a.Length);
                    for (int i = 0; i < a.Length; i++) na.SetValue(Remap(a.GetValue(i), map), i);
                    return na;
                case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
                    var nl = (IList)Activator.CreateInstance(value.GetType());
                    foreach (var item in list) nl.Add(Remap(item, map));
                    return nl;
                default:
                    return value;
            }
        }
    }
}
