// Stand-in for Unity's scene manager: scenes are empty; a load at the end of the frame destroys the old scene's roots and fires the scene events.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single = 0,
		Additive = 1
	}

	public struct Scene
	{
		internal const int DontDestroyOnLoadHandle = -1;
		private readonly int m_Handle;

		internal Scene(int handle)
		{
			m_Handle = handle;
		}

		internal int handle { get { return m_Handle; } }

		public string name
		{
			get { return SceneManager.s_Names.TryGetValue(m_Handle, out var n) ? n : string.Empty; }
		}

		public int buildIndex
		{
			get { return m_Handle > 0 ? SceneManager.BuildIndex(name) : -1; }
		}

		public bool isLoaded { get { return m_Handle == SceneManager.s_ActiveScene.m_Handle || m_Handle == DontDestroyOnLoadHandle; } }

		public bool IsValid()
		{
			return m_Handle != 0;
		}

		public void GetRootGameObjects(List<GameObject> rootGameObjects)
		{
			rootGameObjects.Clear();
			foreach (var go in EngineLoop.s_GameObjects)
			{
				if (go.m_SceneHandle == m_Handle && go.transform.parent == null)
				{
					rootGameObjects.Add(go);
				}
			}
		}

		public GameObject[] GetRootGameObjects()
		{
			var list = new List<GameObject>();
			GetRootGameObjects(list);
			return list.ToArray();
		}
	}

	public static class SceneManager
	{
		internal static Scene s_ActiveScene;
		internal static readonly Dictionary<int, string> s_Names = new Dictionary<int, string>();
		private static readonly List<string> s_BuildOrder = new List<string>();
		private static int s_NextHandle;
		private static string s_PendingScene;
		private static AsyncOperation s_PendingOperation;

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
		public static event UnityAction<Scene> sceneUnloaded;

		static SceneManager()
		{
			Reset("Main");
		}

		public static Scene GetActiveScene()
		{
			return s_ActiveScene;
		}

		/// <summary>
		/// Any name is accepted and loaded at the end of the frame; Unity logs an error and loads
		/// nothing for a scene not in the build settings.
		/// </summary>
		public static void LoadScene(string sceneName)
		{
			s_PendingScene = sceneName;
			s_PendingOperation = null;
		}

		public static AsyncOperation LoadSceneAsync(string sceneName)
		{
			LoadScene(sceneName);
			s_PendingOperation = new AsyncOperation();
			return s_PendingOperation;
		}

		internal static int BuildIndex(string sceneName)
		{
			int index = s_BuildOrder.IndexOf(sceneName);
			if (index < 0)
			{
				s_BuildOrder.Add(sceneName);
				index = s_BuildOrder.Count - 1;
			}
			return index;
		}

		internal static void LoadPendingScene()
		{
			if (s_PendingScene == null)
			{
				return;
			}
			string sceneName = s_PendingScene;
			var operation = s_PendingOperation;
			s_PendingScene = null;
			s_PendingOperation = null;

			var oldScene = s_ActiveScene;
			foreach (var root in oldScene.GetRootGameObjects())
			{
				EngineLoop.DestroyNow(root);
			}
			s_Names.Remove(oldScene.handle);
			sceneUnloaded?.Invoke(oldScene);

			s_ActiveScene = NewScene(sceneName);
			Time.LevelLoaded();
			operation?.Complete();
			sceneLoaded?.Invoke(s_ActiveScene, LoadSceneMode.Single);
			EngineLoop.Broadcast("OnLevelWasLoaded", s_ActiveScene.buildIndex);
		}

		private static Scene NewScene(string sceneName)
		{
			s_NextHandle++;
			s_Names[s_NextHandle] = sceneName;
			BuildIndex(sceneName);
			return new Scene(s_NextHandle);
		}

		internal static void Reset(string firstSceneName)
		{
			s_Names.Clear();
			s_BuildOrder.Clear();
			s_Names[Scene.DontDestroyOnLoadHandle] = "DontDestroyOnLoad";
			s_PendingScene = null;
			s_PendingOperation = null;
			sceneLoaded = null;
			sceneUnloaded = null;
			s_ActiveScene = NewScene(firstSceneName);
		}
	}
}
