using System;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace Host
{
	/// <summary>
	/// The start: does Unity's part. Sets the working folder and the data folder, builds the main
	/// scene and steps the frame loop at 60 frames a second until the game quits or the given
	/// number of simulated seconds has passed.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			float seconds = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 0f;
			string folder = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "weldetro-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			Directory.SetCurrentDirectory(folder);
			Application.dataPath = AppContext.BaseDirectory;
			Console.WriteLine("Working folder: " + folder);

			EngineLoop.Reset("StartMenu");
			var app = MainScene.Build();

			const float frame = 1f / 60f;
			while (!Application.hasQuit && (seconds <= 0f || Time.time < seconds))
			{
				EngineLoop.Step(frame);
			}
			Console.WriteLine("Stopped at " + Time.time.ToString("F1", CultureInfo.InvariantCulture) + " s, application state "
				+ (app ? app.applicationState.ToString() : "gone") + (Application.hasQuit ? ", quit" : string.Empty));
			return 0;
		}
	}
}
