using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using weldetro;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	/// <summary>
	/// The main flow from the host scene: start, start menu to workshop or scene, core events and back
	/// to the main menu, with the core stand-in answering.
	/// </summary>
	public class FlowTests
	{
		/// <summary>
		/// The event name is passed twice, as the callback name and as the PluginEvent type. Args
		/// that are not given stay null in the JSON. The tests step a frame before checking the
		/// effects, because the events are dispatched from a queue.
		/// </summary>
		internal static void Core(Game game, string name, string arg1, string arg2 = null, string arg3 = null)
		{
			game.app.PluginCallback(name, JsonUtility.ToJson(new PluginEvent { type = name, arg1 = arg1, arg2 = arg2, arg3 = arg3 }));
		}

		/// <summary>
		/// Builds the payload that the "modelFsm", "modelWorkbenchFsm" and "fsm" events carry as
		/// arg1.
		/// </summary>
		private static string Fsm(string eventName, int state)
		{
			return JsonUtility.ToJson(new FSMData { eventName = eventName, currentState = state });
		}

		/// <summary>
		/// The engine loop delivers the key only on a later step, so callers Run or RunUntil
		/// afterwards.
		/// </summary>
		private static void Key(KeyCode key)
		{
			EngineLoop.QueueEvent(new Event { type = EventType.KeyDown, keyCode = key });
		}

		/// <summary>
		/// Used to read the model state number that was sent with "setModelState".
		/// </summary>
		private static string Arg1(PluginManager.EventRecord record)
		{
			return JsonUtility.FromJson<PluginEvent>(record.eventJson).arg1;
		}

		/// <summary>Puts a ModelStart and a main ModelStartPosition in every scene that loads, as a scenery would hold them.</summary>
		private static void StartPositionInEveryScene(Vector3 position)
		{
			// The objects are added on every scene load, so they exist whenever the model is
			// placed. The -5 z of ModelStart is the camera z that the workshop test expects.
			SceneManager.sceneLoaded += (scene, mode) =>
			{
				new GameObject("ModelStart").AddComponent<ModelStart>().transform.position = new Vector3(0f, 1f, -5f);
				var start = new GameObject("StartPosition").AddComponent<ModelStartPosition>();
				// The model is expected at this main start position: (1, 2, 3) in the workshop
				// test.
				start.isMainStartPosition = true;
				start.transform.position = position;
			};
		}

		[Fact]
		public void StartInitialisesTheCoreAndShowsTheStartMenu()
		{
			using (var game = new Game())
			{
				// The language is set before the first frames so that initialisation picks up
				// "fr".
				PlayerPrefs.SetString("languageCode", "fr");
				// The asserts below expect start to mark id 1 enabled ("1") and id 2 disabled
				// ("0").
				game.Sql("INSERT INTO models (id, resource) VALUES (1, 'Models/Trainer'), (2, 'Models/Missing')");

				// Three frames are enough to initialise the core and reach the start menu. The
				// other tests rely on this too.
				game.Step(3);

				var core = game.core;
				Assert.NotEqual(IntPtr.Zero, core.pluginCallback);
				Assert.NotEqual(IntPtr.Zero, core.pluginCallbackRet);
				Assert.Equal("../User/", core.userDataFolder);
				Assert.Equal(Application.streamingAssetsPath, core.streamingFolder);
				// Each resolution must appear as a label. For example, 1920 by 1080 gives
				// "label":"1920 x 1080".
				foreach (var res in Screen.resolutions)
				{
					Assert.Contains("\"label\":\"" + res.width + " x " + res.height + "\"", core.availableResolutionsJson);
				}
				Assert.StartsWith("{\"layer\":{\"value\":8,\"name\":\"Model\"}", core.modelCollisionMatrixJson);
				// The test sets no scene_id, so start reports -1.
				Assert.Contains("\"startSceneId\":-1", core.systemSettingsJson);
				// keyCodes is indexed by the KeyCode's integer value.
				Assert.Equal("W", core.keyCodes[(int)KeyCode.W]);

				var ui = UIManager.instance;
				Assert.Equal("fr", ui.languageTextSetter.languageCode);
				// No wizard data is stored here, so the wizard shows. Compare the next test.
				Assert.True(ui.setupWizard.gameObject.activeSelf);
				Assert.Equal("shaders", LoadingManager.instance.shadersBundle.name);
				Assert.Equal("1", game.db.ExecuteQuery("SELECT enabled FROM models WHERE id = 1").rows[0].fieldPairs[0].value);
				Assert.Equal("0", game.db.ExecuteQuery("SELECT enabled FROM models WHERE id = 2").rows[0].fieldPairs[0].value);
				Assert.Equal(ApplicationState.WELDETRO_STATE_START_MENU, game.app.applicationState);
			}
		}

		[Fact]
		public void StoredWizardDataKeepsTheWizardHidden()
		{
			using (var game = new Game())
			{
				// Stored wizard data, even an empty object, keeps the wizard hidden.
				PlayerPrefs.SetString("setup_wizard_data", "{}");
				game.Step(3);

				Assert.False(UIManager.instance.setupWizard.gameObject.activeSelf);
			}
		}

		[Fact]
		public void StartMenuToWorkshopWalksTheInitialLoad()
		{
			int started = 0, ended = 0, sceneReady = 0, uiReady = 0;
			using (var game = new Game())
			{
				// The Game constructor clears LoadingManager's static delegate fields, so handlers
				// left by earlier tests add nothing to these counts.
				LoadingManager.loadStarted += () => started++;
				LoadingManager.loadEnded += () => ended++;
				StartPositionInEveryScene(new Vector3(1f, 2f, 3f));
				game.Step(3);
				// These handlers are added after the start frames, so only the workshop load
				// counts. That is why sceneReady and uiReady are expected to be 1.
				ApplicationManager.sceneReady += (s, m) => sceneReady++;
				game.app.OnUiReadyDelegate += i => uiReady++;

				game.app.ClickStartMenuWorkshop();
				// After loadEnded, two more seconds pass so that model placement and the camera
				// reset have run before the asserts.
				game.RunUntil(() => ended > 0, 30f, "loadEnded");
				game.Run(2f);

				Assert.Equal("Workbench_Release", SceneManager.GetActiveScene().name);
				Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);
				Assert.Contains("\"isStartWorkbench\":true", game.core.systemSettingsJson);
				var order = new[] { "goToWorkbench", "OnLevelWasLoaded", "createModel", "setModelState", "showModel" };
				// Only these names are kept, so other events may come in between, but these must
				// arrive in this order.
				Assert.Equal(order, game.posted.Where(order.Contains).ToArray());
				// The workshop sends model state 6. A scene (flight) sends 5, as the next test
				// shows.
				Assert.Equal("6", Arg1(game.core.postedEvents.Single(e => e.eventName == "setModelState")));
				Assert.Equal(6, game.core.modelState);
				Assert.Equal("Workbench_Release", SceneryManager.instance.collisionSceneName);
				Assert.Equal(new Vector3(1f, 2f, 3f), game.core.modelStartPosition);
				Assert.Equal(new Vector3(1f, 2f, 3f), game.app.modelController.transform.position);
				Assert.Equal(-5f, game.core.cameraPosition.z);
				Assert.True(CameraManager.instance.modelResetTime > 0f);
				Assert.True(game.app.isSceneReady);
				Assert.Equal(1, sceneReady);
				Assert.Equal(1, uiReady);
				Assert.Equal(1, started);
				Assert.Equal(1, ended);
				Assert.Equal(LoadingManager.LoadingState.None, LoadingManager.instance.loadingState);
				// The private bundle dictionary is read by reflection. The workshop load is
				// expected to leave 25 component bundles in it.
				Assert.Equal(25, Game.Get<Dictionary<string, AssetBundle>>(LoadingManager.instance, "m_ComponentAssetBundles").Count);
			}
		}

		[Fact]
		public void StartMenuToCurrentSceneLoadsTheDatabaseScenery()
		{
			int ended = 0;
			using (var game = new Game())
			{
				LoadingManager.loadEnded += () => ended++;
				game.Sql("INSERT INTO sceneries (id, name) VALUES (3, 'Airfield')");
				// Scenery 3 is named Airfield. With scene_id set to 3, "current scene" loads that
				// scene and reports startSceneId 3.
				game.Sql("UPDATE sim_states SET value = '3' WHERE param = 'scene_id'");
				game.Step(3);

				game.app.ClickStartMenuCurrentScene();
				game.RunUntil(() => ended > 0, 30f, "loadEnded");

				Assert.Equal("Airfield", SceneManager.GetActiveScene().name);
				Assert.Equal(ApplicationState.WELDETRO_STATE_FLIGHT, game.app.applicationState);
				Assert.Contains("\"isStartWorkbench\":false", game.core.systemSettingsJson);
				Assert.Contains("\"startSceneId\":3", game.core.systemSettingsJson);
				Assert.Equal(3, SceneryManager.instance.sceneId);
				Assert.Equal("Airfield", SceneryManager.instance.gameStateSceneName);
				Assert.Equal("5", Arg1(game.core.postedEvents.Single(e => e.eventName == "setModelState")));
				Assert.Equal(5, game.core.modelState);
			}
		}

		[Fact]
		public void SceneEditorSettingLoadsTheSceneEditor()
		{
			using (var game = new Game())
			{
				game.Sql("INSERT INTO sceneries (id, name) VALUES (3, 'Airfield')");
				game.Sql("UPDATE sim_states SET value = '3' WHERE param = 'scene_id'");
				// With this setting the same click loads the SceneEditor scene instead of
				// Airfield, yet the scenery id is still 3.
				game.db.SetSetting("IsSceneEditor", "true");
				game.Step(3);

				game.app.ClickStartMenuCurrentScene();
				// The wait only needs the start menu to be left, within 5 simulated seconds.
				game.RunUntil(() => SceneManager.GetActiveScene().name != "StartMenu", 5f, "scene load");

				Assert.Equal("SceneEditor", SceneManager.GetActiveScene().name);
				Assert.Equal(3, SceneryManager.instance.sceneId);
			}
		}

		/// <summary>
		/// Each layout has its own switch key: W for qwerty and Z for azerty. The other layout's
		/// key is pressed first and must change nothing.
		/// </summary>
		[Theory]
		[InlineData("qwerty", KeyCode.W, KeyCode.Z)]
		[InlineData("azerty", KeyCode.Z, KeyCode.W)]
		public void LayoutKeySwitchesBetweenWorkshopAndFlight(string layout, KeyCode key, KeyCode otherKey)
		{
			using (var game = new Game())
			{
				game.Sql("INSERT INTO sceneries (id, name) VALUES (3, 'Airfield')");
				game.Sql("UPDATE sim_states SET value = '3' WHERE param = 'scene_id'");
				game.db.SetSetting("keyboard", layout);
				game.Step(3);
				game.app.ClickStartMenuWorkshop();
				game.RunUntil(() => game.app.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH, 5f, "workshop");

				// Two seconds with the wrong key pressed must leave the application in the
				// workshop.
				Key(otherKey);
				game.Run(2f);
				Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);

				// The layout key toggles: from the workshop to Airfield in flight, then back to
				// Workbench_Release.
				Key(key);
				game.RunUntil(() => SceneManager.GetActiveScene().name == "Airfield", 5f, "flight");
				Assert.Equal(ApplicationState.WELDETRO_STATE_FLIGHT, game.app.applicationState);

				Key(key);
				game.RunUntil(() => SceneManager.GetActiveScene().name == "Workbench_Release", 5f, "workshop again");
				Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);
			}
		}

		[Fact]
		public void CoreEventsAreDispatchedByNameFromTheQueue()
		{
			using (var game = new Game())
			{
				// No Step(3) comes first. Two simulated seconds initialise the game, and then the
				// baseline viewDirtyTime is read.
				game.Run(2f);
				var camera = CameraManager.instance;
				float dirty = camera.viewDirtyTime;

				// enterState leaves viewDirtyTime alone. changeComplete (below) sets it one second
				// ahead, but only after a Step, because it is queued.
				Core(game, "modelFsm", Fsm("enterState", 5));
				game.Step();
				Assert.Equal(dirty, camera.viewDirtyTime);

				Core(game, "modelFsm", Fsm("changeComplete", 5));
				Assert.Equal(dirty, camera.viewDirtyTime);
				game.Step();
				Assert.Equal(Time.time + 1f, camera.viewDirtyTime, 3);

				// Time moves on two seconds so that a new viewDirtyTime is distinct. The workbench
				// FSM's changeComplete has the same effect.
				game.Run(2f);
				Core(game, "modelWorkbenchFsm", Fsm("changeComplete", 6));
				game.Step();
				Assert.Equal(Time.time + 1f, camera.viewDirtyTime, 3);

				// The dialog fields map onto HtmlDialog: anchor_position becomes align, px_*
				// become size, position_x/y become fsize, position_abs_* become pixelPosition, and
				// zorder becomes Zorder.
				var dialog = new weldetro.json.dialog_data { name = "help", path = "ui/help.html", anchor_position = "top", px_width = 300, px_height = 200, position_x = 0.5f, position_y = 0.25f, position_abs_x = 40, position_abs_y = 60, zorder = 7 };
				Core(game, "createDialog", JsonUtility.ToJson(dialog));
				Core(game, "settingsChanged", "language", "it");
				// After this event the application state must still be the start menu.
				Core(game, "fsm", Fsm("enterState", 3));
				// One step dispatches all three queued events.
				game.Step();

				var html = UIManager.instance.GetComponentsInChildren<HtmlDialog>(true).Single();
				Assert.Equal(new[] { "help", "ui/help.html", "top" }, new[] { html.dialogName, html.path, html.align });
				Assert.Equal(new Vector2(300f, 200f), html.size);
				Assert.Equal(new Vector2(0.5f, 0.25f), html.fsize);
				Assert.Equal(new Vector2(40f, 60f), html.pixelPosition);
				Assert.Equal(7, html.Zorder);
				Assert.Equal("it", UIManager.instance.languageTextSetter.languageCode);
				Assert.Equal("it", PlayerPrefs.GetString("languageCode"));
				Assert.Equal(ApplicationState.WELDETRO_STATE_START_MENU, game.app.applicationState);
			}
		}

		/// <summary>
		/// "7" parses to id 7. "x1" cannot be parsed, so the id stays 0 and "Cannot parse scenery
		/// id: x1" is logged.
		/// </summary>
		[Theory]
		[InlineData("7", 7)]
		[InlineData("x1", 0)]
		public void LoadSceneryCompleteLoadsTheSceneAndKeepsItsId(string id, int expectedId)
		{
			using (var game = new Game())
			{
				game.Step(3);

				// The scenery id goes in arg1 and the scene name in the JSON of arg3.
				Core(game, "loadSceneryComplete", id, null, "{\"sceneName\":\"Airfield\"}");
				game.Step(2);

				Assert.Equal("Airfield", SceneManager.GetActiveScene().name);
				Assert.Equal("Airfield", game.app.currentLevel);
				// currentSceneryData is private, so it is read by reflection and its id field is
				// read from its runtime type.
				object data = Game.Get<object>(game.app, "currentSceneryData");
				Assert.Equal(expectedId, (int)data.GetType().GetField("id").GetValue(data));
				Assert.Equal(expectedId == 0, game.log.Any(l => l.EndsWith("Cannot parse scenery id: " + id)));
			}
		}

		private static WeldetroRigidBodyData Body(int id, float x)
		{
			// Only id and x vary, so equality compares whole structs.
			return new WeldetroRigidBodyData { id = id, position = new WeldetroVec { x = x, y = 1f, z = 2f } };
		}

		[Fact]
		public void RigidBodiesReportedByTheCoreAreReadEachFrameInFlight()
		{
			using (var game = new Game())
			{
				game.Sql("INSERT INTO sceneries (id, name) VALUES (3, 'Airfield')");
				game.Sql("UPDATE sim_states SET value = '3' WHERE param = 'scene_id'");
				game.Step(3);
				game.app.ClickStartMenuCurrentScene();
				game.RunUntil(() => game.app.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT, 5f, "flight");

				// The app reads the core's list of bodies on the next frame. An id that is not
				// reported, here 7, gives the default struct.
				game.core.rigidBodies.AddRange(new[] { Body(5, 10f), Body(9, 20f) });
				game.Step();
				Assert.Equal(Body(5, 10f), game.app.GetRigidBodyData(5));
				Assert.Equal(Body(9, 20f), game.app.GetRigidBodyData(9));
				Assert.Equal(default(WeldetroRigidBodyData), game.app.GetRigidBodyData(7));

				// Swapping the entry shows that the bodies are read again each frame, not kept
				// from the first read.
				game.core.rigidBodies[0] = Body(5, 30f);
				game.Step();
				Assert.Equal(Body(5, 30f), game.app.GetRigidBodyData(5));
			}
		}

		[Fact]
		public void EventsAreDroppedUntilTheCoreIsInitialised()
		{
			using (var game = new Game())
			{
				// The core is not initialised yet, so the event is dropped, not queued. It never
				// appears later either.
				game.app.SendPluginEvent("early", new PluginEvent());
				Assert.Empty(game.core.postedEvents);

				// The first frame initialises the core. The first event it gets is
				// "updateRxmapData".
				game.Step();
				// "modelLoaded", sent when InitPlugin loads the pilot's model before Initialise, is dropped too.
				Assert.Equal("updateRxmapData", game.posted.First());
				Assert.DoesNotContain("modelLoaded", game.posted);

				// Once the core is initialised, events are posted at once, without a Step.
				game.app.SendPluginEvent("late", new PluginEvent());
				Assert.Equal("late", game.posted.Last());
			}
		}

		[Fact]
		public void EachSetupDoublesTheSendRates()
		{
			using (var game = new Game())
			{
				game.Sql("INSERT INTO sceneries (id, name) VALUES (3, 'Airfield')");
				game.Sql("UPDATE sim_states SET value = '3' WHERE param = 'scene_id'");
				game.Step(3);
				// Both rates start at 2 and double with each setup: 4 in the workshop, 8 in
				// flight.
				Assert.Equal(new[] { 2, 2 }, new[] { PhotonNetwork.sendRate, PhotonNetwork.sendRateOnSerialize });

				game.app.ClickStartMenuWorkshop();
				game.RunUntil(() => game.app.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH, 5f, "workshop");
				Assert.Equal(new[] { 4, 4 }, new[] { PhotonNetwork.sendRate, PhotonNetwork.sendRateOnSerialize });

				game.app.ClickStartMenuCurrentScene();
				game.RunUntil(() => game.app.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT, 5f, "flight");
				Assert.Equal(new[] { 8, 8 }, new[] { PhotonNetwork.sendRate, PhotonNetwork.sendRateOnSerialize });
			}
		}

		[Theory]
		[InlineData(false)]
		[InlineData(true)]
		public void GotoMainMenuReturnsToTheStartMenuAndUnloadsTheCore(bool fromDialog)
		{
			using (var game = new Game())
			{
				game.Step(3);
				game.app.ClickStartMenuWorkshop();
				game.RunUntil(() => SceneManager.GetActiveScene().name == "Workbench_Release", 5f, "workshop");
				Assert.True(game.core.isLoaded);

				var hud = UIManager.instance.hud.dialog;
				// The HUD is shown first, so its visibility afterwards tells the two paths apart.
				hud.Show();
				if (fromDialog)
				{
					((UnityDialog)hud).ClickGotoMainMenu();
				}
				else
				{
					game.app.ClickGotoMainMenu();
				}
				// Three frames let the core unload and the StartMenu scene load.
				game.Step(3);

				Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
				Assert.False(game.core.isLoaded);
				Assert.Equal(ApplicationState.WELDETRO_STATE_START_MENU, game.app.applicationState);
				Assert.Equal(!fromDialog, hud.visible);
			}
		}
	}
}
