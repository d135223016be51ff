/*
 * Xunit tests that drive a Game frame by frame and check how the app quits and how its calls reach
 * the core. Each test builds a Game in a using block and steps three frames so the app is up. It
 * then acts through game.app, Application or MultiplayerConnector, and reads the results back from
 * game.core and the singletons' instance fields. Quit is checked in two phases. Right after
 * Application.Quit the request is held back while teardown starts, and only after RunUntil sees
 * Application.hasQuit has the core been destroyed, once.
 */
using System.Linq;
using PhotonChatUI;
using UnityEngine;
using weldetro;
using WeldetroTypes;
using Xunit;

namespace Weldetro.Tests
{
	public class QuitTests
	{
		[Fact]
		public void QuitCancelsTheFirstRequestAndTearsDownBeforeQuitting()
		{
			using (var game = new Game())
			{
				game.Step(3);
				// Held before quitting because the quit clears app.modelController; keeping the
				// reference lets the test check the destroyed object itself afterwards.
				var pilot = game.app.modelController;
				Application.Quit();
				game.Step(3);

				// The first request is cancelled: the teardown runs and the core is still there.
				Assert.False(Application.hasQuit);
				Assert.True(game.app.isQuitting);
				Assert.False(pilot.gameObject.activeSelf);
				Assert.True(Chat.Instance.isDisconnected);
				Assert.True(game.core.isLoaded);

				game.RunUntil(() => Application.hasQuit, 20f, "quit");
				// Exactly one destroy: the cancelled first request must not already have torn the
				// core down.
				Assert.Equal(1, game.core.destroyCount);
				Assert.False(game.core.isLoaded);
				Assert.False(pilot);
				Assert.Null(game.app.modelController);
				Assert.Null(Transmitter.instance);
				Assert.Null(TrainingManager.instance);
				Assert.Null(WeldetroInputManager.instance);
				Assert.Null(UIStateManager.instance);
				Assert.Null(UIManager.instance);
				Assert.Null(WeldetroSoundManager.instance);
				Assert.Null(CameraManager.instance);
				Assert.Empty(AssetBundle.GetAllLoadedAssetBundles());
			}
		}

		[Fact]
		public void QuitDisconnectsFromTheServerBeforeTheCoreGoes()
		{
			using (var game = new Game())
			{
				game.Step(3);
				MultiplayerConnector.instance.Connect();
				game.RunUntil(() => MultiplayerConnector.isConnected, 5f, "connected");

				Application.Quit();
				// 3.5 seconds is long enough to see the disconnect but not the whole quit, so the
				// core must still be loaded here.
				game.Run(3.5f);
				Assert.True(MultiplayerConnector.isDisconnected);
				Assert.True(game.core.isLoaded);

				game.RunUntil(() => Application.hasQuit, 20f, "quit");
				Assert.Equal(1, game.core.destroyCount);
			}
		}
	}

	public class CoreCallTests
	{
		[Fact]
		public void CallsThatPassThroughReachTheCore()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var app = game.app;

				var tree = new GameObject("Tree");
				var rock = new GameObject("Rock").AddComponent<Collider>();
				var other = new GameObject("Pole").AddComponent<Collider>();
				// One collision with impulse (0, 2, 0) and two contact points on different
				// colliders, at x 1 and x 2.
				var hit = new Collision(tree, new Vector3(0, 2, 0),
					new ContactPoint(new Vector3(1, 0, 0), Vector3.up, rock),
					new ContactPoint(new Vector3(2, 0, 0), Vector3.up, other));
				app.AddWeldetroCollision(hit);
				// The app turns the collision into one core record per contact point. That gives
				// two here, each with impulse y 2, both sharing one id, in contact order with x 1
				// then 2.
				Assert.Equal(2, game.core.collisions.Count);
				Assert.All(game.core.collisions, c => Assert.Equal(2f, c.impulse.y));
				Assert.Single(game.core.collisions.Select(c => c.id).Distinct());
				Assert.Equal(new[] { 1f, 2f }, game.core.collisions.Select(c => c.contactPoint.x));
				// Removing the same collision drops both records.
				app.RemoveWeldetroCollision(hit);
				Assert.Empty(game.core.collisions);

				app.SetKinematicTransform(7, new Vector3(1, 2, 3), Quaternion.identity);
				Assert.Equal(new Vector3(1, 2, 3), game.core.kinematicTransforms[7].position);

				app.SetStartTransform(new Vector3(4, 0, 4), Quaternion.identity);
				Assert.Equal(new Vector3(4, 0, 4), game.core.modelStartPosition);

				app.SetSystemSetting("wind", "3");
				Assert.Equal("3", game.core.systemSettings["wind"]);

				// multirotor_airmode is relayed to the core as a posted event with the value in
				// arg1 of its JSON, while camera_fov goes to CameraManager's settings.
				app.HandleSetting("multirotor_airmode", "1");
				app.HandleSetting("camera_fov", "70");
				Assert.Equal("70", CameraManager.instance.settings["camera_fov"]);
				var relayed = game.core.postedEvents.Where(e => e.eventName == "multirotor_airmode").ToList();
				Assert.Single(relayed);
				Assert.Contains("\"arg1\":\"1\"", relayed[0].eventJson);

				app.PackageClick();
				Assert.Equal("packageData", game.posted.Last());
			}
		}

		[Fact]
		public void RigidBodiesAreKeptByIdAndAnUnknownIdGivesAZeroedRecord()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var body = new WeldetroRigidBodyData { id = 4 };
				body.position.y = 9f;
				game.core.rigidBodies.Add(body);
				// The update method is private, so it is reached through Game.Call; it copies the
				// core's bodies into the app so they can be looked up by id.
				Game.Call(game.app, "UpdateWeldetroRigidBodyData");

				Assert.Equal(9f, game.app.GetRigidBodyData(4).position.y);
				// An id the app does not hold, 99, gives a default record with id 0 and a zero
				// position rather than failing.
				var unknown = game.app.GetRigidBodyData(99);
				Assert.Equal(0, unknown.id);
				Assert.Equal(0f, unknown.position.y);
			}
		}

		[Fact]
		public void DebugLinesFromTheCoreAreDrawnWithZFlipped()
		{
			using (var game = new Game())
			{
				game.Step(3);
				GLDebug.instance.displayLines = true;
				// Only the line with enabled 1 is drawn; its start z of 3 comes out as -3 while
				// its end x of 1 is kept.
				var shown = new WeldetroDebugLine { enabled = 1 };
				shown.start.z = 3f;
				shown.end.x = 1f;
				game.core.debugData = new WeldetroDebugData { lines = new[] { shown, new WeldetroDebugLine { enabled = 0 } } };
				game.Step();

				Assert.True(game.core.enableDebugDisplay);
				var line = Assert.Single(GLDebug.lines);
				Assert.Equal(-3f, line.start.z);
				Assert.Equal(1f, line.end.x);
			}
		}

		[Fact]
		public void ModelCollisionIsMeasuredOnTheGroundPlaneAndTheRadiusItselfIsClear()
		{
			using (var game = new Game())
			{
				game.Step(3);
				// Height 50 shows that the vertical distance is ignored.
				game.app.modelController.transform.position = new Vector3(0, 50, 0);

				// A point 1 away with radius 2 collides; a point exactly 2 away does not, so the
				// comparison is strictly less than.
				Assert.True(game.app.IsCollidingWithModel(new Vector3(1, 0, 0), 2f));
				Assert.False(game.app.IsCollidingWithModel(new Vector3(2, 0, 0), 2f));
			}
		}

		[Fact]
		public void TheNetworkStateIsSentOncePerIntervalWhileConnected()
		{
			using (var game = new Game())
			{
				game.Step(3);
				MultiplayerConnector.instance.Connect();
				game.RunUntil(() => MultiplayerConnector.isConnected, 5f, "connected");
				// Just over one second, so at least one interval's send has happened.
				game.Run(1.1f);

				Assert.Equal(1, game.core.networkState.isConnected);
				Assert.Equal(0, game.core.networkState.isInRoom);
				Assert.Equal(-1, game.core.networkState.sceneryId);
			}
		}

		[Fact]
		public void WorkbenchComponentDataIsRebuiltWhileFlightDataIsKept()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var avatar = new GameObject("Avatar").AddComponent<Model>();
				game.app.modelController.modelAvatar = avatar;

				// In flight the existing entry is left alone; in the workbench the update rebuilds
				// the data, and this bare avatar has no components, so the dictionary ends empty.
				avatar.componentDataByClass[3] = new WeldetroModelComponentData { id = 3 };
				game.app.applicationState = ApplicationState.WELDETRO_STATE_FLIGHT;
				Game.Call(game.app, "UpdateWeldetroComponentData");
				Assert.Single(avatar.componentDataByClass);

				game.app.applicationState = ApplicationState.WELDETRO_STATE_WORK_BENCH;
				Game.Call(game.app, "UpdateWeldetroComponentData");
				Assert.Empty(avatar.componentDataByClass);
			}
		}
	}
}
