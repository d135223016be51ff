/*
 * Runs the application's lifecycle from one Unity behaviour. Start creates the native-side
 * application manager, sizes the input-state arrays and hooks Photon and scene events. Plugin
 * setup then hands the native plugin its callbacks, folder paths, a resolution list and a JSON
 * settings blob before Load. Room join and leave handlers swap the local player object between a
 * locally instantiated prefab and a Photon-networked one, moving the existing model avatar across
 * when there is one. Quitting is intercepted so a coroutine can tear managers down frame by frame
 * before quitting for real, and every call through the pluginManager field is guarded by
 * m_EnableDLL.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using PhotonChatUI;
using DbgTools;
using UnityEngine;
using ExitGames;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using weldetro.json;
using FB;
using Debug = UnityEngine.Debug;

namespace weldetro {
public partial class ApplicationManager : FBBehaviour {

	/// <summary>
	/// Prepares the session and pushes setup data to the native plugin. bGotoScene picks between
	/// entering startScene directly and starting in the workbench. Any exception is logged with its
	/// message and stack trace, and the remaining steps are skipped.
	/// </summary>
	public void SetupPlugin(bool bGotoScene, int startScene) {
		try {
			// Both readiness flags start false on every call; nothing in this method sets them
			// back to true.
			isSceneReady = false;
			isModelReady = false;
			loadingStatusMessage = "Setting up physics";
			var loadingManager = LoadingManager.instance;
			if (loadingManager) {
				loadingManager.loadingState = LoadingManager.LoadingState.Start;
			}

			if (m_EnableDLL) {
				// Set plugin callback routine. This is an example of giving plugin a function to call the managed script.
				pluginCallbackDelegate = PluginCallback;
				// The delegate is kept in a field because a function pointer from
				// GetFunctionPointerForDelegate does not keep its delegate alive; if the delegate
				// were collected, native calls through the pointer would fail.
				var pfnPluginCallback = Marshal.GetFunctionPointerForDelegate(pluginCallbackDelegate);
				pluginManager.SetPluginCallback(pfnPluginCallback);

				// Set plugin callback routine which return value is needed. This is an example of plugin pulling data from the managed script.
				pluginCallbackRetDelegate = PluginCallbackRet;
				var pfnPluginCallbackRet = Marshal.GetFunctionPointerForDelegate(pluginCallbackRetDelegate);
				pluginManager.SetPluginCallbackRet(pfnPluginCallbackRet);
			}

			if (!enableRenderWindow) {
				HideWindow();
			}

			Application.targetFrameRate = 60;
			// Records the screen size at setup time; later resizes do not update it here.
			windowSize = new Vector2(Screen.width, Screen.height);

			SetupCursor();

			// The player object is created before the plugin is loaded, so the model controller
			// exists by the time the plugin starts.
			CreatePlayerObject();

			if (m_EnableDLL) {
				pluginManager.SetUseEditor(false);
				pluginManager.SetInstallFolder("./");
				pluginManager.SetAppDataFolder("../Media/");
				pluginManager.SetFlightEquationsFolder("../Data/");
				pluginManager.SetTempDataFolder("../User/Temp/");
				pluginManager.SetUserDataFolder("../User/");
			}

			if (m_EnableDLL) {
				resolution_data resData = new resolution_data();
				foreach (Resolution res in Screen.resolutions) {
					resolution_entry resEntry = new resolution_entry();
					// Each supported resolution becomes a labelled entry, for example width 1920
					// and height 1080 give the label "1920 x 1080".
					resEntry.label = res.width + " x " + res.height;
					resEntry.width = res.width;
					resEntry.height = res.height;
					resData.resolutions.Add(resEntry);
				}

				// Offered anti-aliasing choices, each a display label paired with its sample
				// count.
				resData.availableFSAA.Add(new fsaa_entry("0", 0));
				resData.availableFSAA.Add(new fsaa_entry("2", 2));
				resData.availableFSAA.Add(new fsaa_entry("4", 4));
				resData.availableFSAA.Add(new fsaa_entry("8", 8));

				// JsonUtility serialises only public or serialisable fields, so anything the
				// plugin needs from these types must be one of those.
				string resDataJsonStr = JsonUtility.ToJson(resData);
				pluginManager.SetAvailableResolutionsJSON(resDataJsonStr);

				if (!enableKeyboardInput) {
					pluginManager.SetEnableKeyboard(true);
				}
				else {
					pluginManager.SetEnableKeyboard(false);
				}

				if (!enableMouseInput) {
					pluginManager.SetEnableMouse(true);
				}
				else {
					pluginManager.SetEnableMouse(false);
				}


				UpdateModelCollisionMatrix();

				weldetro.json.system_settings_data systemSetupData = new weldetro.json.system_settings_data();
				systemSetupData.screenWidth = Screen.width;
				systemSetupData.screenHeight = Screen.height;
				systemSetupData.renderQuality = QualitySettings.names[QualitySettings.GetQualityLevel()];
				systemSetupData.isFullscreen = Screen.fullScreen;
				// The workbench flag is the inverse of bGotoScene: it is true when the caller does
				// not go straight into a scene.
				systemSetupData.isStartWorkbench = !bGotoScene;
				systemSetupData.modelsPhysicsSetupData = m_ModelsData;
				systemSetupData.startSceneId = startScene;

				string defaultVal = string.Empty;
				// A missing key returns the empty default, which skips FromJson; SetupUI reads the
				// same key to decide whether to show the setup wizard.
				string jsonVal = PlayerPrefs.GetString("setup_wizard_data", defaultVal);
				if (jsonVal != defaultVal) {
					systemSetupData.setupWizardData = JsonUtility.FromJson<setup_wizard_data>(jsonVal);
				}

				string systemSetupDataJson = JsonUtility.ToJson(systemSetupData);
				// The whole settings blob goes to the plugin in one call. m_IsInitialised is set
				// only if Load returns without throwing, because an exception jumps to the catch.
				pluginManager.Load(systemSetupDataJson);
				m_IsInitialised = true;

				// update key codes
				for (int i = 0; i < 510; i++) {
					// Enum.GetName returns null for integers that are not KeyCode members, so
					// those indices pass a null name along with their number.
					KeyCode keyCode = (KeyCode)i;
					string keyName = System.Enum.GetName(typeof(KeyCode), keyCode);
					pluginManager.SetKeycode(keyName, i);
				}
			} // end enableDLL

			// GameObject.Find returns null when no active object has this name, so the debug text
			// step is optional; when the plugin is enabled the text ends up showing the model's
			// height.
			var uiElement = GameObject.Find("DebugText");
			if (uiElement) {
				DbgText dbgText = uiElement.GetComponent<DbgText>();
				dbgText.setDbgText("Initialising");

				if (m_EnableDLL) {
					WeldetroVec pos = pluginManager.GetModelPosition();
					dbgText.setDbgText(pos.y.ToString());
				}
			}


			// Optional: The rendering is requested via a callback from the unityPluginCallback.cpp
			// For 3P app (WinForm), GetProcAddress will happen and DLL's Load() will internally
			// trigger the rendering
			if (m_EnableDLL && executionMode == ExecutionMode.EXECUTION_MODE_EXTERNAL) {
				// Run is started here only in external execution mode; other modes do not call it
				// from this method.
				pluginManager.Run();
			}


			UpdateWeldetroState();

			Util.SetGameObjectChildrenActive("Race_Panel", false);
			Util.SetGameObjectChildrenActive("NetworkUI", false);

			int sendRateInc = 2;
			// These are static Photon settings multiplied in place, so each call compounds: a send
			// rate of 20 becomes 40, then 80 on a second call.
			PhotonNetwork.sendRate *= sendRateInc;
			PhotonNetwork.sendRateOnSerialize *= sendRateInc;
		}
		catch (Exception e) {
			Debug.LogError(e.Message + "trace:" + e.StackTrace);
		}
	}

	/// <summary>
	/// Applies the saved language and, on the start menu only, opens the setup wizard when no
	/// wizard data has been stored yet.
	/// </summary>
	private void SetupUI() {
		try {
			var ui = UIManager.instance;
			if (ui) {
				string language = PlayerPrefs.GetString("languageCode");
				if (!String.IsNullOrEmpty(language)) {
					ui.languageTextSetter.setLanguage(language);
				}

				// determine if to display setup wizard
				if (ui.isStartMenu) {
					string defaultVal = string.Empty;
					string jsonVal = PlayerPrefs.GetString("setup_wizard_data", defaultVal);
					// An absent key comes back as the empty string, so this is the first-run case
					// that shows the wizard.
					if (string.IsNullOrEmpty(jsonVal)) {
						var dlg = ui.setupWizard;
						if (dlg) {
							dlg.gameObject.SetActive(true);
						}
					}
				}
			}

			if (pitchGaugeText) {
				pitchGaugeText.gameObject.SetActive(false);
			}
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Wires Photon events to OnEvent and both Unity's scene callbacks and this class's own scene
	/// events to their handlers. With delegate += semantics, a second call would register every
	/// handler twice.
	/// </summary>
	private void SetupEvents() {
		try {
			// loop handler for events from photon
			PhotonNetwork.OnEventCall += this.OnEvent;
			SceneManager.sceneLoaded += SceneWasLoadedCallback;
			SceneManager.sceneUnloaded += SceneWasUnloadedCallback;
			sceneLoaded += SceneWasLoaded;
			sceneUnloaded += SceneWasUnloaded;
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// Allocates the player input buffers: eight arrays of axisCount entries and buttons of
	/// buttonCount entries, all 128 long. New C# arrays are already zeroed, and MemSet writes the
	/// zeros explicitly.
	/// </summary>
	private void InitWeldetroState() {
		int axisCount = 128;
		int buttonCount = 128;
		m_WeldetroState.playerInputState.functions = new float[axisCount];
		m_WeldetroState.playerInputState.axes = new float[axisCount];
		m_WeldetroState.playerInputState.rawAxes = new float[axisCount];
		m_WeldetroState.playerInputState.prevRawAxes = new float[axisCount];
		m_WeldetroState.playerInputState.map = new int[axisCount];
		m_WeldetroState.playerInputState.channel = new int[axisCount];
		m_WeldetroState.playerInputState.values = new int[axisCount];
		m_WeldetroState.playerInputState.buttons = new int[buttonCount];
		m_WeldetroState.playerInputState.reversed = new int[axisCount];
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.functions, 0.0f);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.axes, 0.0f);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.rawAxes, 0.0f);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.prevRawAxes, 0.0f);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.map, 0);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.channel, 0);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.values, 0);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.buttons, 0);
		FBCollectionUtil.MemSet(ref m_WeldetroState.playerInputState.reversed, 0);
	}

	/// <summary>
	/// Startup order matters: the native application manager is created first and the input state
	/// is sized before anything reads it. Events are hooked before the plugin starts, and the UI,
	/// input controllers, database and transmitter are set up afterwards.
	/// </summary>
	private void Start() {
		try {
			var pluginManager = PluginManager.instance;
			pluginManager.CreateApplicationManager();

			InitWeldetroState();
			SetupEvents();
			
			renderQuality = (WeldetroTypes.ERenderQuality)QualitySettings.GetQualityLevel();
			Screen.sleepTimeout = SleepTimeout.NeverSleep;
			playerName = PlayerPrefs.GetString("playerName", "Player");
			SetupCursor();

			if (Application.isPlaying) {
				// Application.isPlaying is false when the behaviour runs in the editor outside
				// play mode, so the plugin is only started in play mode or a built player.
				InitPlugin();
			}

			SetupUI();
			PreLoadResources();

			var inputManager = WeldetroInputManager.instance;
			inputManager.SetupPlayerControllers();

			var databaseManager = DatabaseManager.instance;
			databaseManager.UpdateDatabaseLevel();
			databaseManager.SetupEnabledModels();

			var transmitter = Transmitter.instance;
			transmitter.ReadDatabase();
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}


	private void HideWindow() {
	}

	/// <summary>
	/// Tears the application down gradually, yielding between steps so that each destruction
	/// completes across frames. If bQuit is set, it finally quits.
	/// </summary>
	private IEnumerator DestroyApplicationCoroutine(bool bQuit) {
		isQuitting = true;

		yield return null;

		var mc = modelController;
		if (mc) {
			mc.gameObject.SetActive(false);
		}

		yield return null;

		var c = PhotonChatUI.Chat.Instance;
		if (c) {
			c.Disconnect();
		}

		// Gives the chat disconnect a few seconds before the multiplayer connection is closed.
		yield return new WaitForSeconds(3.0f);

		var mp = MultiplayerConnector.instance;
		if (mp && mp.IsConnected()) {
			mp.Disconnect();
			// Polls every 5 seconds for the disconnect flag and gives up once 30 seconds of scaled
			// game time have passed since the disconnect request.
			float waitTime = Time.time + 30f;
			while (!MultiplayerConnector.isDisconnected && Time.time < waitTime) {
				GC.Collect();
				
				yield return new WaitForSeconds(5f);
			}
		}

		yield return null;

		GC.Collect();

		// isQuit is raised only after networking is down and before the plugin is destroyed.
		isQuit = true;

		Debug.Log("Destroying pluginManager");
		if (m_EnableDLL && pluginManager) {
			pluginManager.Destroy();
		}

		yield return null;
		
		GC.Collect();

		Debug.Log("Destroying model controller");
		if (modelController) {
			Util.Destroy(modelController.gameObject);
			modelController = null;
		}

		yield return null;
		
		GC.Collect();
		
		Debug.Log("Destroying scene objects");
		List<GameObject> sceneRoots = new List<GameObject>();
		var scene = SceneManager.GetActiveScene();
		scene.GetRootGameObjects(sceneRoots);
		// Children are removed before each root so that the root's subtree is already cleared when
		// the root itself goes.
		foreach (var root in sceneRoots) {
			Util.DestroyAllChildren(root);
			Util.Destroy(root);
		}

		yield return null;

		Debug.Log("Destroying tx");
		var transmitter = Transmitter.instance;
		if (transmitter) {
			Util.Destroy(transmitter.gameObject);
		}

		yield return null;
		
		GC.Collect();

		Debug.Log("Destroying training manager");
		var trainingManager = TrainingManager.instance;
		if (trainingManager) {
			Util.Destroy(trainingManager.gameObject);
		}

		yield return null;
		
		GC.Collect();

		Debug.Log("Destroying input manager");
		var inputManager = WeldetroInputManager.instance;
		if (inputManager) {
			Util.Destroy(inputManager.gameObject);
		}

		yield return null;
		
		GC.Collect();

		Debug.Log("Destroying ui state manager");
		var uiStateManager = UIStateManager.instance;
		if (uiStateManager) {
			Util.Destroy(uiStateManager.gameObject);
		}

		yield return null;
		
		GC.Collect();

		Debug.Log("Destroying ui manager");
		var ui = UIManager.instance;
		if (ui) {
			ui.DestroyAllDialogs();
			yield return null;
			Util.DestroyAllChildren(ui.gameObject);
			yield return null;
			
			GC.Collect();
			Util.Destroy(ui.gameObject);
			yield return null;
			
			GC.Collect();
		}

		yield return null;

		GC.Collect();
		
		Debug.Log("Unload assetBundles");
		IEnumerable<AssetBundle> assetBundles = AssetBundle.GetAllLoadedAssetBundles();
		foreach (AssetBundle bundle in assetBundles) {
			// Unload(true) also unloads objects already loaded from each bundle, not just the
			// bundle data.
			bundle.Unload(true);
		}

		yield return null;

		GC.Collect();
		yield return null;
		Debug.Log("Destroying sound manager");
		var soundManager = WeldetroSoundManager.instance;
		// The sound manager's mp3 player and bank loader are destroyed and their fields cleared
		// before the sound manager itself.
		if (soundManager && soundManager.mp3Player) {
			Util.Destroy(soundManager.mp3Player.gameObject);
			soundManager.mp3Player = null;
		}

		yield return null;

		if (soundManager && soundManager.bankLoader) {
			Util.Destroy(soundManager.bankLoader.gameObject);
			soundManager.bankLoader = null;
		}

		yield return null;

		var runetimeManager = WeldetroRuntimeManager.Instance;
		if (runetimeManager) {
			Util.Destroy(runetimeManager.gameObject);
		}

		yield return null;

		if (soundManager) {
			Util.Destroy(soundManager.gameObject);
			soundManager = null;
		}

		yield return null;
		
		GC.Collect();
		
		Debug.Log("Destroying camera manager");
		var cameraManager = CameraManager.instance;
		if (cameraManager) {
			Util.Destroy(cameraManager.gameObject);
		}

		if (bQuit) {
			// allowQuitting is set before Quit so that OnApplicationQuit lets this second quit
			// request through instead of cancelling it again.
			allowQuitting = true;
			Application.Quit();
			yield return new WaitForSeconds(3.0f);
		}
	}

	/// <summary>
	/// Performs the same teardown as the coroutine but in a single call, with no frames in between.
	/// It also shuts down the native application manager and this object's own children; any
	/// exception stops the rest and is logged.
	/// </summary>
	private void DestroyApplication(bool bQuit) {
		try {
			isQuitting = true;

			var mc = modelController;
			if (mc) {
				mc.gameObject.SetActive(false);
			}

			var c = PhotonChatUI.Chat.Instance;
			if (c) {
				c.Disconnect();
			}

			var mp = MultiplayerConnector.instance;
			if (mp && mp.IsConnected()) {
				mp.Disconnect();
				float waitTime = Time.time + 10f;
				while (!MultiplayerConnector.isDisconnected && waitTime < Time.time) {
					GC.Collect();
				}
			}

			GC.Collect();

			isQuit = true;

			Debug.Log("Destroying pluginManager");
			if (m_EnableDLL && pluginManager) {
				pluginManager.Destroy();
			}

			GC.Collect();

			Debug.Log("Destroying model controller");
			if (modelController) {
				Util.Destroy(modelController.gameObject);
				modelController = null;
			}

			GC.Collect();

			Debug.Log("Destroying sound manager");
			var soundManager = WeldetroSoundManager.instance;
			if (soundManager && soundManager.mp3Player) {
				Util.Destroy(soundManager.mp3Player.gameObject);
				soundManager.mp3Player = null;
			}

			if (soundManager && soundManager.bankLoader) {
				Util.Destroy(soundManager.bankLoader.gameObject);
				soundManager.bankLoader = null;
			}

			var runetimeManager = WeldetroRuntimeManager.Instance;
			if (runetimeManager) {
				Util.Destroy(runetimeManager.gameObject);
			}

			if (soundManager) {
				Util.Destroy(soundManager.gameObject);
				soundManager = null;
			}

			GC.Collect();
			Debug.Log("Destroying camera manager");
			var cameraManager = CameraManager.instance;
			if (cameraManager) {
				var camera = cameraManager.currentCamera;
				if (camera) {
					// The current camera is detached while keeping its world position, and its
					// controller is disabled so it stops driving the camera before the camera
					// manager is destroyed.
					camera.transform.SetParent(null, true);
					var cameraController = camera.GetComponent<CameraController>();
					if (cameraController) {
						cameraController.enabled = false;
					}
				}

				Util.Destroy(cameraManager.gameObject);
			}

			GC.Collect();
			Debug.Log("Destroying tx");
			var transmitter = Transmitter.instance;
			if (transmitter) {
				Util.Destroy(transmitter.gameObject);
			}

			GC.Collect();
			Debug.Log("Destroying training manager");
			var trainingManager = TrainingManager.instance;
			if (trainingManager) {
				Util.Destroy(trainingManager.gameObject);
			}

			GC.Collect();
			Debug.Log("Destroying input manager");
			var inputManager = WeldetroInputManager.instance;
			if (inputManager) {
				Util.Destroy(inputManager.gameObject);
			}

			GC.Collect();
			Debug.Log("Destroying ui state manager");
			var uiStateManager = UIStateManager.instance;
			if (uiStateManager) {
				Util.Destroy(uiStateManager.gameObject);
			}

			GC.Collect();
			Debug.Log("Destroying ui manager");
			var ui = UIManager.instance;
			if (ui) {
				Util.DestroyAllChildren(ui.gameObject);
				GC.Collect();
				Util.Destroy(ui.gameObject);
			}

			GC.Collect();
			PluginManager.instance.DestroyApplicationManager();

			GC.Collect();
			// The children are collected into a list first, so destroying them does not disturb
			// the iteration.
			List<GameObject> children = Util.GetChildren(this.gameObject);
			foreach (var child in children) {
				Debug.Log("Destroying child:" + child.name);
				Util.Destroy(child);
				GC.Collect();
			}

			GC.Collect();
			Debug.Log("Unload assetBundles");
			{
				IEnumerable<AssetBundle> assetBundles = AssetBundle.GetAllLoadedAssetBundles();
				foreach (AssetBundle bundle in assetBundles) {
					bundle.Unload(true);
				}

				GC.Collect();
				if (bQuit) {
					allowQuitting = true;
					Application.Quit();
				}
			}
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// The first quit request is cancelled and replaced by the teardown coroutine. That coroutine
	/// sets allowQuitting and calls Quit again, and this time the request passes through.
	/// </summary>
	private void OnApplicationQuit() {
		if (!allowQuitting) {
			Application.CancelQuit();
			StartCoroutine(DestroyApplicationCoroutine(true));
		}

		GC.Collect();
	}

	public SceneryManager getSceneryManager() {
		return m_SceneryManager;
	}

	public void StartNetworking() {
	}

	public void JoinRoom() {
	}

	/// <summary>
	/// Waits three seconds after joining a room before joining chat, and skips the join if no
	/// network manager instance exists.
	/// </summary>
	private IEnumerator JoinChatCo() {
		yield return new WaitForSeconds(3f);
		WeldetroNetworkManager weldetroNetworkManager = WeldetroNetworkManager.instance;
		if (weldetroNetworkManager != null) {
			weldetroNetworkManager.JoinChat();
		}
	}

	/// <summary>
	/// Once in a room, creates a networked pilot if connected and resets start positions. The host
	/// pushes the room state, while a guest forwards the room's session info to the plugin; the
	/// chat is then shown and joined.
	/// </summary>
	private void OnJoinedRoom() {
		try {
			if (String.IsNullOrEmpty(playerName)) {
				playerName = PlayerPrefs.GetString("playerName", "Player");
			}

			MultiplayerConnector.isJoiningRoom = false;

			if (MultiplayerConnector.isConnected) {
				CreateNeworkPilotObject();
			}

			SetupStartPositions();
			PhotonNetwork.automaticallySyncScene = false;
			if (MultiplayerConnector.isHost) {
				UpdateCurrentRoomState();
			}
			else {
				var room = PhotonNetwork.room;
				if (room != null) {
					var sessionInfo = MultiplayerConnector.getSessionInfo(room);
					// The session info is serialised into arg1 and the event is then serialised
					// again, so the plugin receives JSON that holds a JSON string.
					var pluginEvent = new PluginEvent {
						type = "onJoinRoom",
						arg1 = JsonUtility.ToJson(sessionInfo)
					};

					string jsonStr = JsonUtility.ToJson(pluginEvent);
					if (m_EnableDLL) {
						pluginManager.PostPluginEvent("onJoinRoom", jsonStr);
					}
				}
			}

			var c = chat;
			if (c) {
				c.gameObject.SetActive(true);
			}

			StartCoroutine(JoinChatCo());
		}
		catch (Exception e) {
			Debug.LogException(e);
		}
	}

	/// <summary>
	/// After leaving a room, spectator mode is turned off and a fresh local player object replaces
	/// the networked one. The race controller is removed and the chat hidden, and exceptions log
	/// only their stack trace.
	/// </summary>
	private void OnLeftRoom() {
		try {
			PhotonNetwork.automaticallySyncScene = false;

			if (enableSpectatorMode) {
				enableSpectatorMode = false;
			}

			HideSpectatorUI();
			CreatePlayerObject();

			if (m_RaceController) {
				Destroy(m_RaceController);
				m_RaceController = null;
			}

			if (chat) {
				chat.gameObject.SetActive(false);
			}

			SetupStartPositions();
		}
		catch (Exception e) {
			Debug.LogError(e.StackTrace);
		}
	}

	private void OnDisconnectedFromPhoton() {
		HideSpectatorUI();

		var c = chat;
		if (c) {
			c.gameObject.SetActive(false);
		}

		if (m_RaceController) {
			Destroy(m_RaceController);
			m_RaceController = null;
		}
	}

	/// <summary>
	/// Instantiates the local model controller prefab and makes it the current pilot. If the
	/// previous controller had an avatar, it is moved across; otherwise the model is loaded by
	/// modelPrefabName.
	/// </summary>
	private void CreatePlayerObject() {
		loadingStatusMessage = "Creating Player";
		var loadingManager = LoadingManager.instance;
		if (m_ModelControllerPrefab) {
			var mc = Instantiate(m_ModelControllerPrefab);
			if (mc) {
				ModelController modelControllerComp = mc.GetComponent<ModelController>();
				if (modelControllerComp) {
					if (m_ModelController != null) {
						var from = m_ModelController.modelAvatar;
						var to = modelControllerComp.modelGameObject;
						if (from) {
							// worldPositionStays is false, so the avatar keeps its local offsets
							// under the new model object. The avatar and its controller are then
							// linked to each other in both directions.
							from.transform.SetParent(to.transform, false);
							modelControllerComp.modelAvatar = from;
							from.modelController = modelControllerComp;
						}
						else {
							if (modelControllerComp) {
								loadingManager.LoadModel(modelPrefabName, modelControllerComp);
							}
						}
					}
					else {
						if (modelControllerComp) {
							loadingManager.LoadModel(modelPrefabName, modelControllerComp);
						}
					}

					if (modelControllerComp.modelAvatar) {
						// An avatar created here is marked as a local, not network, avatar.
						modelControllerComp.modelAvatar.isNetworkAvatar = false;
					}
				}

				if (pilotObject) {
					// Destroy is deferred to the end of the frame, but the fields are cleared at
					// once and then pointed at the new object.
					Destroy(pilotObject);
					pilotObject = null;
					modelController = null;
				}

				modelController = mc.GetComponent<ModelController>();
				pilotObject = mc;
			}
		}
		else {
			Debug.LogError("No model controller prefab set.");
		}
	}

	/// <summary>
	/// Replaces the current pilot with one spawned through Photon and tags it with the local Photon
	/// player id. It notifies the plugin, then moves the existing avatar across or loads the model
	/// by name, as CreatePlayerObject does.
	/// </summary>
	private void CreateNeworkPilotObject() {
		try {
			loadingStatusMessage = "Creating Player";
			var loadingManager = LoadingManager.instance;
			// The prefab is spawned by its resource path at the origin, with no rotation, in
			// Photon group 0.
			var mc = PhotonNetwork.Instantiate(
				"prefabs/ModelControllerPlayer",
				Vector3.zero,
				Quaternion.identity, 0);

			ModelController modelControllerComp = mc.GetComponent<ModelController>();
			if (modelControllerComp) {
				if (modelControllerComp.modelGameObject) {
					// The model object starts hidden.
					modelControllerComp.modelGameObject.SetActive(false);
				}

				modelControllerComp.isNetworkPlayer = true;
				modelControllerComp.playerId = PhotonNetwork.player.ID;
			}

			var pluginEvent = new PluginEvent();
			SendPluginEvent("createPlayerObject", pluginEvent);

			if (m_ModelController != null) {
				var from = m_ModelController.modelAvatar;
				var to = modelControllerComp.modelGameObject;
				if (from) {
					from.transform.SetParent(to.transform, false);
					modelControllerComp.modelAvatar = from;
					from.modelController = modelControllerComp;
				}
				else {
					if (modelControllerComp) {
						loadingManager.LoadModel(modelPrefabName, modelControllerComp);
					}
				}
			}
			else {
				if (modelControllerComp) {
					loadingManager.LoadModel(modelPrefabName, modelControllerComp);
				}
			}

			if (modelController) {
				// The old controller drops its avatar reference, and the new one inherits its
				// prefab name before the old pilot is destroyed.
				modelController.modelAvatar = null;
				modelControllerComp.modelPrefabName = modelController.modelPrefabName;
			}

			if (pilotObject) {
				// DestroyImmediate removes the old pilot within this call, unlike the deferred
				// Destroy in CreatePlayerObject.
				DestroyImmediate(pilotObject);
				pilotObject = null;
				modelController = null;
			}

			modelController = mc.GetComponent<ModelController>();
			pilotObject = mc;
		}
		catch (Exception e) {
			Debug.LogError(e.StackTrace);
		}
	}

	public int CreatePluginModelData(string jsonData) {
		return 0;
	}

	public void DestroyModelAvatar(int modelId) { }

	public void SetModelAvatarTransform(int modelId, Vector3 position, Quaternion rotation) { }

	public void SetModelAvatarData(int modelId, string data) { }


	/// <summary>
	/// Checks horizontal distance only, against every active ModelController. For example, a model
	/// at (3, 10, 4) and pos (0, 0, 0) are 5 apart, so a radius of 5 returns false and 5.1 returns
	/// true.
	/// </summary>
	public bool IsCollidingWithModel(Vector3 pos, float radius) {
		ModelController[] mcs = GameObject.FindObjectsOfType<ModelController>();
		foreach (var mc in mcs) {
			var mcPos = mc.transform.position;
			mcPos.y = 0;
			// pos is a value-type parameter, so zeroing its height does not change the caller's
			// vector.
			pos.y = 0;
			float dist = (mcPos - pos).magnitude;
			if (dist < radius) {
				return true;
			}
		}

		return false;
	}

	/// <summary>
	/// The start pose is always stored locally and is forwarded to the plugin only when the plugin
	/// is enabled.
	/// </summary>
	public void SetStartTransform(Vector3 modelPosition, Quaternion modelOrientation) {
		modelStartPosition = modelPosition;
		modelStartRotation = modelOrientation;

		if (m_EnableDLL) {
			pluginManager.SetModelStartPosition(modelPosition);
			pluginManager.SetModelStartOrientation(modelOrientation);
		}
	}
}
}
