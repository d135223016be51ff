// Stand-in for Unity's asset loading: bundles and Resources read placeholder text files that list each prefab's component types.
using System;
using System.Collections.Generic;
using System.IO;

namespace UnityEngine
{
	public class AsyncOperation : YieldInstruction
	{
		internal int m_DueFrame;
		private bool m_IsDone;
		private Action<AsyncOperation> m_Completed;

		private int m_Polls;

		/// <summary>
		/// Done from the frame after the request. A caller that waits for it in a loop within one
		/// frame stalls until the work is finished, as a blocking wait does in Unity.
		/// </summary>
		public bool isDone
		{
			get
			{
				if (!m_IsDone && ++m_Polls > 10000 && EngineLoop.s_PendingOperations.Remove(this))
				{
					Complete();
				}
				return m_IsDone;
			}
		}

		/// <summary>Raised on completion; a handler added after completion is called at once, as Unity does.</summary>
		public event Action<AsyncOperation> completed
		{
			add
			{
				if (m_IsDone)
				{
					value(this);
				}
				else
				{
					m_Completed += value;
				}
			}
			remove { m_Completed -= value; }
		}

		/// <summary>Completes at the start of the next frame.</summary>
		internal void CompleteNextFrame()
		{
			m_DueFrame = Time.frameCount + 1;
			EngineLoop.s_PendingOperations.Add(this);
		}

		internal virtual void Complete()
		{
			m_IsDone = true;
			m_Completed?.Invoke(this);
		}
	}

	public class AssetBundleCreateRequest : AsyncOperation
	{
		internal string m_Path;

		public AssetBundle assetBundle { get; private set; }

		internal override void Complete()
		{
			assetBundle = AssetBundle.LoadFromFile(m_Path);
			base.Complete();
		}
	}

	public class AssetBundleRequest : AsyncOperation
	{
		public Object asset { get; internal set; }
	}

	public class AssetBundle : Object
	{
		internal static readonly List<AssetBundle> s_Loaded = new List<AssetBundle>();
		private readonly Dictionary<string, string[]> m_Entries = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
		private readonly Dictionary<string, GameObject> m_Assets = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
		private string m_Path;

		public static IEnumerable<AssetBundle> GetAllLoadedAssetBundles()
		{
			return s_Loaded.ToArray();
		}

		/// <summary>Null when the file is missing or the same file is already loaded, as in Unity.</summary>
		public static AssetBundle LoadFromFile(string path)
		{
			string full = Path.GetFullPath(path);
			if (!File.Exists(full))
			{
				Debug.LogError("Unable to open archive file: " + path);
				return null;
			}
			foreach (var loaded in s_Loaded)
			{
				if (loaded.m_Path == full)
				{
					Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
					return null;
				}
			}
			var bundle = new AssetBundle { name = Path.GetFileName(path).ToLowerInvariant(), m_Path = full };
			foreach (var line in File.ReadAllLines(full))
			{
				int colon = line.IndexOf(':');
				if (colon > 0)
				{
					bundle.m_Entries[line.Substring(0, colon).Trim()] = PlaceholderPrefab.SplitTypes(line.Substring(colon + 1));
				}
			}
			s_Loaded.Add(bundle);
			return bundle;
		}

		public static AssetBundleCreateRequest LoadFromFileAsync(string path)
		{
			var request = new AssetBundleCreateRequest { m_Path = path };
			request.CompleteNextFrame();
			return request;
		}

		public T LoadAsset<T>(string assetName) where T : Object
		{
			return Load(assetName) as T;
		}

		public AssetBundleRequest LoadAssetAsync<T>(string assetName) where T : Object
		{
			var request = new AssetBundleRequest { asset = Load(assetName) as T };
			request.CompleteNextFrame();
			return request;
		}

		private string Find(string assetName)
		{
			foreach (var key in m_Entries.Keys)
			{
				if (string.Equals(key, assetName, StringComparison.OrdinalIgnoreCase)
					|| string.Equals(Path.GetFileNameWithoutExtension(key), assetName, StringComparison.OrdinalIgnoreCase))
				{
					return key;
				}
			}
			return null;
		}

		private GameObject Load(string assetName)
		{
			var key = Find(assetName);
			if (key == null || m_Destroyed)
			{
				return null;
			}
			if (!m_Assets.TryGetValue(key, out var prefab) || !prefab)
			{
				prefab = PlaceholderPrefab.Build(Path.GetFileNameWithoutExtension(key), m_Entries[key]);
				m_Assets[key] = prefab;
			}
			return prefab;
		}

		public void Unload(bool unloadAllLoadedObjects)
		{
			s_Loaded.Remove(this);
			if (unloadAllLoadedObjects)
			{
				foreach (var prefab in m_Assets.Values)
				{
					prefab.m_Destroyed = true;
				}
			}
			m_Destroyed = true;
		}
	}

	public static class Resources
	{
		internal static readonly Dictionary<string, GameObject> s_Cache = new Dictionary<string, GameObject>();

		public static T Load<T>(string path) where T : Object
		{
			return Load(path) as T;
		}

		/// <summary>Reads Resources/&lt;path&gt;.prefab under Application.dataPath; null if absent.</summary>
		public static Object Load(string path)
		{
			if (s_Cache.TryGetValue(path, out var cached) && cached)
			{
				return cached;
			}
			// Unity loads assets built into the player; this stub reads a text file of component
			// type names separated by commas or line breaks.
			string file = Path.Combine(Application.dataPath, "Resources", path + ".prefab");
			if (!File.Exists(file))
			{
				return null;
			}
			var prefab = PlaceholderPrefab.Build(Path.GetFileName(path), PlaceholderPrefab.SplitTypes(File.ReadAllText(file)));
			s_Cache[path] = prefab;
			return prefab;
		}

		public static AsyncOperation UnloadUnusedAssets()
		{
			// Unity frees assets nothing refers to; here nothing is freed, and the operation only
			// completes in the next Step.
			var op = new AsyncOperation();
			op.CompleteNextFrame();
			return op;
		}
	}

	/// <summary>A prefab built from a placeholder: a GameObject outside every scene with the listed components.</summary>
	internal static class PlaceholderPrefab
	{
		internal static string[] SplitTypes(string text)
		{
			var types = new List<string>();
			foreach (var part in text.Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (part.Trim().Length > 0)
				{
					types.Add(part.Trim());
				}
			}
			return types.ToArray();
		}

		internal static GameObject Build(string name, string[] typeNames)
		{
			var prefab = new GameObject(name, false);
			foreach (var typeName in typeNames)
			{
				var type = FindType(typeName);
				if (type == null)
				{
					Debug.LogWarning("The referenced script (" + typeName + ") on this Behaviour is missing!");
					continue;
				}
				prefab.AddComponent(type);
			}
			return prefab;
		}

		private static Type FindType(string typeName)
		{
			foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				var type = assembly.GetType(typeName);
				if (type != null)
				{
					return type;
				}
			}
			return null;
		}
	}
}
