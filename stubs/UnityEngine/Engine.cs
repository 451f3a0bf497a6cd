// The stand-in's frame loop: what Unity's player does between the game's calls. It keeps the scene's objects,
// calls the MonoBehaviour messages by name (Awake, OnEnable, Start, FixedUpdate, Update, LateUpdate, OnGUI,
// OnDisable, OnDestroy) in Unity's order, runs coroutines, destroys objects at the end of the frame and loads
// the scene SceneManager asked for. The Player drives it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        private static readonly List<GameObject> s_Roots = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_DestroyQueue = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_Methods = new Dictionary<(Type, string), MethodInfo>();
        private static float s_FixedAccumulator;

        /// <summary>Builds a scene the game loads by name or index; set by the Player.</summary>
        internal static Action<string, int> SceneBuilder;
        internal static Action<GameObject, PrimitiveType> PrimitiveCreated;
        internal static Action EndOfFrame;
        internal static string PendingScene;
        internal static int PendingSceneIndex = -1;
        internal static bool QuitRequested;
        internal static int ExitCode;

        /// <summary>Forgets every object and every static the stand-in keeps (a fresh start of the player).</summary>
        internal static void Reset()
        {
            foreach (GameObject go in s_Roots.ToArray()) DestroyNow(go);
            s_Roots.Clear(); s_Behaviours.Clear(); s_Coroutines.Clear(); s_DestroyQueue.Clear();
            Resources.Assets.Clear();
            s_FixedAccumulator = 0;
            PendingScene = null; PendingSceneIndex = -1; QuitRequested = false; ExitCode = 0;
            Time.ResetClock();
            InputState.Reset();
            SceneManagement.SceneManager.ForgetHandlers();
            Resetting?.Invoke();
        }

        /// <summary>Run by Reset: the other stand-in modules forget the statics they keep.</summary>
        internal static Action Resetting;

        // ---- objects -------------------------------------------------------------------------------------

        internal static void Register(GameObject go) => s_Roots.Add(go);
        internal static void RootRemoved(GameObject go) => s_Roots.Remove(go);
        internal static void RootAdded(GameObject go) { if (!s_Roots.Contains(go)) s_Roots.Add(go); }

        private static bool InScene(GameObject go) => !go.m_Destroyed && !go.transform.root.gameObject.m_IsAsset;

        internal static IEnumerable<GameObject> AllObjects(bool includeAssets = false)
        {
            foreach (GameObject root in s_Roots.ToArray())
            {
                if (!includeAssets && root.m_IsAsset) continue;
                foreach (GameObject go in Walk(root)) yield return go;
            }
        }

        private static IEnumerable<GameObject> Walk(GameObject go)
        {
            yield return go;
            foreach (Transform c in go.transform.m_Children.ToArray())
                foreach (GameObject d in Walk(c.gameObject)) yield return d;
        }

        internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
        {
            foreach (GameObject go in AllObjects())
            {
                if (go.m_Destroyed || !includeInactive && !go.activeInHierarchy) continue;
                if (type == typeof(GameObject)) { yield return go; continue; }
                foreach (Component c in go.m_Components.ToArray())
                    if (!c.m_Destroyed && type.IsInstanceOfType(c) && (includeInactive || !(c is Behaviour b) || b.enabled || c is Transform)) yield return c;
            }
        }

        internal static GameObject FindGameObject(string path)
        {
            string[] parts = path.TrimStart('/').Split('/');
            foreach (GameObject go in AllObjects())
            {
                if (!go.activeInHierarchy || go.name != parts[parts.Length - 1]) continue;
                Transform t = go.transform; bool ok = true;
                for (int i = parts.Length - 2; i >= 0 && ok; i--) { t = t.m_Parent; ok = t != null && t.name == parts[i]; }
                if (ok && (!path.StartsWith("/") || t.m_Parent == null)) return go;
            }
            return null;
        }

        // ---- lifecycle -----------------------------------------------------------------------------------

        internal static MethodInfo Method(Type type, string name)
        {
            if (s_Methods.TryGetValue((type, name), out MethodInfo m)) return m;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                     .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsGenericMethod);
                if (m != null) break;
            }
            s_Methods[(type, name)] = m;
            return m;
        }

        internal static object Send(object target, string name, object arg)
        {
            MethodInfo m = Method(target.GetType(), name);
            if (m == null) return null;
            object[] args = m.GetParameters().Length == 0 ? null : new[] { arg };
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
                return null;
            }
        }

        private static void Message(MonoBehaviour mb, string name)
        {
            object result = Send(mb, name, null);
            if (result is IEnumerator routine && (name == "Start" || name == "Awake" || name == "OnEnable")) StartCoroutine(mb, routine);
        }

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            s_Behaviours.Add(mb);
            if (c.gameObject.activeInHierarchy && InScene(c.gameObject)) Wake(mb);
        }

        private static void Wake(MonoBehaviour mb)
        {
            if (!mb.m_Awoken)
            {
                mb.m_Awoken = true;
                Message(mb, "Awake");
                if (mb.m_Destroyed) return;
            }
            if (mb.m_Enabled && !mb.m_OnEnableCalled && mb.gameObject.activeInHierarchy)
            {
                mb.m_OnEnableCalled = true;
                Message(mb, "OnEnable");
                mb.m_StartQueued = true;
            }
        }

        private static void Sleep(MonoBehaviour mb)
        {
            if (!mb.m_OnEnableCalled) return;
            mb.m_OnEnableCalled = false;
            Message(mb, "OnDisable");
            StopAllCoroutines(mb);
        }

        internal static List<(MonoBehaviour, bool)> ActiveStates(GameObject go) =>
            Walk(go).SelectMany(g => g.m_Components.OfType<MonoBehaviour>()).Select(mb => (mb, mb.isActiveAndEnabled)).ToList();

        internal static void ActiveChanged(List<(MonoBehaviour mb, bool was)> before)
        {
            foreach (var (mb, was) in before)
            {
                if (mb.m_Destroyed) continue;
                bool now = mb.gameObject.activeInHierarchy;
                if (now && (!mb.m_Awoken || mb.m_Enabled && !mb.m_OnEnableCalled)) Wake(mb);
                else if (!now && was) Sleep(mb);
            }
        }

        internal static void EnabledChanged(Behaviour b, bool was)
        {
            if (!(b is MonoBehaviour mb)) return;
            if (b.isActiveAndEnabled && !was) Wake(mb);
            else if (!b.isActiveAndEnabled && was) Sleep(mb);
        }

        // ---- destruction ---------------------------------------------------------------------------------

        internal static void ScheduleDestroy(Object obj, float delay)
        {
            s_DestroyQueue.Add((obj, Time.time + delay));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.m_Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.m_Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.m_Components.ToArray().Reverse())
                    if (c is MonoBehaviour mb) { if (go.activeInHierarchy) Sleep(mb); }
                foreach (Component c in go.m_Components.ToArray().Reverse())
                    if (c is MonoBehaviour mb && mb.m_Awoken) Message(mb, "OnDestroy");
                foreach (Component c in go.m_Components) { c.m_Destroyed = true; if (c is MonoBehaviour mb) Forget(mb); }
                Transform t = go.transform;
                if (t.m_Parent != null) t.m_Parent.m_Children.Remove(t);
                else s_Roots.Remove(go);
                go.m_Destroyed = true;
            }
            else if (obj is Component c)
            {
                if (c is Transform) return;
                if (c is MonoBehaviour mb)
                {
                    if (mb.isActiveAndEnabled) Sleep(mb);
                    if (mb.m_Awoken) Message(mb, "OnDestroy");
                    Forget(mb);
                }
                c.gameObject?.m_Components.Remove(c);
                c.m_Destroyed = true;
            }
            else
            {
                if (obj is ScriptableObject) Send(obj, "OnDestroy", null);
                obj.m_Destroyed = true;
            }
            obj.OnDestroyed();
        }

        private static void Forget(MonoBehaviour mb)
        {
            s_Behaviours.Remove(mb);
            StopAllCoroutines(mb);
        }

        // ---- cloning -------------------------------------------------------------------------------------

        internal static Object Clone(Object original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            if (original is GameObject go) return CloneObject(go, parent, worldPositionStays, position, rotation);
            if (original is Component c)
            {
                GameObject copy = CloneObject(c.gameObject, parent, worldPositionStays, position, rotation);
                return copy.m_Components[c.gameObject.m_Components.IndexOf(c)];
            }
            Object o = original.ShallowCopy();
            o.ResetIdentity();
            o.name = original.name + "(Clone)";
            return o;
        }

        private static GameObject CloneObject(GameObject original, Transform parent, bool worldPositionStays, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            GameObject copy = CopyTree(original, map);
            copy.name = original.name + "(Clone)";
            foreach (Object o in map.Values)
                if (o is Component comp && !(comp is Transform)) Remap(comp, map);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            if (position.HasValue) copy.transform.position = position.Value;
            if (rotation.HasValue) copy.transform.rotation = rotation.Value;
            bool active = copy.activeInHierarchy;
            if (active)
                foreach (GameObject g in Walk(copy))
                    foreach (MonoBehaviour mb in g.m_Components.OfType<MonoBehaviour>().ToArray())
                        if (g.activeInHierarchy) Wake(mb);
            return copy;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(original.name, original.transform is RectTransform ? new[] { typeof(RectTransform) } : null);
            copy.m_ActiveSelf = original.m_ActiveSelf;
            copy.tag = original.tag; copy.layer = original.layer;
            map[original] = copy; map[original.transform] = copy.transform;
            copy.transform.CopyFrom(original.transform);
            foreach (Component c in original.m_Components)
            {
                if (c is Transform || c.m_Destroyed) continue;
                Component cc = (Component)c.ShallowCopy();
                cc.ResetIdentity();
                cc.m_GameObject = copy;
                if (cc is MonoBehaviour mb) { mb.m_Awoken = mb.m_Started = mb.m_StartQueued = mb.m_OnEnableCalled = false; s_Behaviours.Add(mb); }
                cc.OnCloned(c);
                copy.m_Components.Add(cc);
                map[c] = cc;
            }
            foreach (Transform child in original.transform.m_Children)
            {
                GameObject cc = CopyTree(child.gameObject, map);
                cc.transform.SetParent(copy.transform, false);
                cc.transform.CopyFrom(child);
            }
            return copy;
        }

        private static void Remap(Component comp, Dictionary<Object, Object> map)
        {
            for (Type t = comp.GetType(); t != null && t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(comp);
                    if (v is Object o && map.TryGetValue(o, out Object mapped)) f.SetValue(comp, mapped);
                    else if (v is Object[] arr && arr.Any(x => x != null && map.ContainsKey(x)))
                    {
                        Array copy = (Array)arr.Clone();
                        for (int i = 0; i < arr.Length; i++) if (arr[i] != null && map.TryGetValue(arr[i], out Object m)) copy.SetValue(m, i);
                        f.SetValue(comp, copy);
                    }
                }
        }

        // ---- coroutines ----------------------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (routine == null) return null;
            Coroutine co = new Coroutine { m_Owner = owner, m_Routine = routine };
            co.m_Stack.Push(routine);
            // A coroutine runs to its first yield at once, as in Unity.
            Step(co);
            if (!co.m_Done) s_Coroutines.Add(co);
            return co;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            foreach (Coroutine co in s_Coroutines.Where(c => c.m_Owner == owner).ToArray()) { co.m_Done = true; s_Coroutines.Remove(co); }
        }

        /// <summary>True while the coroutine must wait for what it last yielded.</summary>
        private static bool Waiting(Coroutine co, bool endOfFrame, bool fixedStep)
        {
            switch (co.m_Waiting)
            {
                case null: return false;
                case WaitForSeconds _: return Time.time < co.m_WaitUntil;
                case WaitForEndOfFrame _: return !endOfFrame;
                case WaitForFixedUpdate _: return !fixedStep;
                case Coroutine other: return !other.m_Done;
                case AsyncOperation op: return !op.isDone;
                case CustomYieldInstruction cy: return cy.keepWaiting;
                default: return false;
            }
        }

        private static void Step(Coroutine co)
        {
            co.m_Waiting = null;
            while (co.m_Stack.Count > 0)
            {
                IEnumerator top = co.m_Stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    co.m_Done = true;
                    return;
                }
                if (!more) { co.m_Stack.Pop(); continue; }
                object y = top.Current;
                if (y is IEnumerator nested && !(y is CustomYieldInstruction)) { co.m_Stack.Push(nested); continue; }
                co.m_Waiting = y;
                if (y is WaitForSeconds w) co.m_WaitUntil = Time.time + w.m_Seconds;
                if (y is CustomYieldInstruction cy && !cy.keepWaiting) co.m_Waiting = null;
                return;
            }
            co.m_Done = true;
        }

        private static void RunCoroutines(bool endOfFrame, bool fixedStep)
        {
            foreach (Coroutine co in s_Coroutines.ToArray())
            {
                if (co.m_Done || co.m_Owner == null) { s_Coroutines.Remove(co); continue; }
                if (endOfFrame && !(co.m_Waiting is WaitForEndOfFrame)) continue;
                if (fixedStep && !(co.m_Waiting is WaitForFixedUpdate)) continue;
                if (!endOfFrame && !fixedStep && (co.m_Waiting is WaitForEndOfFrame || co.m_Waiting is WaitForFixedUpdate)) continue;
                if (Waiting(co, endOfFrame, fixedStep)) continue;
                Step(co);
                if (co.m_Done) s_Coroutines.Remove(co);
            }
        }

        // ---- the frame -----------------------------------------------------------------------------------

        private static IEnumerable<MonoBehaviour> Live()
        {
            return s_Behaviours.ToArray()
                .Where(mb => !mb.m_Destroyed && InScene(mb.gameObject))
                .OrderBy(mb => ExecutionOrder(mb.GetType()));
        }

        private static readonly Dictionary<Type, int> s_Order = new Dictionary<Type, int>();
        private static int ExecutionOrder(Type t)
        {
            if (!s_Order.TryGetValue(t, out int order))
                s_Order[t] = order = (t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order) ?? 0;
            return order;
        }

        private static void StartPending()
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (!mb.m_StartQueued || mb.m_Started || !mb.isActiveAndEnabled) continue;
                mb.m_Started = true;
                mb.m_StartQueued = false;
                Message(mb, "Start");
            }
        }

        private static void Call(string message)
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.m_Destroyed || !mb.isActiveAndEnabled || !mb.m_Started) continue;
                if (Method(mb.GetType(), message) != null) Message(mb, message);
                if (QuitRequested) return;
            }
        }

        /// <summary>One player frame: Start, FixedUpdate, Update, coroutines, LateUpdate, OnGUI, then the end of
        /// the frame (end-of-frame coroutines, destruction, scene load).</summary>
        internal static void Frame()
        {
            Time.Advance();
            StartPending();
            s_FixedAccumulator += Time.deltaTime;
            Time.inFixedTimeStep = true;
            while (s_FixedAccumulator >= Time.fixedDeltaTime && Time.fixedDeltaTime > 0)
            {
                s_FixedAccumulator -= Time.fixedDeltaTime;
                Time.fixedTime += Time.fixedDeltaTime;
                Call("FixedUpdate");
                RunCoroutines(false, true);
            }
            Time.inFixedTimeStep = false;
            Call("Update");
            RunCoroutines(false, false);
            Call("LateUpdate");
            GUIFrame?.Invoke();
            StartPending();
            EndFrame();
        }

        /// <summary>Runs OnGUI for the frame; set by the IMGUI stand-in when the game draws with it.</summary>
        internal static Action GUIFrame;

        internal static void EndFrame()
        {
            RunCoroutines(true, false);
            EndOfFrame?.Invoke();
            foreach (var (obj, at) in s_DestroyQueue.ToArray())
            {
                if (at > Time.time) continue;
                s_DestroyQueue.Remove((obj, at));
                DestroyNow(obj);
            }
            if (PendingScene != null || PendingSceneIndex >= 0) LoadPendingScene();
            InputState.EndFrame();
        }

        internal static void CallOnGUI()
        {
            foreach (MonoBehaviour mb in Live())
            {
                if (mb.m_Destroyed || !mb.isActiveAndEnabled || !mb.m_Started) continue;
                if (Method(mb.GetType(), "OnGUI") != null) Message(mb, "OnGUI");
            }
        }

        private static void LoadPendingScene()
        {
            string name = PendingScene; int index = PendingSceneIndex;
            PendingScene = null; PendingSceneIndex = -1;
            foreach (GameObject root in s_Roots.ToArray())
                if (!root.m_DontDestroy && !root.m_IsAsset) DestroyNow(root);
            SceneManagement.SceneManager.SetActive(name, index);
            SceneBuilder?.Invoke(name, index);
            SceneManagement.SceneManager.RaiseLoaded();
        }
    }
}
