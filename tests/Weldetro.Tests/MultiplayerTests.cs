/*
 * Tests the multiplayer flow inside the Game harness: connecting to the Photon lobby, hosting and
 * joining rooms, the online menu's session rows, scene and model loads that pause Photon's message
 * queue, the ship spawner, and extrapolation of remote poses. Helpers build the shared starting
 * states. Flight loads the "Field" scene, Connect waits for the lobby, and Hosting combines both
 * with a created room. Row builds a menu row wired like the prefab, and RemoteShip makes a ship
 * copy owned by another player. Time moves with game.Step in frames and with game.Run, RunUntil or
 * EngineLoop.Step in seconds, so many assertions depend on exact timing.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using weldetro;
using Xunit;

namespace Weldetro.Tests
{
	/// <summary>Photon connection, rooms, the session list, the spawner and extrapolation (in-process Photon stand-in).</summary>
	public class MultiplayerTests
	{
		/// <summary>
		/// Scenery 2 matches the "Field" row the tests insert, so room properties, row scene ids
		/// and the loaded scene all agree.
		/// </summary>
		private static weldetro.json.session Session(string id)
		{
			return new weldetro.json.session { id = id, name = "My room", type = "freeflight", scenery = "Field", sceneryId = 2, canJoin = true };
		}

		/// <summary>From the start menu into the flight scene "Field" (scenery 2), until the scene is ready.</summary>
		private static void Flight(Game game)
		{
			game.Step(3);
			// The scenery row and the current scene id are set before the start-menu click,
			// because the flight scene checked later is "Field", scenery 2.
			game.Sql("INSERT INTO sceneries (id, name) VALUES (2, 'Field')");
			game.db.SetCurrentSceneId(2);
			bool ready = false;
			// The handler is attached before the click so a sceneReady raised during the load is
			// not missed.
			ApplicationManager.sceneReady += (s, m) => ready = true;
			game.app.ClickStartMenuCurrentScene();
			// Waits up to 60 s of game time for the scene.
			game.RunUntil(() => ready, 60f, "scene ready");
		}

		private static void Connect(Game game)
		{
			MultiplayerConnector.instance.Connect();
			// Connect returns at once. The lobby flag turns true only on later frames: the first
			// test shows two frames to connect and one more to join the lobby.
			game.RunUntil(() => MultiplayerConnector.isLobbyReady, 5f, "lobby");
		}

		/// <summary>
		/// A session row in the shown online menu, as the row prefab has it: its Button calls
		/// ClickSession, and the row takes the pointer click too.
		/// </summary>
		private static OnlineMenuSessionItem Row(string sessionId, weldetro.json.session session)
		{
			var menu = UIManager.instance.onlineMenu;
			// The dialog is shown first so the row is created under a visible menu.
			menu.dialog.Show();
			var row = new GameObject("Row " + sessionId).AddComponent<OnlineMenuSessionItem>();
			row.transform.SetParent(menu.transform, false);
			row.m_Button = row.gameObject.AddComponent<Button>();
			// A row built in code has no prefab wiring, so the Button listener is added by hand.
			row.m_Button.onClick.AddListener(row.ClickSession);
			row.owner = menu;
			row.sessionId = sessionId;
			// The scene id is kept as text, so scenery 2 becomes "2", the value selectedSceneId is
			// compared with.
			row.sceneId = session.sceneryId.ToString();
			row.session = session;
			return row;
		}

		private static void Click(OnlineMenuSessionItem row)
		{
			// A single Click fires both the Button and the pointer handler, as one real press
			// does. The tests count it as one press toward the double-click timing.
			row.m_Button.onClick.Invoke();
			row.OnPointerClick(new PointerEventData(null));
		}

		[Fact]
		public void ConnectJoinsTheLobbyWithTheSavedRegionAndDisconnectClearsIt()
		{
			using (var game = new Game())
			{
				// The region is saved before the first frames so Connect picks it up as the
				// preferred region.
				PlayerPrefs.SetInt("MultiplayerRegion", (int)CloudRegionCode.asia);
				game.Step(3);
				var mc = MultiplayerConnector.instance;

				mc.Connect();
				// A second Connect while the first is pending is ignored: Assert.Single proves
				// only one "Connecting." line is logged.
				mc.Connect();
				Assert.Single(game.log, "Connecting.");
				Assert.Equal(CloudRegionCode.asia, PhotonNetwork.PhotonServerSettings.PreferredRegion);
				Assert.False(MultiplayerConnector.isConnected);

				// Connecting takes two frames; joining the lobby takes one more.
				game.Step(2);
				Assert.True(MultiplayerConnector.isConnected);
				Assert.Equal("Player", PhotonNetwork.playerName);
				game.Step();
				Assert.True(MultiplayerConnector.isLobbyReady);
				Assert.True(PhotonNetwork.insideLobby);
				// Only log lines ending in a period are compared, so other log output does not
				// matter.
				Assert.Equal(new[] { "Connecting.", "Connected to server.", "Joined lobby." }, game.log.Where(l => l.EndsWith(".")));

				mc.Disconnect();
				// Disconnect finishes within two frames, and it clears the connected and lobby
				// flags together.
				game.Step(2);
				Assert.Contains("Disconnected.", game.log);
				Assert.True(MultiplayerConnector.isDisconnected);
				Assert.False(MultiplayerConnector.isConnected);
				Assert.False(MultiplayerConnector.isLobbyReady);
			}
		}

		[Fact]
		public void SessionRoomIsHostedWithANetworkPilotThenLeftJoinFailsAndDisconnects()
		{
			using (var game = new Game())
			{
				Flight(game);
				Connect(game);
				var avatar = game.app.modelController.modelAvatar;
				Assert.NotNull(avatar);

				game.app.currentSession = Session("room1");
				// CreateRoomOnLevelLoad is a coroutine, so the room exists only after some frames.
				// The extra Step gives the pilot time to be made once the room is joined.
				game.app.StartCoroutine(game.app.CreateRoomOnLevelLoad());
				game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");
				game.Step();

				// The host publishes the scenery it flies; the pilot is made through Photon and takes the avatar.
				var room = PhotonNetwork.room;
				Assert.Equal("room1", room.Name);
				Assert.True(MultiplayerConnector.isHost);
				Assert.Equal("Field", room.CustomProperties["scenery"]);
				Assert.Equal(2, room.CustomProperties["sceneryId"]);
				Assert.Equal(true, room.CustomProperties["canJoin"]);
				var pilot = game.app.modelController;
				Assert.True(pilot.isNetworkPlayer);
				Assert.Equal(PhotonNetwork.player.ID, pilot.playerId);
				Assert.True(pilot.GetComponent<PhotonView>().isMine);
				Assert.Same(avatar, pilot.modelAvatar);
				Assert.Same(pilot, avatar.modelController);
				// SkipWhile drops everything posted before joinedRoom, so the assertion requires
				// these two names to be the last events posted, in this order.
				Assert.Equal(new[] { "joinedRoom", "createPlayerObject" }, game.posted.SkipWhile(e => e != "joinedRoom").ToArray());

				var chat = ChatHandler.Instance;
				Assert.True(chat.gameObject.activeSelf);
				// The chat channel is still unset 2.8 s after the room is joined and is set by 3.2
				// s, and it takes the room's name.
				game.Run(2.8f);
				Assert.Null(chat.channelName);
				game.Run(0.4f);
				Assert.Equal("room1", chat.channelName);

				// A model load inside the room pauses the message queue until it ends.
				bool ended = false;
				LoadingManager.modelLoadEnded += () => ended = true;
				LoadingManager.instance.SelectModelAndGoToScene(game.db.GetCurrentModelId());
				// The pause is checked right after the call, so starting a model load pauses the
				// queue at once, not on a later frame.
				Assert.False(PhotonNetwork.isMessageQueueRunning);
				game.RunUntil(() => ended, 30f, "model load end");
				Assert.True(PhotonNetwork.isMessageQueueRunning);
				Assert.False(PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork);

				// Leaving the room turns the pilot back into a local player, keeps the same
				// avatar, and turns chat off.
				PhotonNetwork.LeaveRoom();
				game.RunUntil(() => PhotonNetwork.insideLobby, 2f, "lobby");
				Assert.False(game.app.modelController.isNetworkPlayer);
				Assert.Same(avatar, game.app.modelController.modelAvatar);
				Assert.False(chat.gameObject.activeSelf);
				Assert.Null(chat.channelName);
				Assert.Contains("leftRoom", game.posted);
				Assert.Contains("Left room.", game.log);

				// After leaving, the lobby lists room1 with 0 of 5 players and the properties it
				// published.
				var listed = MultiplayerConnector.getSessionInfo(PhotonNetwork.GetRoomList().Single());
				Assert.Equal(new object[] { "room1", "My room", "Field", 2, true, 0, 5 },
					new object[] { listed.id, listed.name, listed.scenery, listed.sceneryId, listed.canJoin, listed.numCurrentPlayers, listed.numMaxPlayers });

				// An unknown session id makes the join fail. Within three frames the app logs the
				// failure and is back on StartMenu.
				game.app.sessionId = "unknown";
				game.app.joinRoomOnLevelLoad = true;
				game.app.JoinRoomLevelLoad();
				Assert.True(MultiplayerConnector.isJoiningRoom);
				game.Step(3);
				Assert.Contains("Join room failed.", game.log);
				Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);

				// DisconnectAndLeaveRoom also clears autoConnect and isOnline, as the last
				// assertion checks.
				game.app.DisconnectAndLeaveRoom();
				game.Step(2);
				Assert.True(MultiplayerConnector.isDisconnected);
				Assert.False(game.app.autoConnect || game.app.isOnline);
			}
		}

		[Fact]
		public void SessionRowSelectsOnClickAndJoinsAsGuestTenSecondsAfterTheSceneIsReady()
		{
			using (var game = new Game())
			{
				game.Step(3);
				game.Sql("INSERT INTO sceneries (id, name) VALUES (2, 'Field')");
				Connect(game);
				// Creating and leaving room1 puts it in the lobby's room list, which is where the
				// row's session comes from.
				ServerOptions.CreateRoom("room1", Session("room1"), 5);
				game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");
				PhotonNetwork.LeaveRoom();
				game.RunUntil(() => PhotonNetwork.insideLobby, 2f, "lobby");

				var info = PhotonNetwork.GetRoomList().Single();
				var row = Row(info.Name, MultiplayerConnector.getSessionInfo(info));
				var other = Row("room2", Session("room2"));
				var menu = UIManager.instance.onlineMenu;

				Click(row);
				game.Step();
				Assert.Equal("room1", menu.selectedSessionId);
				Assert.Equal("2", menu.selectedSceneId);
				Assert.Same(row.session, menu.selectedSession);
				// The first click only selects. The chosen row turns to RGB 77,131,37, the other
				// row stays at 34,34,34, and no join is scheduled.
				Assert.Equal(new Color(77f / 255f, 131f / 255f, 37f / 255f), row.m_Button.colors.normalColor);
				Assert.Equal(new Color(34f / 255f, 34f / 255f, 34f / 255f), other.m_Button.colors.normalColor);
				Assert.False(game.app.joinRoomOnLevelLoad);

				float readyTime = -1f;
				ApplicationManager.sceneReady += (s, m) => readyTime = Time.time;
				game.Run(1f);
				// This click comes 1 s after the first, inside the two-second window, so it is
				// taken as a double click and schedules the join for after the scene loads.
				Click(row);
				Assert.True(game.app.joinRoomOnLevelLoad);
				Assert.Equal("room1", game.app.sessionId);
				game.RunUntil(() => readyTime > 0f, 60f, "scene ready");
				Assert.Equal("Field", SceneManager.GetActiveScene().name);
				// The guest is still outside any room 9.9 s after sceneReady and inside one within
				// the next second, so the join waits about ten seconds from scene ready.
				game.Run(9.9f);
				Assert.False(PhotonNetwork.inRoom);
				game.RunUntil(() => PhotonNetwork.inRoom, 1f, "room joined");
				game.Step();

				// A guest passes the room's session to the core instead of publishing it.
				Assert.False(MultiplayerConnector.isHost);
				Assert.False(MultiplayerConnector.isJoiningRoom);
				var joined = game.core.postedEvents.Last(e => e.eventName == "onJoinRoom");
				// The session JSON sits in arg1 of the PluginEvent JSON, so it is parsed twice.
				var session = JsonUtility.FromJson<weldetro.json.session>(JsonUtility.FromJson<PluginEvent>(joined.eventJson).arg1);
				Assert.Equal("room1", session.id);
				Assert.Equal("My room", session.name);
				Assert.True(game.app.modelController.isNetworkPlayer);

				// Clicking the other row moves the selection. The old row returns to its normal
				// color, and the new one shows its highlighted color as its normal color.
				Click(other);
				game.Step();
				Assert.Equal(row.m_NormalColor, row.m_Button.colors.normalColor);
				Assert.Equal(other.m_HighlightedColor, other.m_Button.colors.normalColor);
			}
		}

		/// <summary>In flight over "Field" (scenery 2), hosting room1; "Ridge" is scenery 31.</summary>
		private static void Hosting(Game game)
		{
			// Adds "Ridge" (scenery 31) for the reload tests. It does not step after the room is
			// joined.
			Flight(game);
			game.Sql("INSERT INTO sceneries (id, name) VALUES (31, 'Ridge')");
			Connect(game);
			game.app.currentSession = Session("room1");
			game.app.StartCoroutine(game.app.CreateRoomOnLevelLoad());
			game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");
		}

		[Fact]
		public void ShownOnlineMenuListsARowPerRoomAndADoubleClickJoinsIt()
		{
			using (var game = new Game())
			{
				game.Step(3);
				game.Sql("INSERT INTO sceneries (id, name) VALUES (2, 'Field')");
				Connect(game);
				foreach (var session in new[] { Session("room1"), new weldetro.json.session { id = "room2", name = "Skyhawks", type = "race", scenery = "Hills", sceneryId = 2, canJoin = true } })
				{
					ServerOptions.CreateRoom(session.id, session, 4);
					game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");
					PhotonNetwork.LeaveRoom();
					game.RunUntil(() => PhotonNetwork.insideLobby, 2f, "lobby");
				}
				var menu = UIManager.instance.onlineMenu;
				// No rows exist before the dialog is shown. Showing it builds one row per lobby
				// room on the next frame.
				Assert.Empty(menu.GetComponentsInChildren<OnlineMenuSessionItem>());

				menu.dialog.Show();
				game.Step();
				var rows = menu.GetComponentsInChildren<OnlineMenuSessionItem>();
				Assert.Equal(new[] { "My room", "Skyhawks" }, rows.Select(r => r.m_NameText.text));
				Assert.Equal(new[] { "Field", "Hills" }, rows.Select(r => r.m_SceneryText.text));
				Assert.Equal(new[] { "0/4", "0/4" }, rows.Select(r => r.m_PlayersText.text));
				Assert.Equal(new[] { "room1", "room2" }, rows.Select(r => r.sessionId));
				Assert.Equal(new[] { "freeflight", "race" }, rows.Select(r => r.type));
				Assert.All(rows, r => Assert.Same(menu, r.owner));
				Assert.Equal("2", rows[1].sceneId);
				// The latency column shows Photon's round-trip time as text.
				Assert.Equal(PhotonNetwork.networkingPeer.RoundTripTime.ToString(), rows[1].m_LatencyText.text);

				// Each refresh, 3 s apart, replaces the rows.
				game.Run(3.1f);
				// The old row object is destroyed. Unity's overloaded == reports it as null, so ==
				// is used here rather than Assert.Null.
				Assert.True(rows[0] == null);
				rows = menu.GetComponentsInChildren<OnlineMenuSessionItem>();
				Assert.Equal(2, rows.Length);

				// Two pointer clicks 0.5 s apart count as a double click on room2. It then loads
				// the scene and joins within 60 s as a guest.
				rows[1].OnPointerClick(new PointerEventData(null));
				game.Run(0.5f);
				rows[1].OnPointerClick(new PointerEventData(null));
				Assert.Equal("room2", game.app.sessionId);
				game.RunUntil(() => PhotonNetwork.inRoom, 60f, "room joined");
				Assert.Equal("room2", PhotonNetwork.room.Name);
				Assert.False(MultiplayerConnector.isHost);
			}
		}

		[Fact]
		public void CreateSessionHostsTheSelectedSessionOnceTheSceneryIsReadyAndConnected()
		{
			using (var game = new Game())
			{
				game.Step(3);
				game.Sql("INSERT INTO sceneries (id, name) VALUES (31, 'Ridge')");
				var menu = UIManager.instance.onlineMenu;
				// The selected session has no id. The room name is generated and later stored back
				// as currentSession.id.
				menu.selectedSession = new weldetro.json.session { name = "skyhawks", type = "freeflight", sceneryId = 31 };

				menu.ClickCreateSession();
				bool ready = false;
				ApplicationManager.sceneReady += (s, m) => ready = true;
				game.RunUntil(() => ready, 60f, "scene ready");
				game.Run(2f);
				Assert.Equal("Ridge", SceneManager.GetActiveScene().name);
				// The scenery loads without a connection, and no room is made while offline.
				Assert.False(PhotonNetwork.inRoom);

				Connect(game);
				// Once the lobby is ready, the pending session is hosted with the selected name
				// and scenery.
				game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");
				var room = PhotonNetwork.room;
				Assert.True(MultiplayerConnector.isHost);
				Assert.False(string.IsNullOrEmpty(room.Name));
				Assert.Equal(room.Name, game.app.currentSession.id);
				Assert.Equal("skyhawks", room.CustomProperties["name"]);
				Assert.Equal(31, room.CustomProperties["sceneryId"]);
				Assert.Equal("Ridge", room.CustomProperties["scenery"]);
			}
		}

		[Fact]
		public void HostedRoomAdvertisesTheSceneryOfEachLoad()
		{
			using (var game = new Game())
			{
				Hosting(game);
				bool ended = false;
				LoadingManager.sceneLoadEnded += () => ended = true;
				// The core reports scenery 32 loaded as "CoastalRidge". The hosted room then
				// advertises that id and name.
				FlowTests.Core(game, "loadSceneryComplete", "32", null, "{\"sceneName\":\"CoastalRidge\"}");
				game.RunUntil(() => ended, 30f, "scene load end");
				Assert.Equal(32, PhotonNetwork.room.CustomProperties["sceneryId"]);
				Assert.Equal("CoastalRidge", PhotonNetwork.room.CustomProperties["scenery"]);

				ended = false;
				LoadingManager.modelLoadEnded += () => ended = true;
				// Reloading scenery 31 returns to "Ridge" and writes its id and name back into the
				// room properties.
				LoadingManager.instance.Reload(game.db.GetCurrentModelId(), 31, false);
				game.RunUntil(() => ended, 30f, "reload end");
				Assert.Equal("Ridge", SceneManager.GetActiveScene().name);
				Assert.Equal(31, PhotonNetwork.room.CustomProperties["sceneryId"]);
				Assert.Equal("Ridge", PhotonNetwork.room.CustomProperties["scenery"]);
			}
		}

		[Fact]
		public void SceneryLoadOfTheCoreRunsTheSceneLoadMachine()
		{
			using (var game = new Game())
			{
				Hosting(game);
				var events = new System.Collections.Generic.List<string>();
				LoadingManager.sceneLoadStarted += () => events.Add(PhotonNetwork.isMessageQueueRunning ? "started" : "started, paused");
				LoadingManager.sceneLoadEnded += () => events.Add(PhotonNetwork.isMessageQueueRunning ? "ended" : "ended, paused");
				var state = game.core.weldetroState;
				// Moving the model to x = 50 first lets the check after the load show that it was
				// put back at its start position.
				state.modelData.position.x = 50f;
				game.core.weldetroState = state;
				game.core.postedEvents.Clear();

				FlowTests.Core(game, "loadSceneryComplete", "32", null, "{\"sceneName\":\"CoastalRidge\"}");
				game.RunUntil(() => events.Contains("ended"), 30f, "scene load end");

				// Distinct collapses repeated raises. The load starts with the message queue
				// paused and ends with it running again.
				Assert.Equal(new[] { "started, paused", "ended" }, events.Distinct());
				Assert.Equal("CoastalRidge", SceneManager.GetActiveScene().name);
				Assert.Equal(new[] { "setModelState", "showModel" }, game.posted.Where(n => n == "setModelState" || n == "showModel"));
				// The setModelState event posted during the load carries "5" as its argument.
				Assert.Equal("5", JsonUtility.FromJson<PluginEvent>(game.core.postedEvents.Single(e => e.eventName == "setModelState").eventJson).arg1);
				Assert.Equal(game.core.modelStartPosition.x, game.core.GetModelPosition().x);
				// The load machine ends back in None once the scene load is over.
				Assert.Equal(LoadingManager.SceneLoadingState.None, LoadingManager.instance.sceneLoadingState);
			}
		}

		[Fact]
		public void SpawnerMakesTheTeamShipWhoseOwnerWritesItsPose()
		{
			using (var game = new Game())
			{
				game.Step(3);
				Connect(game);
				ServerOptions.CreateRoom("room1", Session("room1"), 5);
				game.RunUntil(() => PhotonNetwork.inRoom, 2f, "room");

				// The spawned ship carries its team as an int in its instantiation data and is
				// owned locally.
				new GameObject("Spawner").AddComponent<PlayerSpawner>().CreateLocalPlayer(Team.Blue);
				var ship = GameObject.Find("Ship(Clone)");
				Assert.NotNull(ship);
				var view = ship.GetComponent<PhotonView>();
				Assert.Equal(new object[] { (int)Team.Blue }, view.instantiationData);
				Assert.True(view.isMine);
				var extrapolation = ship.GetComponent<ObjectExtrapolation>();
				// Extrapolation stays off on the owner's copy, since the owner sets its pose
				// directly.
				Assert.False(extrapolation.enabled);

				ship.transform.localPosition = new Vector3(1, 2, 3);
				ship.transform.localRotation = Quaternion.Euler(0, 30, 0);
				// A writing stream (true) collects what the owner sends: local position, then
				// local rotation.
				var stream = new PhotonStream(true, null);
				extrapolation.OnPhotonSerializeView(stream, new PhotonMessageInfo());
				Assert.Equal(new object[] { ship.transform.localPosition, ship.transform.localRotation }, stream.ToArray());
			}
		}

		/// <summary>A copy of Resources/Ship owned by another player, made at the origin, with frames of 0.5 s.</summary>
		private static ObjectExtrapolation RemoteShip()
		{
			var prefab = Resources.Load<GameObject>("Ship");
			var view = prefab.GetComponent<PhotonView>();
			// The owner id is set on the prefab's view only long enough to instantiate, so the
			// copy belongs to player 2. It is then reset so the loaded prefab is not left changed.
			Game.Set(view, "m_OwnerId", 2);
			var copy = Object.Instantiate(prefab);
			Game.Set(view, "m_OwnerId", 0);
			return copy.GetComponent<ObjectExtrapolation>();
		}

		private static void Receive(ObjectExtrapolation ship, Vector3 position, Quaternion rotation)
		{
			// A reading stream (false) preloaded with a position and rotation, as a remote update
			// arrives.
			ship.OnPhotonSerializeView(new PhotonStream(false, new object[] { position, rotation }), new PhotonMessageInfo());
		}

		[Fact]
		public void RemoteCopyUnderAMovedParentMovesOnFromItsLastTwoLocalPoses()
		{
			using (var game = new Game(false))
			{
				var ship = RemoteShip();
				Assert.True(ship.enabled);
				var carrier = new GameObject("Carrier").transform;
				carrier.position = new Vector3(10, 0, 0);
				carrier.rotation = Quaternion.Euler(0, 90, 0);
				// Passing false keeps the local values, so the ship's local pose is independent of
				// the carrier's offset and turn.
				ship.transform.SetParent(carrier, false);
				EngineLoop.Step(0.5f);
				EngineLoop.Step(0.5f);
				// Poses arrive at t = 1 s and t = 2 s, so the two samples are 1 s apart, a speed
				// of 2 units a second along x.
				Receive(ship, new Vector3(2, 0, 0), Quaternion.identity);
				EngineLoop.Step(0.5f);
				EngineLoop.Step(0.5f);
				Receive(ship, new Vector3(4, 0, 0), Quaternion.Euler(0, 10, 0));
				// A received pose is applied to the local position at once.
				Assert.Equal(new Vector3(4, 0, 0), ship.transform.localPosition);

				// 2 s after the last pose: 2 units a second more, and the 10 degree turn twice over.
				for (int i = 0; i < 4; i++)
				{
					EngineLoop.Step(0.5f);
				}
				Assert.Equal(4f, Time.time);
				Assert.True(Vector3.Distance(new Vector3(8, 0, 0), ship.transform.localPosition) < 1e-4f);
				Assert.True(Quaternion.Euler(0, 20, 0) == ship.transform.localRotation);
			}
		}

		[Fact]
		public void OfflineModeConnectsButIsNotCountedAsConnected()
		{
			using (var game = new Game())
			{
				// OfflineMode switches Photon to offline mode within the first frames.
				new GameObject("Offline").AddComponent<OfflineMode>();
				game.Step(3);
				Assert.True(PhotonNetwork.offlineMode);
				Assert.True(PhotonNetwork.connected);
				Assert.Contains("Connected to server.", game.log);
				// Offline mode reports connected and logs "Connected to server.", but the
				// connector's own flag stays false.
				Assert.False(MultiplayerConnector.isConnected);
			}
		}

		[Fact]
		public void ReconnectConnectsWhetherOrNotAConnectionIsLeftToDrop()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var mc = MultiplayerConnector.instance;
				// With no connection to drop, Reconnect just connects: no "Disconnected." line is
				// logged.
				mc.Reconnect();
				game.RunUntil(() => MultiplayerConnector.isLobbyReady, 2f, "lobby");
				Assert.DoesNotContain("Disconnected.", game.log);
				Assert.False(MultiplayerConnector.IsReconnecting);

				game.log.Clear();
				mc.Reconnect();
				// With a live connection, Reconnect first disconnects, then runs the full connect
				// sequence, and clears IsReconnecting at the end.
				game.Step(2);
				game.RunUntil(() => MultiplayerConnector.isLobbyReady, 2f, "lobby again");
				Assert.Equal(new[] { "Disconnected.", "Connecting.", "Connected to server.", "Joined lobby." }, game.log.Where(l => l.EndsWith(".")));
				Assert.False(MultiplayerConnector.IsReconnecting);
			}
		}

		[Fact]
		public void SecondClickJoinsOnlyWithinTheTwoSecondCountdown()
		{
			using (var game = new Game())
			{
				game.Step(3);
				game.Sql("INSERT INTO sceneries (id, name) VALUES (2, 'Field')");
				var row = Row("room1", Session("room1"));
				Click(row);
				game.Run(2.1f);
				// At 2.1 s this click falls outside the first click's two-second countdown, so it
				// does not join, but it starts a new countdown.
				Click(row);
				Assert.False(game.app.joinRoomOnLevelLoad);
				game.Run(1.9f);
				// At 1.9 s after the previous click, this one falls inside the countdown. It
				// schedules the join and stores the session and scene id 2.
				Click(row);
				Assert.True(game.app.joinRoomOnLevelLoad);
				Assert.Equal("room1", game.app.sessionId);
				Assert.Same(row.session, game.app.currentSession);
				Assert.Equal(2, game.db.GetCurrentSceneId());
			}
		}

		[Theory]
		[InlineData(9f, true)]
		[InlineData(10f, false)]
		public void RemoteCopySkipsSpeedsOfAThousandSquaredOrMore(float y, bool moves)
		{
			using (var game = new Game(false))
			{
				var ship = RemoteShip();
				EngineLoop.Step(0.5f);
				EngineLoop.Step(0.5f);
				// From the origin in 1 s: the speed squared is 30² + y².
				var pose = new Vector3(30, y, 0);
				Receive(ship, pose, Quaternion.identity);
				EngineLoop.Step(0.5f);
				// The pose arrives at t = 1 s and is checked at t = 1.5 s. If y = 9, the speed
				// squared is 981, so the ship moves on to 1.5 × pose = (45, 13.5, 0). If y = 10,
				// the speed squared is 1000, and the ship stays at the received pose.
				var expected = moves ? pose * 1.5f : pose;
				Assert.True(Vector3.Distance(expected, ship.transform.position) < 1e-4f);
			}
		}
	}
}
