using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using weldetro;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Weldetro.Tests
{
	/// <summary>
	/// One run of the game for a test: a fresh working folder (database and PlayerPrefs), a reset
	/// engine, and the host's main scene. Steps the frame loop in simulated time.
	/// </summary>
	public class Game : IDisposable
	{
		public readonly List<string> log = new List<string>();
		public readonly string folder;
		private readonly string m_PreviousFolder;

		public Game(bool build = true)
		{
			m_PreviousFolder = Directory.GetCurrentDirectory();
			folder = Path.Combine(Path.GetTempPath(), "weldetro-test-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
			Application.dataPath = AppContext.BaseDirectory;
			EngineLoop.Reset("StartMenu");
			// The scripts' static state (connection flags, load events) starts clean, as in a new process.
			foreach (var f in typeof(MultiplayerConnector).GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
				.Concat(typeof(LoadingManager).GetFields(BindingFlags.Static | BindingFlags.NonPublic).Where(f => typeof(Delegate).IsAssignableFrom(f.FieldType))))
			{
				if (!f.IsLiteral && !f.IsInitOnly)
				{
					f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
				}
			}
			Application.logMessageReceived += OnLog;
			if (build)
			{
				app = Host.MainScene.Build();
			}
		}

		public ApplicationManager app { get; private set; }
		public PluginManager core { get { return PluginManager.instance; } }
		public DatabaseManager db { get { return DatabaseManager.instance; } }

		private void OnLog(string message, string stackTrace, LogType type)
		{
			log.Add(message);
		}

		public void Step(int frames = 1)
		{
			for (int i = 0; i < frames; i++)
			{
				EngineLoop.Step(1f / 60f);
			}
		}

		public void Run(float seconds)
		{
			float end = Time.time + seconds;
			while (Time.time < end - 1e-4f && !Application.hasQuit)
			{
				EngineLoop.Step(1f / 60f);
			}
		}

		/// <summary>Steps until the condition holds; fails after the given simulated seconds.</summary>
		public void RunUntil(Func<bool> condition, float seconds = 30f, string what = "condition")
		{
			float end = Time.time + seconds;
			while (!condition())
			{
				Assert.True(Time.time < end, "timed out waiting for " + what);
				EngineLoop.Step(1f / 60f);
			}
		}

		/// <summary>Names of the events the core received, in order.</summary>
		public List<string> posted { get { return core.postedEvents.Select(e => e.eventName).ToList(); } }

		public void Sql(string sql)
		{
			db.ExecuteQueryDML(sql);
		}

		public static void Set(object target, string field, object value)
		{
			Host.MainScene.Set(target, field, value);
		}

		public static T Get<T>(object target, string field)
		{
			for (var t = target.GetType(); t != null; t = t.BaseType)
			{
				var f = t.GetField(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				if (f != null)
				{
					return (T)f.GetValue(target);
				}
				var p = t.GetProperty(field, BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
				if (p != null)
				{
					return (T)p.GetValue(target);
				}
			}
			throw new MissingMemberException(target.GetType().Name, field);
		}

		/// <summary>Calls a method the engine or the core would call (lifecycle or private handler).</summary>
		public static object Call(object target, string method, params object[] args)
		{
			for (var t = target.GetType(); t != null; t = t.BaseType)
			{
				foreach (var m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (m.Name == method && m.GetParameters().Length == args.Length)
					{
						return m.Invoke(target, args);
					}
				}
			}
			throw new MissingMethodException(target.GetType().Name, method);
		}

		public void Dispose()
		{
			Application.logMessageReceived -= OnLog;
			EngineLoop.Reset("StartMenu");
			Directory.SetCurrentDirectory(m_PreviousFolder);
			try
			{
				Directory.Delete(folder, true);
			}
			catch (IOException)
			{
			}
		}
	}
}
