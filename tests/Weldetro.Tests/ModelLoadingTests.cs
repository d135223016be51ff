/*
 * Checks LoadingManager's model selection, workbench and scene reloads, asset bundle tracking and
 * model reset, against a private copy of the data folder. NewGame copies Resources and
 * StreamingAssets into the game's own Data folder and writes two extra bundle files. It points
 * Application.dataPath at the copy and seeds the database with user model 1, reference model 7 and
 * sceneries 3 and 4, with 3 as the current scene. Loads counts LoadingManager's static model-load
 * events and unsubscribes on Dispose, so each using block counts only its own loads. Tests drive
 * loads by calls, plugin callbacks and frame steps, then check posted core events, the active
 * scene and the model controller's avatar.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using weldetro;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	/// <summary>
	/// Choosing and loading models: user model 1 (Trainer, trainer.unity3d), reference model 7 (Glider, glider.unity3d),
	/// and "biplane", a bundle without extension.
	/// </summary>
	public class ModelLoadingTests
	{
		/// <summary>Counts LoadingManager's model load events for one test.</summary>
		private sealed class Loads : IDisposable
		{
			/// <summary>
			/// Raised by the static events; tests wait on ended through RunUntil.
			/// </summary>
			public int started, ended;
			/// <summary>
			/// The handlers are instance methods, so Dispose removes exactly these subscriptions
			/// and no other test's.
			/// </summary>
			public Loads() { LoadingManager.modelLoadStarted += Started; LoadingManager.modelLoadEnded += Ended; }
			private void Started() { started++; }
			private void Ended() { ended++; }
			public void Dispose() { LoadingManager.modelLoadStarted -= Started; LoadingManager.modelLoadEnded -= Ended; }
		}

		/// <summary>A game whose data folder is its own copy, with the test bundles beside the shipped ones.</summary>
		private static Game NewGame()
		{
			var game = new Game();
			string data = Path.Combine(game.folder, "Data");
			foreach (var dir in new[] { "Resources", "StreamingAssets" })
			{
				// Each file under the build output's Resources and StreamingAssets is copied with
				// its relative path kept, creating folders as needed.
				foreach (var file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, dir), "*", SearchOption.AllDirectories))
				{
					string to = Path.Combine(data, Path.GetRelativePath(AppContext.BaseDirectory, file));
					Directory.CreateDirectory(Path.GetDirectoryName(to));
					File.Copy(file, to);
				}
			}
			// glider gets the .unity3d extension and biplane gets none;
			// BundleNamesMatchLowercaseWithAndWithoutExtension relies on the file without an
			// extension.
			File.WriteAllText(Path.Combine(data, "StreamingAssets", "glider.unity3d"), "Glider.prefab: weldetro.Model\n");
			File.WriteAllText(Path.Combine(data, "StreamingAssets", "biplane"), "Biplane.prefab: weldetro.Model\n");
			// Set before stepping, so the managers started by these steps read from the copy.
			Application.dataPath = data;
			game.Step(3);
			// Model 1 is a user model; model 7 is in the refdb schema as a reference model;
			// scenery 4, Hills, is the one Reload switches to.
			game.Sql("insert into models(id, resource, enabled) values (1, 'Models/Trainer', 1)");
			game.Sql("insert into refdb.models(id, resource, enabled) values (7, 'Models/Glider', 1)");
			game.Sql("insert into sceneries(id, name) values (3, 'Field'), (4, 'Hills')");
			game.Sql("update sim_states set value = 3 where param = 'scene_id'");
			return game;
		}

		private static string Bundle(string file)
		{
			// This full path is the key used by IsAssetBundleLoaded and GetLoadedBundle.
			return Path.Combine(Application.streamingAssetsPath, file);
		}

		private static PluginManager.EventRecord Last(Game game, string name)
		{
			// Last throws if no event of that name was posted, which fails the calling test.
			return game.core.postedEvents.Last(e => e.eventName == name);
		}

		private static void ToFlight(Game game)
		{
			game.app.ClickStartMenuCurrentScene();
			// All three conditions must hold together: loading done, flight state and scene ready,
			// within 30 s.
			game.RunUntil(() => LoadingManager.instance.loadingState == LoadingManager.LoadingState.None
				&& game.app.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT && game.app.isSceneReady, 30f, "flight");
		}

		[Fact]
		public void ChoosingAUserModelAtTheStartMenuGoesToTheWorkbench()
		{
			using (var game = NewGame())
			using (var loads = new Loads())
			{
				var lm = LoadingManager.instance;
				var firstPilot = game.app.modelController;
				var avatar = firstPilot.modelAvatar;

				lm.SelectModelAndGoToWB(1);
				// The start is counted during the SelectModelAndGoToWB call itself, before any
				// frame runs.
				Assert.Equal(1, loads.started);
				// The old controller is destroyed, and Unity's == then reports it as null.
				game.RunUntil(() => firstPilot == null, 30f, "new pilot");
				// The new pilot took the avatar over instead of loading it again.
				Assert.Same(avatar, game.app.modelController.modelAvatar);
				Assert.Same(game.app.modelController.modelGameObject.transform, avatar.transform.parent);
				game.RunUntil(() => loads.ended == 1, 30f, "modelLoadEnded");

				Assert.Equal(1, game.db.GetCurrentModelId());
				Assert.Equal("Workbench_Release", SceneManager.GetActiveScene().name);
				Assert.Contains(game.core.postedEvents, e => e.eventName == "displayDialog" && e.eventJson.Contains("loading_screen"));
				Assert.Contains("goToWorkbench", game.posted);
				Assert.Contains("\"6\"", Last(game, "setModelState").eventJson);
				// showModel is the last event posted once the load has ended.
				Assert.Equal("showModel", game.posted.Last());
				Assert.Contains(lm.modelAssetBundles, b => b && b.name == "trainer.unity3d");
			}
		}

		[Fact]
		public void ChoosingAReferenceModelForTheSceneAddsItAndModelReadyMovesTheMachineOn()
		{
			using (var game = NewGame())
			using (var loads = new Loads())
			{
				var lm = LoadingManager.instance;
				lm.SelectModelAndGoToWB(1);
				game.RunUntil(() => loads.ended == 1, 30f, "workbench");
				// Clearing here leaves only the events of the reference-model switch.
				game.core.postedEvents.Clear();

				float start = Time.time;
				lm.SelectReferenceModelAndGoToScene(7, "Glider");
				game.RunUntil(() => lm.modelLoadingState == LoadingManager.ModelLoadingState.ModelLoading, 5f, "model loading");
				game.RunUntil(() => game.app.isSceneReady && SceneManager.GetActiveScene().name == "Field", 5f, "scene");
				// The core's modelReady callback, with empty JSON, moves modelLoadingState from
				// ModelLoading to UiReady within two frames.
				game.app.PluginCallback("modelReady", "{}");
				game.Step(2);
				Assert.Equal(LoadingManager.ModelLoadingState.UiReady, lm.modelLoadingState);
				game.RunUntil(() => loads.ended == 2, 10f, "modelLoadEnded");

				Assert.True(Time.time - start < 10f, "the 10 s wait was not cut short");
				// goToScene is posted before addModel.
				Assert.Equal(new[] { "goToScene", "addModel" }, game.posted.Where(n => n == "goToScene" || n == "addModel"));
				// addModel carries the id and the name as the string arguments arg1 and arg2.
				Assert.Contains("\"arg1\":\"7\",\"arg2\":\"Glider\"", Last(game, "addModel").eventJson);
				Assert.Contains("\"5\"", Last(game, "setModelState").eventJson);
				Assert.Contains(lm.modelAssetBundles, b => b && b.name == "glider.unity3d");
				Assert.Equal(ApplicationState.WELDETRO_STATE_FLIGHT, game.app.applicationState);
			}
		}

		[Fact]
		public void TheModelTheCoreTakesIsLoadedUnderTheModelController()
		{
			using (var game = NewGame())
			using (var loads = new Loads())
			{
				// Like Trainer, this bundle is found by the prefab name in lower case with
				// .unity3d added.
				File.WriteAllText(Bundle("barsglider.unity3d"), "BarsGlider.prefab: weldetro.Model\n");
				// 21 and 22 have bundles, while 23, Ghost, has none and is used to check a failed
				// load.
				game.Sql("insert into models(id, resource, enabled) values (21, 'Models/Trainer', 1), (22, 'Aircraft/BarsGlider', 1), (23, 'Models/Ghost', 1)");
				game.Sql("update sim_states set value = 21 where param = 'model_id'");
				var lm = LoadingManager.instance;
				var mc = game.app.modelController;
				var first = mc.modelAvatar;

				// The workshop shows the stored model, handed back by the core, in place of the host's.
				game.app.ClickStartMenuWorkshop();
				// Waits until the first avatar is destroyed and the new controller has an avatar;
				// both checks use Unity's object-to-bool conversion.
				game.RunUntil(() => first == null && game.app.modelController.modelAvatar, 30f, "stored model");
				Assert.Equal("Trainer(Clone)", game.app.modelController.modelAvatar.name);
				// The loadModel callback names the stored model's resource, which shows that the
				// core chose the model shown.
				Assert.Contains(game.core.callbacks, c => c.eventName == "loadModel" && c.eventJson.Contains("\"arg1\":\"Models/Trainer\""));
				var trainer = game.app.modelController.modelAvatar;

				lm.SelectModelAndGoToWB(22);
				game.RunUntil(() => loads.ended == 1, 30f, "user model");
				mc = game.app.modelController;
				Assert.Equal("BarsGlider(Clone)", mc.modelAvatar.name);
				Assert.Same(mc.modelGameObject.transform, mc.modelAvatar.transform.parent);
				// The destroyed Trainer avatar compares equal to null through Unity's overloaded
				// ==.
				Assert.True(trainer == null);

				lm.SelectReferenceModelAndGoToScene(7, "Glider");
				game.RunUntil(() => loads.ended == 2, 30f, "reference model");
				Assert.Equal("Glider(Clone)", game.app.modelController.modelAvatar.name);

				game.log.Clear();
				lm.SelectModelAndGoToWB(23);
				game.RunUntil(() => loads.ended == 3, 30f, "model without a bundle");
				// A model with no bundle logs "Prefab null." followed by its resource, throws
				// nothing, leaves no avatar and still ends the load in the workbench.
				Assert.Contains("Prefab null.Models/Ghost", game.log);
				Assert.DoesNotContain(game.log, l => l.StartsWith("Exception"));
				Assert.Null(game.app.modelController.modelAvatar);
				Assert.Equal(ApplicationState.WELDETRO_STATE_WORK_BENCH, game.app.applicationState);
			}
		}

		[Fact]
		public void ReloadLoadsTheSceneryByNameAndSetsUpVolumes()
		{
			using (var game = NewGame())
			using (var loads = new Loads())
			{
				var lm = LoadingManager.instance;
				ToFlight(game);
				var model = game.app.modelController.modelAvatar;
				// This ambient emitter sits on the sound bank loader, outside the model, to show
				// that the volume reaches emitters beyond the avatar.
				var ambient = WeldetroSoundManager.instance.bankLoader.gameObject.AddComponent<WeldetroSoundEmitter>();
				game.core.postedEvents.Clear();

				// The arguments are model 1, scenery 4 (Hills) and false, which is forwarded as
				// arg2 of selectModel.
				lm.Reload(1, 4, false);
				// The core hands the chosen model back; the volume set after it loaded is reapplied at the end.
				game.RunUntil(() => game.app.modelController.modelAvatar != model, 30f, "new avatar");
				// The engine emitter and the ambient volume are set after the new avatar exists
				// but before the load ends, so their final values show the volume applied at the
				// end.
				var emitter = new GameObject("Engine").AddComponent<WeldetroSoundEmitter>();
				emitter.transform.SetParent(game.app.modelController.modelAvatar.transform, false);
				Game.Set(SettingsManager.instance, "m_AmbientVolume", 0.3f);
				game.RunUntil(() => loads.ended == 1, 30f, "modelLoadEnded");

				Assert.Equal(1, loads.started);
				Assert.Equal("Hills", SceneManager.GetActiveScene().name);
				Assert.Contains("\"arg1\":\"1\",\"arg2\":\"false\"", Last(game, "selectModel").eventJson);
				Assert.Equal("reloadComplete", game.posted.Last());
				Assert.Equal(0.3f, emitter.volume);
				Assert.Equal(0.3f, ambient.volume);
			}
		}

		[Fact]
		public void ReloadOnTheWorkbenchReloadsTheWorkbench()
		{
			using (var game = NewGame())
			using (var loads = new Loads())
			{
				var lm = LoadingManager.instance;
				lm.SelectModelAndGoToWB(1);
				game.RunUntil(() => loads.ended == 1, 30f, "workbench");
				game.core.postedEvents.Clear();

				// With no arguments, a reload on the workbench stays there and posts selectModel
				// again for current model 1.
				lm.Reload();
				game.RunUntil(() => loads.ended == 2, 30f, "reload");

				Assert.Contains("OnLevelWasLoaded", game.posted);
				Assert.Equal("Workbench_Release", SceneManager.GetActiveScene().name);
				Assert.Contains("\"arg1\":\"1\"", Last(game, "selectModel").eventJson);
				Assert.Contains("\"6\"", Last(game, "setModelState").eventJson);
			}
		}

		[Fact]
		public void LoadingAModelBuildsItFromItsBundleUnderTheController()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				var mc = game.app.modelController;
				var old = mc.modelAvatar;
				// The shadows setting is set before the load and shows up as the controller's
				// shadowQuality.
				game.app.SetSetting("shadows", "high");

				lm.LoadModel("Models/Glider");
				// A single frame is enough for this load to finish.
				game.Step();

				var model = mc.modelAvatar;
				Assert.Equal("Glider(Clone)", model.name);
				Assert.Same(mc.modelGameObject.transform, model.transform.parent);
				Assert.Same(mc, model.modelController);
				Assert.True(model.isInitialised);
				// The previous avatar has been destroyed.
				Assert.True(old == null);
				Assert.False(mc.isLoading);
				Assert.Equal(EShadows.E_SHADOWS_HIGH, mc.shadowQuality);
				Assert.Contains("\"arg1\":\"Models/Glider\"", Last(game, "modelLoaded").eventJson);
				Assert.Contains(lm.modelAssetBundles, b => b && b.name == "glider.unity3d");
			}
		}

		[Fact]
		public void NetworkModelsAreMarkedAndTheirBundlesAreNotTracked()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				var mc = game.app.modelController;

				// A network avatar loads the glider bundle but does not add it to
				// modelAssetBundles.
				var avatar = lm.CreateModelNetworkAvatar("Glider");
				Assert.NotNull(avatar);
				Assert.True(lm.IsAssetBundleLoaded(Bundle("glider.unity3d")));
				Assert.DoesNotContain(lm.modelAssetBundles, b => b && b.name == "glider.unity3d");

				// LoadNetworkModel is a coroutine; it is run on the application, and the
				// controller's isLoading going false marks its end, within 1 s.
				game.app.StartCoroutine(lm.LoadNetworkModel("Glider", mc));
				game.RunUntil(() => !mc.isLoading, 1f, "network model");
				Assert.True(mc.modelAvatar.isNetworkAvatar);
				Assert.True(mc.modelAvatar.isInitialised);
				Assert.Same(mc.modelGameObject.transform, mc.modelAvatar.transform.parent);
				Assert.Equal("modelLoaded", game.posted.Last());
			}
		}

		[Fact]
		public void BundleNamesMatchLowercaseWithAndWithoutExtension()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				// The "prefabs/" prefix and the folder are dropped and the name is lowercased with
				// .unity3d added: "prefabs/Models/Trainer" becomes trainer.unity3d.
				string trainer = lm.GetBundlePathFromPrefab("prefabs/Models/Trainer");
				Assert.Equal(Bundle("trainer.unity3d"), trainer);
				Assert.True(lm.IsAssetBundleLoaded(trainer));
				Assert.Equal("trainer.unity3d", lm.GetLoadedBundle(trainer).name);
				// Lookups match the path exactly, so "Trainer.unity3d" and the trainer path
				// without an extension are not found.
				Assert.False(lm.IsAssetBundleLoaded(Bundle("Trainer.unity3d")));
				Assert.Null(lm.GetLoadedBundle(Bundle("trainer")));

				// No "biplane.unity3d": the bundle named just "biplane" is used, and tracked once.
				Assert.Equal("Biplane(Clone)", lm.CreateModelAvatar("Models/Biplane").name);
				Assert.NotNull(lm.CreateModelAvatar("Biplane"));
				Assert.Single(lm.modelAssetBundles, b => b && b.name == "biplane");
			}
		}

		[Fact]
		public void UnusedModelBundlesAreUnloadedAndUsedOnesKept()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				lm.LoadModel("Glider");
				var glider = game.app.modelController.modelAvatar;
				// The Glider prefab's setup data names reference model 7, whose resource is Models/Glider.
				Game.Set(glider.referenceModelSetupData, "m_ReferenceId", 7);
				// The Trainer bundle was loaded and tracked during the NewGame steps.
				var trainerBundle = lm.GetLoadedBundle(Bundle("trainer.unity3d"));
				Assert.Contains(trainerBundle, lm.modelAssetBundles);
				game.Step();

				lm.UnloadUnusedModelBundles();
				// The Trainer bundle object is destroyed by the unload, so Unity's == reports it
				// as null.
				Assert.True(trainerBundle == null);
				Assert.False(lm.IsAssetBundleLoaded(Bundle("trainer.unity3d")));
				Assert.Equal(new[] { "glider.unity3d" }, lm.modelAssetBundles.Where(b => b).Select(b => b.name));

				// A null model unloads nothing; the glider avatar unloads its own bundle and
				// leaves no live entry in the list.
				lm.UnloadModelBundle(null);
				Assert.True(lm.IsAssetBundleLoaded(Bundle("glider.unity3d")));
				lm.UnloadModelBundle(glider);
				Assert.False(lm.IsAssetBundleLoaded(Bundle("glider.unity3d")));
				Assert.DoesNotContain(lm.modelAssetBundles, b => b);
			}
		}

		[Fact]
		public void ResetGoesThroughTheCoreAfterADelayAndOnSpace()
		{
			using (var game = NewGame())
			{
				var mc = game.app.modelController;
				var camera = CameraManager.instance;
				// The start position is (1, 2, 3); the core's x is then set to 50 so that the
				// reset can be seen overwriting it.
				game.app.SetStartTransform(new Vector3(1, 2, 3), Quaternion.identity);
				var state = game.core.weldetroState;
				state.modelData.position.x = 50;
				game.core.weldetroState = state;
				game.Run(1f);

				// An immediate reset writes the start pose to the core mirrored on z, (1, 2, -3),
				// stamps the camera's reset time and zeroes the controller's timer.
				game.app.ResetModel();
				var pose = game.core.weldetroState.modelData.position;
				Assert.Equal(new[] { 1f, 2f, -3f }, new[] { pose.x, pose.y, pose.z });
				Assert.Equal(Time.time, camera.modelResetTime);
				Assert.Equal(0f, mc.timeSinceReset);

				// With a 2 s delay, the timer keeps growing past 1.4 s at 1.5 s; by 2.5 s the
				// reset has run, so it is below 1.
				game.app.ResetModel(2f);
				game.Run(1.5f);
				Assert.True(mc.timeSinceReset > 1.4f);
				game.Run(1f);
				Assert.True(mc.timeSinceReset < 1f);

				game.Run(1f);
				// A Space key-down alone, with no key-up, triggers a reset on that frame.
				EngineLoop.QueueEvent(new Event { type = EventType.KeyDown, keyCode = KeyCode.Space });
				game.Step();
				Assert.Equal(Time.time, camera.modelResetTime);
			}
		}

		[Fact]
		public void CSharpPlanesStayAtTheRootAndResetFiveAboveTheStart()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				var mc = game.app.modelController;
				// A setup asset with C# plane physics is put on the Trainer prefab in the loaded
				// bundle before LoadModel, so the avatar built from it has that type.
				var setup = ScriptableObject.CreateInstance<ModelSetupData>();
				Game.Set(setup, "m_PhysicsType", Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLANE_CSHARP);
				var prefab = lm.GetLoadedBundle(Bundle("trainer.unity3d")).LoadAsset<GameObject>("Trainer.prefab");
				Game.Set(prefab.GetComponent<Model>(), "m_ReferenceModelSetupData", setup);

				lm.LoadModel("Trainer");
				// Such avatars stay at the scene root instead of being parented under the
				// controller.
				Assert.Null(mc.modelAvatar.transform.parent);

				// The velocities and the 90° turn give the reset something to clear.
				var body = mc.gameObject.AddComponent<Rigidbody>();
				body.velocity = new Vector3(4, 0, 0);
				body.angularVelocity = new Vector3(0, 1, 0);
				mc.transform.rotation = Quaternion.Euler(0, 90, 0);
				game.app.SetStartTransform(new Vector3(1, 2, 3), Quaternion.identity);
				var state = game.core.weldetroState;
				state.modelData.position.x = 50;
				game.core.weldetroState = state;

				game.app.ResetModel();
				// The reset works on the transform and rigidbody directly: start plus 5 up gives
				// (1, 7, 3), with identity rotation and zero velocities. The core's x stays at 50,
				// and the camera's reset time is still stamped.
				Assert.Equal(new Vector3(1, 7, 3), mc.transform.position);
				Assert.Equal(Quaternion.identity, mc.transform.rotation);
				Assert.Equal(Vector3.zero, body.velocity);
				Assert.Equal(Vector3.zero, body.angularVelocity);
				Assert.Equal(50f, game.core.weldetroState.modelData.position.x);
				Assert.Equal(Time.time, CameraManager.instance.modelResetTime);
			}
		}

		[Fact]
		public void AMissingBundleLogsPrefabNullAndThrowsNothing()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				var mc = game.app.modelController;
				var old = mc.modelAvatar;
				game.log.Clear();

				// A name with no bundle logs "Prefab null." followed by the name, destroys the old
				// avatar, clears isLoading and still posts modelLoaded with that name; the network
				// variant returns null.
				lm.LoadModel("Missing");
				game.Step();

				Assert.Contains("Prefab null.Missing", game.log);
				Assert.DoesNotContain(game.log, l => l.StartsWith("Exception"));
				Assert.Null(mc.modelAvatar);
				Assert.True(old == null);
				Assert.False(mc.isLoading);
				Assert.Contains("\"arg1\":\"Missing\"", Last(game, "modelLoaded").eventJson);
				Assert.Null(lm.CreateModelNetworkAvatar("Missing"));
			}
		}

		[Fact]
		public void ComponentAndThumbnailBundlesFollowTheirRules()
		{
			using (var game = NewGame())
			{
				var lm = LoadingManager.instance;
				// Scene-ready on the start scene loads no component bundle.
				game.app.TriggerSceneReady(SceneManager.GetActiveScene(), LoadSceneMode.Single);
				Assert.False(lm.IsAssetBundleLoaded(Bundle("components_rx.unity3d")));

				SceneManager.LoadScene("Workbench_Release");
				game.Step();
				// Scene-ready on the workbench scene loads the component bundles, such as canopies
				// and rx.
				game.app.TriggerSceneReady(SceneManager.GetActiveScene(), LoadSceneMode.Single);
				var canopies = lm.GetLoadedBundle(Bundle("components_canopies.unity3d"));
				Assert.NotNull(canopies);
				Assert.True(lm.IsAssetBundleLoaded(Bundle("components_rx.unity3d")));
				// Asking for a loaded component bundle returns the same object; an unknown one
				// such as "Rotors" gives null and logs nothing.
				Assert.Same(canopies, lm.LoadComponentBundle("canopies"));
				game.log.Clear();
				Assert.Null(lm.LoadComponentBundle("Rotors"));
				Assert.Empty(game.log);

				lm.UnloadAllComponentBundles();
				Assert.True(canopies == null);
				Assert.False(lm.IsAssetBundleLoaded(Bundle("components_rx.unity3d")));

				// Thumbnails and wallpapers stay until quitting; component thumbnails leave outside the workbench.
				Assert.NotNull(lm.thumbsSceneryAssetBundle);
				lm.UnloadSceneThumbsBundle();
				lm.UnloadWallpapersBundle();
				Assert.NotNull(lm.thumbsSceneryAssetBundle);
				Assert.NotNull(lm.wallpapersBundle);
				// Only with isQuitting set do the scenery thumbnail and wallpaper unloads clear
				// their fields.
				game.app.isQuitting = true;
				lm.UnloadSceneThumbsBundle();
				lm.UnloadWallpapersBundle();
				Assert.Null(lm.thumbsSceneryAssetBundle);
				Assert.Null(lm.wallpapersBundle);
				lm.UnloadThumbsComponentsBundle();
				Assert.Null(lm.thumbsComponentsAssetBundle);
			}
		}
	}
}
