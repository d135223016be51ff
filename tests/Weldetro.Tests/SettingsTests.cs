/*
 * Xunit tests that feed settings into the app the way the core does and check where each one
 * lands: quality and shader LOD, audio, frame rate, screen, cursor, camera and the app's own
 * fields. Settings are posted as JSON PluginEvents through PluginCallback("settingsChanged") and
 * applied only on a later stepped frame. Send pairs one post with one step, and several Posts can
 * share a step. Some settings read PlayerPrefs or the database in game.db ahead of the posted
 * value, so tests set or delete those first. The class is IDisposable so global state is put back
 * after each test.
 */
using System;
using UnityEngine;
using UnityEngine.Events;
using weldetro;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	/// <summary>
	/// Settings the core reports through its settingsChanged callback (ApplicationManager.HandleSettingsChanged),
	/// the shadow and shader LOD setup, and the settings kept in the database.
	/// </summary>
	public class SettingsTests : IDisposable
	{
		// The engine stand-in keeps these across runs; each test puts back what it found.
		private readonly int m_QualityLevel = QualitySettings.GetQualityLevel();
		private readonly int m_AntiAliasing = QualitySettings.antiAliasing;
		private readonly int m_VSyncCount = QualitySettings.vSyncCount;
		private readonly int m_MaxQueuedFrames = QualitySettings.maxQueuedFrames;
		private readonly int m_ShaderLod = Shader.globalMaximumLOD;
		private readonly float m_Volume = AudioListener.volume;

		/// <summary>
		/// xUnit builds a new instance for each test and disposes it afterwards, so the field
		/// initializers captured the values from just before that test ran.
		/// </summary>
		public void Dispose()
		{
			QualitySettings.SetQualityLevel(m_QualityLevel);
			QualitySettings.antiAliasing = m_AntiAliasing;
			QualitySettings.vSyncCount = m_VSyncCount;
			QualitySettings.maxQueuedFrames = m_MaxQueuedFrames;
			Shader.globalMaximumLOD = m_ShaderLod;
			AudioListener.volume = m_Volume;
			// The cursor is reset to the default rather than restored, because several tests leave
			// it in ForceSoftware.
			Cursor.SetCursor(null, Vector2.zero, CursorMode.Auto);
		}

		/// <summary>The game at the start menu, on "High" quality (level 3, E_RENDER_QUALITY_HIGH).</summary>
		private static Game StartGame()
		{
			// Set before the Game is built so the app starts at level 3; the LOD tests count from
			// that level's 200.
			QualitySettings.SetQualityLevel(3);
			var game = new Game();
			game.Step(3);
			return game;
		}

		/// <summary>The core's callback for a changed setting, queued as the core calls it.</summary>
		private static void Post(Game game, string name, string value)
		{
			// Name and value travel in arg1 and arg2 of a PluginEvent serialized with JsonUtility.
			game.app.PluginCallback("settingsChanged", JsonUtility.ToJson(new PluginEvent { arg1 = name, arg2 = value }));
		}

		/// <summary>Posts one setting and steps the frame that dispatches it.</summary>
		private static void Send(Game game, string name, string value)
		{
			Post(game, name, value);
			game.Step();
		}

		/// <summary>The core's fsm callback for a finished change to the given application state.</summary>
		private static void EnterState(Game game, ApplicationState state)
		{
			// The fsm payload is JSON nested as a string inside arg1, carrying the state as its
			// integer value; the assert checks that the app switched after the frame.
			game.app.PluginCallback("fsm", JsonUtility.ToJson(new PluginEvent { arg1 = "{\"eventName\":\"changeComplete\",\"currentState\":" + (int)state + "}" }));
			game.Step();
			Assert.Equal(state, game.app.applicationState);
		}

		private static ReflectionProbe AddReflection(Game game)
		{
			var go = new GameObject("Reflection");
			var probe = go.AddComponent<ReflectionProbe>();
			// A RealtimeReflection goes beside the probe and a frame is stepped so it is active;
			// tests then count the probe's renders.
			go.AddComponent<RealtimeReflection>();
			game.Step();
			return probe;
		}

		[Fact]
		public void EverySettingFromTheCoreIsApplied()
		{
			using (var game = StartGame())
			{
				// Setting vSyncCount 0 and maxQueuedFrames 2 first lets the test see the vsync
				// setting change both.
				game.db.SetSetting("vsync", "true");
				QualitySettings.vSyncCount = 0;
				QualitySettings.maxQueuedFrames = 2;

				Post(game, "unitsspeed", "mph");
				Post(game, "rotor_disc_blur", "true");
				Post(game, "adapter_mode", "xinput");
				Post(game, "mastervolume", "80");
				Post(game, "vsync", "true");
				Post(game, "framerate", "144");
				Post(game, "resolution", "<settings><resolution width=\"1920\" height=\"1080\"/></settings>");
				Post(game, "fullscreen", "true");
				Post(game, "multiplayer_name", "Ann");
				Post(game, "renderquality", "ultrahigh");
				Post(game, "fsaa", "4");
				Post(game, "scenerysaturation", "75");
				Post(game, "sceneryGamma", "120");
				Post(game, "contrast", "90");
				Post(game, "smokequality", "low");
				Post(game, "wbroom", "on");
				Post(game, "wbreflection", "on");
				Post(game, "videoresolution", "1600x900");
				Post(game, "language", "de");
				// This one step dispatches all nineteen queued posts.
				game.Step();

				var app = game.app;
				Assert.Equal(ESpeedUnits.E_SPEED_UNITS_MPH, app.speedUnits);
				Assert.True(app.enableRotorDiscBlur);
				Assert.Equal("xinput", app.inputMode);

				// 0..100 scaled to 0..1 for the listener; the master bus gets the number as given.
				Assert.Equal(0.8f, AudioListener.volume, 4);
				float busVolume;
				Assert.Equal(FMOD.RESULT.OK, WeldetroRuntimeManager.GetBus("bus:/").getVolume(out busVolume));
				Assert.Equal(80f, busVolume);

				// vsync true gives one sync per frame and no queued frames.
				Assert.Equal(1, QualitySettings.vSyncCount);
				Assert.Equal(0, QualitySettings.maxQueuedFrames);
				Assert.Equal(144, Application.targetFrameRate);

				// Width and height are taken from the XML attributes.
				Assert.Equal(1920, Screen.width);
				Assert.Equal(1080, Screen.height);
				Assert.True(Screen.fullScreen);
				Assert.Equal(CursorMode.ForceSoftware, Cursor.mode);

				Assert.Equal("Ann", app.playerName);
				Assert.Equal(ERenderQuality.E_RENDER_QUALITY_ULTRA_HIGH, app.renderQuality);
				// Ultra high becomes the quality level through its enum value, and shader LOD 300.
				Assert.Equal((int)ERenderQuality.E_RENDER_QUALITY_ULTRA_HIGH, QualitySettings.GetQualityLevel());
				Assert.Equal(300, Shader.globalMaximumLOD);
				Assert.Equal(4, QualitySettings.antiAliasing);

				// Percentages are divided by 100: 75 gives 0.75 saturation, 120 gives 1.2
				// brightness and 90 gives 0.9 contrast; the camera receives them as strings.
				Assert.Equal(0.75f, app.saturation, 4);
				Assert.Equal(1.2f, app.brightness, 4);
				Assert.Equal(0.9f, app.contrast, 4);
				var camera = CameraManager.instance.settings;
				Assert.Equal("0.75", camera["saturation"]);
				Assert.Equal("1.2", camera["brightness"]);
				Assert.Equal("0.9", camera["contrast"]);

				Assert.Equal(ESmokeQuality.E_SMOKE_QUALITY_LOW, app.smokeQuality);
				Assert.True(app.workbenchRoomEnabled);
				Assert.True(app.workbenchRefelectionEnable);
				Assert.Equal(1600, app.selectedVideoResolution.x);
				Assert.Equal(900, app.selectedVideoResolution.y);
				Assert.Equal("de", UIManager.instance.languageTextSetter.languageCode);
				Assert.Equal("de", PlayerPrefs.GetString("languageCode"));

				// Any other word than "mph" is the second unit; a size without 'x' is ignored.
				Send(game, "unitsspeed", "kmh");
				Send(game, "videoresolution", "1920");
				Assert.Equal(ESpeedUnits.E_SPEED_UNITS_KPH, app.speedUnits);
				Assert.Equal(1600, app.selectedVideoResolution.x);
			}
		}

		[Fact]
		public void FramerateIsClampedTakesThePreferenceFirstAndIs30AtLowQuality()
		{
			using (var game = StartGame())
			{
				// 15 is raised to the floor of 30, and 5000 is cut to the ceiling of 2000.
				Send(game, "framerate", "15");
				Assert.Equal(30, Application.targetFrameRate);
				Send(game, "framerate", "5000");
				Assert.Equal(2000, Application.targetFrameRate);

				// A framerate preference replaces the posted value, so 90 beats 144; a preference
				// of 10 is still clamped to 30.
				PlayerPrefs.SetFloat("framerate", 90f);
				Send(game, "framerate", "144");
				Assert.Equal(90, Application.targetFrameRate);
				PlayerPrefs.SetFloat("framerate", 10f);
				Send(game, "framerate", "144");
				Assert.Equal(30, Application.targetFrameRate);

				// At low render quality the rate is 30 whether or not a preference exists.
				Send(game, "renderquality", "low");
				PlayerPrefs.SetFloat("framerate", 90f);
				Send(game, "framerate", "144");
				Assert.Equal(30, Application.targetFrameRate);
				PlayerPrefs.DeleteKey("framerate");
				Send(game, "framerate", "144");
				Assert.Equal(30, Application.targetFrameRate);
			}
		}

		[Fact]
		public void FsaaAsXmlIsWrittenBackAsANumber()
		{
			using (var game = StartGame())
			{
				const string xml = "<settings><fsaa aa=\"8\"/></settings>";
				// The aa attribute, 8, is read from the XML, and the database entry holding the
				// same XML is rewritten as "8".
				game.db.SetSetting("fsaa", xml);
				Send(game, "fsaa", xml);
				Assert.Equal(8, QualitySettings.antiAliasing);
				Assert.Equal("8", game.db.GetSetting("fsaa", null));

				// A plain number is used as it is and not written.
				Send(game, "fsaa", "2");
				Assert.Equal(2, QualitySettings.antiAliasing);
				Assert.Equal("8", game.db.GetSetting("fsaa", null));

				// The preference comes first: nothing is read from the value or written.
				game.db.SetSetting("fsaa", xml);
				PlayerPrefs.SetInt("fsaa", 4);
				Send(game, "fsaa", xml);
				Assert.Equal(4, QualitySettings.antiAliasing);
				Assert.Equal(xml, game.db.GetSetting("fsaa", null));
			}
		}

		[Fact]
		public void ResolutionAndFullscreenWaitForTheEndOfFlightButReflectionsReset()
		{
			using (var game = StartGame())
			{
				var probe = AddReflection(game);
				// Unlike the earlier value, this XML has no settings wrapper, and it still applies
				// at the start menu.
				const string resolution = "<resolution width=\"1920\" height=\"1080\"/>";
				EnterState(game, ApplicationState.WELDETRO_STATE_FLIGHT);

				// The cursor starts in ForceSoftware so the test can see flight put it back to
				// Auto.
				Cursor.SetCursor(null, Vector2.zero, CursorMode.ForceSoftware);
				Send(game, "resolution", resolution);
				Send(game, "fullscreen", "true");
				// During flight neither change is applied, and the screen stays at 1280 by 720.
				Assert.Equal(1280, Screen.width);
				Assert.Equal(720, Screen.height);
				Assert.False(Screen.fullScreen);
				// Each asked for a reset: one render each.
				Assert.Equal(2, probe.renderCount);
				Assert.Equal(CursorMode.Auto, Cursor.mode);

				EnterState(game, ApplicationState.WELDETRO_STATE_START_MENU);
				Send(game, "resolution", resolution);
				// Fullscreen accepts "yes" as well as "true".
				Send(game, "fullscreen", "yes");
				Assert.Equal(1920, Screen.width);
				Assert.Equal(1080, Screen.height);
				Assert.True(Screen.fullScreen);
				Assert.Equal(CursorMode.ForceSoftware, Cursor.mode);
			}
		}

		[Fact]
		public void EmptyNameOrValueIsLoggedAndIgnored()
		{
			using (var game = StartGame())
			{
				Send(game, "multiplayer_name", "Ann");
				// An empty name logs "Parameter name empty", and an empty or null value logs
				// "Parameter value empty", twice here; none of the three changes playerName.
				Send(game, "", "Bob");
				Send(game, "multiplayer_name", "");
				Send(game, "multiplayer_name", null);

				Assert.Equal("Ann", game.app.playerName);
				Assert.Contains("Parameter name empty", game.log);
				Assert.Equal(2, game.log.FindAll(l => l == "Parameter value empty").Count);
			}
		}

		[Fact]
		public void ShaderLodFollowsRenderQualityUnlessLightingIsSimple()
		{
			using (var game = StartGame())
			{
				// Render quality sets the shader LOD: ultralow 50, medium 100, high 200 and
				// ultrahigh 300.
				Send(game, "renderquality", "ultralow");
				Assert.Equal(50, Shader.globalMaximumLOD);
				Send(game, "renderquality", "medium");
				Assert.Equal(100, Shader.globalMaximumLOD);
				Send(game, "renderquality", "high");
				Assert.Equal(200, Shader.globalMaximumLOD);

				// Simple lighting: 100 away from the workbench, whatever the quality.
				game.db.SetSetting("simple_lighting", "true");
				Send(game, "renderquality", "ultrahigh");
				Assert.Equal(100, Shader.globalMaximumLOD);

				// The preference overrides the stored setting.
				PlayerPrefs.SetInt("simple_lighting", 0);
				Send(game, "renderquality", "ultrahigh");
				Assert.Equal(300, Shader.globalMaximumLOD);

				// An unknown name changes nothing.
				Send(game, "renderquality", "best");
				Assert.Equal(ERenderQuality.E_RENDER_QUALITY_ULTRA_HIGH, game.app.renderQuality);
			}
		}

		[Fact]
		public void ShadowsAndWorkbenchShaderLodAreSetUpWhenTheWorkshopLoads()
		{
			using (var game = StartGame())
			{
				game.db.SetSetting("shadows", "medium");
				int ended = 0;
				UnityAction onEnded = () => ended++;
				// The handler is removed in finally because loadEnded is static and would
				// otherwise outlive this game.
				LoadingManager.loadEnded += onEnded;
				try
				{
					game.app.ClickStartMenuWorkshop();
					game.RunUntil(() => ended > 0, 30f, "loadEnded");
				}
				finally
				{
					LoadingManager.loadEnded -= onEnded;
				}

				// The database's "medium" becomes both the app's and the model controller's shadow
				// quality.
				Assert.Equal(EShadows.E_SHADOWS_MEDIUM, game.app.getShadows());
				Assert.Equal(EShadows.E_SHADOWS_MEDIUM, game.app.modelController.shadowQuality);
				// High quality (200) plus the workbench's 200.
				Assert.Equal(400, Shader.globalMaximumLOD);

				// The Scenery is added after loading, and a frame is stepped; SetupShadowQuality
				// then rereads the database and pushes ultrahigh to it and to the model
				// controller.
				var scenery = new GameObject("Scenery").AddComponent<Scenery>();
				game.Step();
				game.db.SetSetting("shadows", "ultrahigh");
				game.app.SetupShadowQuality();
				Assert.Equal(EShadows.E_SHADOWS_ULTRA_HIGH, scenery.shadowQuality);
				Assert.Equal(EShadows.E_SHADOWS_ULTRA_HIGH, game.app.modelController.shadowQuality);

				game.db.SetSetting("simple_lighting", "true");
				// With simple lighting on in the workbench the LOD is 200, not the 100 seen away
				// from it.
				game.app.SetupGlobalShaderLOD();
				Assert.Equal(200, Shader.globalMaximumLOD);
			}
		}

		[Fact]
		public void SettingsAreKeptInTheDatabase()
		{
			using (var game = StartGame())
			{
				var app = game.app;
				// Set to "true" at start when it was never set.
				Assert.True(app.HasSetting("directinput"));
				Assert.True(app.GetSettingAsBool("directinput"));

				// Booleans are stored as strings; the second argument is a default, which the
				// stored "false" overrides.
				app.SetSetting("normalMode", "false");
				Assert.False(app.GetSettingAsBool("normalMode", true));
				app.SetSetting("normalMode", "true");
				Assert.True(app.GetSettingAsBool("normalMode"));

				Assert.False(app.HasSetting("keyboard"));
				app.SetSetting("keyboard", "azerty");
				Assert.True(app.HasSetting("keyboard"));
				// The core's getSetting reads the same database the app wrote to.
				Assert.Equal("azerty", game.core.CallPluginCallbackRet("getSetting", "keyboard"));
			}
		}
	}
}
