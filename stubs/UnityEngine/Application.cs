// Stand-in for Unity's application, time, logging, screen and quality settings: they hold what is set on them and draw nothing.
using System;
using System.IO;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public enum LogType
	{
		Error = 0,
		Assert = 1,
		Warning = 2,
		Log = 3,
		Exception = 4
	}

	public static class Application
	{
		internal static bool s_QuitRequested;
		internal static bool s_QuitCancelled;
		internal static bool s_HasQuit;
		private static string s_DataPath = Directory.GetCurrentDirectory();

		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceived;

		/// <summary>
		/// These are fixed values here, whereas Unity reports whether the player is running,
		/// whether it is the Editor, and the actual platform.
		/// </summary>
		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static RuntimePlatform platform { get { return RuntimePlatform.LinuxPlayer; } }
		public static string version { get; set; } = "1.0";
		public static int targetFrameRate { get; set; } = -1;

		/// <summary>Set by the host or a test: the folder holding Resources/ and StreamingAssets/.</summary>
		public static string dataPath
		{
			get { return s_DataPath; }
			set { s_DataPath = value; }
		}

		public static string streamingAssetsPath { get { return Path.Combine(s_DataPath, "StreamingAssets"); } }
		public static string loadedLevelName { get { return SceneManagement.SceneManager.GetActiveScene().name; } }

		/// <summary>True once a quit went through; the host stops stepping.</summary>
		public static bool hasQuit { get { return s_HasQuit; } }

		public static void LoadLevel(string name)
		{
			SceneManagement.SceneManager.LoadScene(name);
		}

		public static void Quit()
		{
			// Unity shuts the player down; here only a flag is set, and the end of the next Step
			// acts on it.
			s_QuitRequested = true;
		}

		public static void CancelQuit()
		{
			s_QuitCancelled = true;
		}

		internal static void ProcessQuit()
		{
			if (!s_QuitRequested)
			{
				return;
			}
			s_QuitRequested = false;
			s_QuitCancelled = false;
			EngineLoop.Broadcast("OnApplicationQuit");
			if (!s_QuitCancelled)
			{
				PlayerPrefs.Save();
				s_HasQuit = true;
			}
		}

		internal static void Reset()
		{
			s_QuitRequested = false;
			s_QuitCancelled = false;
			s_HasQuit = false;
			targetFrameRate = -1;
		}

		internal static void Log(string message, string stackTrace, LogType type)
		{
			Console.WriteLine(message);
			logMessageReceived?.Invoke(message, stackTrace, type);
		}
	}

	public static class Time
	{
		public static float time { get; private set; }
		public static float deltaTime { get; private set; }
		public static float smoothDeltaTime { get; private set; }
		public static float timeSinceLevelLoad { get; private set; }
		public static int frameCount { get; private set; }

		internal static void Advance(float dt)
		{
			frameCount++;
			deltaTime = dt;
			smoothDeltaTime = frameCount == 1 ? dt : smoothDeltaTime + (dt - smoothDeltaTime) * 0.2f;
			time += dt;
			timeSinceLevelLoad += dt;
		}

		internal static void LevelLoaded()
		{
			timeSinceLevelLoad = 0f;
		}

		internal static void Reset()
		{
			time = 0f;
			deltaTime = 0f;
			smoothDeltaTime = 0f;
			timeSinceLevelLoad = 0f;
			frameCount = 0;
		}
	}

	public static class Debug
	{
		public static void Log(object message)
		{
			Application.Log(Convert.ToString(message), string.Empty, LogType.Log);
		}

		public static void LogWarning(object message)
		{
			// The "Warning: " prefix goes into the text passed to logMessageReceived here, whereas
			// Unity passes the bare message; LogError below does the same with "Error: ".
			Application.Log("Warning: " + message, string.Empty, LogType.Warning);
		}

		public static void LogError(object message)
		{
			Application.Log("Error: " + message, string.Empty, LogType.Error);
		}

		public static void LogException(Exception exception)
		{
			Application.Log("Exception: " + exception.GetType().Name + ": " + exception.Message, exception.StackTrace ?? string.Empty, LogType.Exception);
		}
	}

	public struct Resolution
	{
		public int width { get; set; }
		public int height { get; set; }
		public int refreshRate { get; set; }

		public override string ToString()
		{
			return width + " x " + height;
		}
	}

	public static class SleepTimeout
	{
		public const int NeverSleep = -1;
		public const int SystemSetting = -2;
	}

	public static class Screen
	{
		public static int width { get; private set; }
		public static int height { get; private set; }
		public static bool fullScreen { get; set; }
		public static int sleepTimeout { get; set; }

		public static Resolution[] resolutions
		{
			get
			{
				// These two entries are always returned, whereas Unity lists the modes the display
				// supports.
				return new[]
				{
					new Resolution { width = 1280, height = 720, refreshRate = 60 },
					new Resolution { width = 1920, height = 1080, refreshRate = 60 }
				};
			}
		}

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			Screen.width = width;
			Screen.height = height;
			fullScreen = fullscreen;
		}

		internal static void Reset()
		{
			width = 1280;
			height = 720;
			fullScreen = false;
			sleepTimeout = SleepTimeout.SystemSetting;
		}

		static Screen()
		{
			Reset();
		}
	}

	public static class QualitySettings
	{
		private static int s_Level = 3;

		public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
		public static int maxQueuedFrames { get; set; } = 2;
		public static int antiAliasing { get; set; }
		public static int vSyncCount { get; set; } = 1;

		public static int GetQualityLevel()
		{
			return s_Level;
		}

		public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
		{
			s_Level = Math.Max(0, Math.Min(names.Length - 1, index));
		}
	}

	public enum CursorMode
	{
		Auto = 0,
		ForceSoftware = 1
	}

	public static class Cursor
	{
		public static bool visible { get; set; } = true;
		public static Texture2D texture { get; private set; }
		public static CursorMode mode { get; private set; }

		/// <summary>
		/// The hotspot is ignored and nothing is drawn, whereas Unity shows the cursor image with
		/// that hotspot.
		/// </summary>
		public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode)
		{
			Cursor.texture = texture;
			mode = cursorMode;
		}
	}
}
