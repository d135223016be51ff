// Stand-in for Unity's player loop: the frame steps that the host drives, lifecycle messages, coroutines, destroy, scene loads and quit.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	/// <summary>
	/// The one API Unity itself lacks: the host calls Step once per frame. Reset clears the engine
	/// for a new run or test.
	/// </summary>
	public static class EngineLoop
	{
		internal static readonly List<GameObject> s_GameObjects = new List<GameObject>();
		internal static readonly List<MonoBehaviour> s_Behaviours = new List<MonoBehaviour>();
		internal static readonly List<Object> s_PendingDestroy = new List<Object>();
		internal static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
		internal static readonly List<AsyncOperation> s_PendingOperations = new List<AsyncOperation>();
		internal static readonly Queue<Event> s_Events = new Queue<Event>();
		internal static event Action onReset;

		private static readonly Dictionary<(Type, string, int), MethodInfo> s_Methods = new Dictionary<(Type, string, int), MethodInfo>();

		/// <summary>Queues an input event; OnGUI sees it as Event.current in the next frame.</summary>
		public static void QueueEvent(Event e)
		{
			s_Events.Enqueue(e);
		}

		public static void Step(float deltaTime)
		{
			if (Application.s_HasQuit)
			{
				return;
			}
			// Time moves by the deltaTime the host passes rather than by the real clock, and there
			// is no time scale.
			Time.Advance(deltaTime);
			CompleteOperations();
			WakePending();
			RunStarts();
			// FixedUpdate runs exactly once per Step whatever deltaTime is, whereas Unity runs it
			// as many times as the fixed timestep fits into the elapsed time, which may be none.
			CallAll("FixedUpdate");
			CallAll("Update");
			RunCoroutines(false);
			CallAll("LateUpdate");
			// OnGUI runs once per queued event, so a frame with no queued events gets no OnGUI
			// call at all, whereas Unity calls it at least for the layout and repaint events every
			// frame.
			while (s_Events.Count > 0)
			{
				Event.current = s_Events.Dequeue();
				CallAll("OnGUI");
			}
			Event.current = null;
			RunCoroutines(true);
			FlushDestroy();
			SceneManager.LoadPendingScene();
			Application.ProcessQuit();
		}

		/// <summary>Forgets every object, scene, bundle, preference and stand-in state.</summary>
		public static void Reset(string firstSceneName = "Main")
		{
			foreach (var go in s_GameObjects.ToArray())
			{
				if (go.transform.parent == null)
				{
					DestroyNow(go);
				}
			}
			s_GameObjects.Clear();
			s_Behaviours.Clear();
			s_PendingDestroy.Clear();
			s_Coroutines.Clear();
			s_PendingOperations.Clear();
			s_Events.Clear();
			Time.Reset();
			Input.Reset();
			Application.Reset();
			Screen.Reset();
			Cursor.visible = true;
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
			QualitySettings.SetQualityLevel(3);
			QualitySettings.antiAliasing = 0;
			QualitySettings.maxQueuedFrames = 2;
			QualitySettings.vSyncCount = 1;
			Shader.globalMaximumLOD = int.MaxValue;
			AudioListener.volume = 1f;
			AssetBundle.s_Loaded.Clear();
			Resources.s_Cache.Clear();
			PlayerPrefs.Reset();
			SceneManager.Reset(firstSceneName);
			onReset?.Invoke();
		}

		internal static List<Object> FindAll(Type type)
		{
			var result = new List<Object>();
			foreach (var go in s_GameObjects.ToArray())
			{
				if (!go.activeInHierarchy)
				{
					continue;
				}
				if (type.IsInstanceOfType(go))
				{
					result.Add(go);
					continue;
				}
				foreach (var c in go.m_Components)
				{
					if (!c.m_Destroyed && type.IsInstanceOfType(c))
					{
						result.Add(c);
					}
				}
			}
			return result;
		}

		internal static MethodInfo FindMethod(Type type, string name, int argCount)
		{
			var key = (type, name, argCount);
			if (s_Methods.TryGetValue(key, out var found))
			{
				return found;
			}
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
			{
				foreach (var m in t.GetMethods(flags))
				{
					if (m.Name == name && m.GetParameters().Length == argCount && !m.IsGenericMethod)
					{
						found = m;
						break;
					}
				}
				if (found != null)
				{
					break;
				}
			}
			s_Methods[key] = found;
			return found;
		}

		/// <summary>Calls a message by name on one behaviour; a method without parameters also takes a message that carries some.</summary>
		internal static bool CallMessage(MonoBehaviour mb, string name, object[] args)
		{
			var m = FindMethod(mb.GetType(), name, args.Length);
			if (m == null && args.Length > 0)
			{
				m = FindMethod(mb.GetType(), name, 0);
				args = Array.Empty<object>();
			}
			if (m == null)
			{
				return false;
			}
			try
			{
				var result = m.Invoke(mb, args);
				if (result is IEnumerator routine && name == "Start")
				{
					mb.StartCoroutine(routine);
				}
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
			}
			catch (ArgumentException e)
			{
				Debug.LogException(e);
			}
			return true;
		}

		/// <summary>Sends a message to every behaviour on an active object that declares it, as SendMessage does.</summary>
		public static void Broadcast(string name, params object[] args)
		{
			foreach (var mb in s_Behaviours.ToArray())
			{
				if (!mb.m_Destroyed && !mb.m_Pending && mb.gameObject.activeInHierarchy)
				{
					CallMessage(mb, name, args);
				}
			}
		}

		private static void CallAll(string name)
		{
			foreach (var mb in s_Behaviours.ToArray())
			{
				if (!mb.m_Destroyed && mb.m_Started && mb.enabled && mb.gameObject.activeInHierarchy)
				{
					CallMessage(mb, name, Array.Empty<object>());
				}
			}
		}

		private static void WakePending()
		{
			foreach (var mb in s_Behaviours.ToArray())
			{
				if (mb.m_Pending && !mb.m_Destroyed)
				{
					mb.m_Pending = false;
					if (mb.gameObject.activeInHierarchy)
					{
						Wake(mb);
					}
				}
			}
		}

		internal static void Wake(MonoBehaviour mb)
		{
			if (!mb.m_Awoken)
			{
				mb.m_Awoken = true;
				CallMessage(mb, "Awake", Array.Empty<object>());
			}
			if (mb.enabled && !mb.m_OnEnableCalled && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
			{
				mb.m_OnEnableCalled = true;
				CallMessage(mb, "OnEnable", Array.Empty<object>());
			}
		}

		private static void RunStarts()
		{
			foreach (var mb in s_Behaviours.ToArray())
			{
				if (!mb.m_Started && mb.m_Awoken && !mb.m_Destroyed && mb.enabled && mb.gameObject.activeInHierarchy)
				{
					mb.m_Started = true;
					CallMessage(mb, "Start", Array.Empty<object>());
				}
			}
		}

		internal static void OnEnabledChanged(MonoBehaviour mb)
		{
			if (mb.m_Pending || !mb.m_Awoken || !mb.gameObject.isSceneObject || !mb.gameObject.activeInHierarchy)
			{
				return;
			}
			if (mb.enabled && !mb.m_OnEnableCalled)
			{
				mb.m_OnEnableCalled = true;
				CallMessage(mb, "OnEnable", Array.Empty<object>());
			}
			else if (!mb.enabled && mb.m_OnEnableCalled)
			{
				mb.m_OnEnableCalled = false;
				CallMessage(mb, "OnDisable", Array.Empty<object>());
			}
		}

		internal static void OnActiveChanged(GameObject go, bool isActive)
		{
			ChangeActive(go, isActive, true);
		}

		private static void ChangeActive(GameObject go, bool isActive, bool isRoot)
		{
			if (!isRoot && !go.m_ActiveSelf)
			{
				return;
			}
			foreach (var c in go.m_Components.ToArray())
			{
				if (!(c is MonoBehaviour mb) || mb.m_Pending || mb.m_Destroyed)
				{
					continue;
				}
				if (isActive)
				{
					Wake(mb);
				}
				else
				{
					StopCoroutines(mb);
					if (mb.m_OnEnableCalled)
					{
						mb.m_OnEnableCalled = false;
						CallMessage(mb, "OnDisable", Array.Empty<object>());
					}
				}
			}
			foreach (var child in go.transform.m_Children.ToArray())
			{
				ChangeActive(child.gameObject, isActive, false);
			}
		}

		internal static void SetSceneHandle(GameObject go, int handle)
		{
			go.m_SceneHandle = handle;
			foreach (var child in go.transform.m_Children)
			{
				SetSceneHandle(child.gameObject, handle);
			}
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			var c = new Coroutine(owner, routine);
			s_Coroutines.Add(c);
			Advance(c);
			return c;
		}

		internal static void StopCoroutines(MonoBehaviour owner)
		{
			foreach (var c in s_Coroutines)
			{
				if (c.m_Owner == owner)
				{
					c.m_Done = true;
				}
			}
		}

		private static void Advance(Coroutine c)
		{
			while (!c.m_Done)
			{
				if (c.m_Stack.Count == 0)
				{
					c.m_Done = true;
					return;
				}
				var top = c.m_Stack.Peek();
				bool moved;
				try
				{
					moved = top.MoveNext();
				}
				catch (Exception e)
				{
					Debug.LogException(e);
					c.m_Done = true;
					return;
				}
				if (!moved)
				{
					c.m_Stack.Pop();
					continue;
				}
				var current = top.Current;
				if (current is IEnumerator nested)
				{
					c.m_Stack.Push(nested);
					continue;
				}
				c.m_Wait = current;
				c.m_WaitFrame = Time.frameCount;
				if (current is WaitForSeconds w)
				{
					c.m_ResumeTime = Time.time + w.m_Seconds;
				}
				return;
			}
		}

		private static bool IsReady(Coroutine c, bool endOfFrame)
		{
			if (c.m_Wait is WaitForEndOfFrame)
			{
				return endOfFrame;
			}
			if (endOfFrame || Time.frameCount <= c.m_WaitFrame)
			{
				return false;
			}
			switch (c.m_Wait)
			{
				case WaitForSeconds _:
					return Time.time >= c.m_ResumeTime;
				case AsyncOperation op:
					return op.isDone;
				case Coroutine other:
					return other.m_Done;
				default:
					return true;
			}
		}

		private static void RunCoroutines(bool endOfFrame)
		{
			var ready = new List<Coroutine>();
			foreach (var c in s_Coroutines.ToArray())
			{
				if (!c.m_Done && (!c.m_Owner || !c.m_Owner.gameObject.activeInHierarchy))
				{
					c.m_Done = true;
				}
				if (!c.m_Done && IsReady(c, endOfFrame))
				{
					ready.Add(c);
				}
			}
			foreach (var c in ready)
			{
				if (!c.m_Done && c.m_Owner)
				{
					Advance(c);
				}
			}
			s_Coroutines.RemoveAll(c => c.m_Done);
		}

		private static void CompleteOperations()
		{
			foreach (var op in s_PendingOperations.ToArray())
			{
				if (op.m_DueFrame <= Time.frameCount)
				{
					s_PendingOperations.Remove(op);
					op.Complete();
				}
			}
		}

		private static void FlushDestroy()
		{
			while (s_PendingDestroy.Count > 0)
			{
				var pending = s_PendingDestroy.ToArray();
				s_PendingDestroy.Clear();
				foreach (var o in pending)
				{
					DestroyNow(o);
				}
			}
		}

		internal static void DestroyNow(Object obj)
		{
			if (!obj)
			{
				return;
			}
			switch (obj)
			{
				case GameObject go:
					if (go.transform.m_Parent != null)
					{
						go.transform.m_Parent.m_Children.Remove(go.transform);
						go.transform.m_Parent = null;
					}
					DestroyTree(go);
					break;
				case Transform _:
					Debug.LogError("Destroying the transform component is not permitted.");
					break;
				case Component c:
					DestroyComponent(c);
					c.gameObject.m_Components.Remove(c);
					break;
				default:
					obj.m_Destroyed = true;
					break;
			}
		}

		private static void DestroyTree(GameObject go)
		{
			foreach (var child in go.transform.m_Children.ToArray())
			{
				DestroyTree(child.gameObject);
			}
			foreach (var c in go.m_Components.ToArray())
			{
				DestroyComponent(c);
			}
			go.m_Destroyed = true;
			s_GameObjects.Remove(go);
		}

		private static void DestroyComponent(Component c)
		{
			if (c.m_Destroyed)
			{
				return;
			}
			if (c is MonoBehaviour mb)
			{
				StopCoroutines(mb);
				if (mb.m_OnEnableCalled)
				{
					mb.m_OnEnableCalled = false;
					CallMessage(mb, "OnDisable", Array.Empty<object>());
				}
				if (mb.m_Awoken)
				{
					CallMessage(mb, "OnDestroy", Array.Empty<object>());
				}
				s_Behaviours.Remove(mb);
			}
			c.m_Destroyed = true;
		}
	}

	public class YieldInstruction
	{
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly MonoBehaviour m_Owner;
		internal readonly Stack<IEnumerator> m_Stack = new Stack<IEnumerator>();
		internal object m_Wait;
		internal int m_WaitFrame;
		internal float m_ResumeTime;
		internal bool m_Done;

		internal Coroutine(MonoBehaviour owner, IEnumerator routine)
		{
			m_Owner = owner;
			m_Stack.Push(routine);
		}
	}

	public sealed class WaitForSeconds : YieldInstruction
	{
		internal readonly float m_Seconds;

		public WaitForSeconds(float seconds)
		{
			m_Seconds = seconds;
		}
	}

	public sealed class WaitForEndOfFrame : YieldInstruction
	{
	}
}
