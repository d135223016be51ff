using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using weldetro.json;

namespace weldetro
{
	/// <summary>
	/// The state ApplicationManager's other parts read and write, the events it raises, the queue of
	/// core callbacks and the small services (database, settings, scene changes) the parts call.
	/// </summary>
	public partial class ApplicationManager : FB.FBBehaviour
	{
		/// <summary>A core callback waiting for UpdateMessageQueue.</summary>
		private struct PluginEventData
		{
			public int eventHash;
			public PluginEvent pluginEvent;
		}

		/// <summary>The scenery the core asked for in loadSceneryComplete.</summary>
		private struct CurrentSceneryData
		{
			public int id;
			public string name;
		}

		private static ApplicationManager _instance;

		[SerializeField] private bool m_EnableDLL = true;
		[SerializeField] private bool m_EnableDLLInput = true;
		[SerializeField] private bool m_EnableKeyboardInput = true;
		[SerializeField] private bool m_EnableMouseInput = true;
		[SerializeField] private ExecutionMode m_ExecutionMode = ExecutionMode.EXECUTION_MODE_INTERNAL;
		[SerializeField] private GameObject m_ModelControllerPrefab;
		[SerializeField] private Texture2D m_CursorTexture;
		[SerializeField] private models_physics_setup_data m_ModelsData = new models_physics_setup_data();
		[SerializeField] private ChatHandler chat;
		[SerializeField] private Text pitchGaugeText;
		[SerializeField] private LayerMask workbenchFullscreenLayers;
		[SerializeField] private LayerMask workbenchLayers;
		[SerializeField] private LayerMask flightFullscreenLayers;
		[SerializeField] private LayerMask flightLayers;
		[SerializeField] private string[] m_FlybarlessOptions = { "Sport", "Expert", "Pro", "Custom" };

		public bool enableRenderWindow = true;
		public bool enableCreateDialogs = true;
		public string modelPrefabName = string.Empty;
		public string loadingStatusMessage = string.Empty;
		public string currentLevel = string.Empty;
		public string sessionId = string.Empty;
		public string inputMode = string.Empty;
		public WeldetroTypes.ERenderQuality renderQuality;
		public WeldetroTypes.ESmokeQuality smokeQuality;
		public ESpeedUnits speedUnits;
		public float saturation = 1f;
		public float brightness = 1f;
		public float contrast = 1f;
		public bool enableRotorDiscBlur;
		public bool workbenchRoomEnabled;
		public bool workbenchRefelectionEnable;
		public Vector2I selectedVideoResolution;
		public bool isQuitting;
		public bool isQuit;
		public bool allowQuitting;
		public bool autoConnect;
		public bool isOnline;
		public int keyboardLockInputRefCount;
		public Action<int> OnUiReadyDelegate;
		public Action<int> zm;

		private bool m_IsInitialised;
		private WeldetroState m_WeldetroState;
		private WeldetroInputState m_InputState;
		private Vector2 windowSize;
		private Vector2I screenSize;
		private WeldetroTypes.EShadows m_ShadowQuality;
		private WeldetroTypes.ApplicationState m_ApplicationState;
		private int currentSceneLoaded = -1;
		private CurrentSceneryData currentSceneryData;
		private Scenery m_CurrentScenery;
		private ModelController m_ModelController;
		private GameObject pilotObject;
		private GameObject m_RaceController;
		private bool m_JoinRoomOnLevelLoad;
		private bool m_CreateRoomOnLevelLoad;
		private session m_CurrentSession;
		private readonly Queue<PluginEventData> m_PluginEventQueue = new Queue<PluginEventData>();
		private readonly Queue<PluginEvent> m_UnhandledEventQueue = new Queue<PluginEvent>();
		private readonly Dictionary<int, WeldetroRigidBodyData> rigidBodyData = new Dictionary<int, WeldetroRigidBodyData>();
		private float lastUserInteractionTime;
		private float lastMouseMoveTime;
		private float nextRefreshSessionListTime;
		private bool isLeftMouseButtonPressed;
		private bool isRightMouseButtonPressed;
		private bool m_IsDebugLineEnabled;
		private bool isNetworkUIVisible;
		private bool isResizingByLoadingDummy;
		private bool isGuiTextureDataDirty;
		private PluginCallbackDelegate pluginCallbackDelegate;
		private PluginCallbackRetDelegate pluginCallbackRetDelegate;
		private UnityAction<Scene, LoadSceneMode> OnSceneReady;
		private UnityAction<Scene, LoadSceneMode> OnSceneLoadedDelegate;
		private UnityAction<Scene> OnSceneUnloadDelegate;
		private Action<int> OnModelReadyDelegate;
		private Action<int> OnModelLoadingDelegate;
		private Dictionary<int, Action<string, PluginEvent>> m_EventHandlers;

		public static ApplicationManager instance
		{
			get
			{
				if (_instance == null)
					_instance = FindObjectOfType<ApplicationManager>();
				return _instance;
			}
		}

		// The scripts reach the core under both names; both are the one PluginManager.
		private PluginManager m_PluginManager { get { return PluginManager.instance; } }
		public PluginManager pluginManager { get { return m_PluginManager; } }
		private SceneryManager m_SceneryManager { get { return SceneryManager.instance; } }

		// Static events over the live instance's delegates, so handlers go with the instance.
		public static event UnityAction<Scene, LoadSceneMode> sceneReady
		{
			add { var am = instance; if (am) am.OnSceneReady += value; }
			remove { var am = instance; if (am) am.OnSceneReady -= value; }
		}

		public static event UnityAction<Scene, LoadSceneMode> sceneLoaded
		{
			add { var am = instance; if (am) am.OnSceneLoadedDelegate += value; }
			remove { var am = instance; if (am) am.OnSceneLoadedDelegate -= value; }
		}

		public static event UnityAction<Scene> sceneUnloaded
		{
			add { var am = instance; if (am) am.OnSceneUnloadDelegate += value; }
			remove { var am = instance; if (am) am.OnSceneUnloadDelegate -= value; }
		}

		public static event Action<int> modelReady
		{
			add { var am = instance; if (am) am.OnModelReadyDelegate += value; }
			remove { var am = instance; if (am) am.OnModelReadyDelegate -= value; }
		}

		public static event Action<int> modelLoading
		{
			add { var am = instance; if (am) am.OnModelLoadingDelegate += value; }
			remove { var am = instance; if (am) am.OnModelLoadingDelegate -= value; }
		}

		public ExecutionMode executionMode { get { return m_ExecutionMode; } set { m_ExecutionMode = value; } }
		public bool enableKeyboardInput { get { return m_EnableKeyboardInput; } set { m_EnableKeyboardInput = value; } }
		public bool enableMouseInput { get { return m_EnableMouseInput; } set { m_EnableMouseInput = value; } }
		public WeldetroState weldetroState { get { return m_WeldetroState; } }
		public WeldetroTypes.ApplicationState applicationState { get { return m_ApplicationState; } set { m_ApplicationState = value; } }
		public bool isSceneReady { get; set; }
		public bool isSceneLoading { get; set; }
		public bool isModelReady { get; set; }
		public bool isModelLoading { get; set; }
		public bool isRaceMode { get; set; }
		public bool enterRaceModeOnLevelLoad { get; set; }
		public bool enableSpectatorMode { get; set; }
		public bool isUserInteracting { get; set; }
		public SceneryData selectedScenery { get; set; }
		public ModelController modelController { get { return m_ModelController; } set { m_ModelController = value; } }
		public Vector3 modelStartPosition { get; set; }
		public Quaternion modelStartRotation { get; set; } = Quaternion.identity;
		public Vector3 cameraStartPosition { get; set; }
		public Vector2I mousePosition { get; set; }
		public Vector2I prevMousePosition { get; set; }
		public string playerName { get; set; }
		public bool joinRoomOnLevelLoad { get { return m_JoinRoomOnLevelLoad; } set { m_JoinRoomOnLevelLoad = value; } }
		public bool createRoomOnLevelLoad { get { return m_CreateRoomOnLevelLoad; } set { m_CreateRoomOnLevelLoad = value; } }
		public session currentSession { get { return m_CurrentSession; } set { m_CurrentSession = value; } }
		public string[] flybarlessOptions { get { return m_FlybarlessOptions; } }

		/// <summary>The component row being edited in the configuration panels; -1 when none.</summary>
		public int selectedComponentRowId { get; set; } = -1;

		/// <summary>The model chosen through LoadingManager.</summary>
		public int selectedModelId
		{
			get
			{
				var lm = LoadingManager.instance;
				return lm ? lm.selectedModelId : 0;
			}
		}

		/// <summary>The setup data of the loaded model; null when there is none.</summary>
		public ModelSetupData selectedModelData
		{
			get
			{
				var mc = modelController;
				return mc && mc.modelAvatar ? mc.modelAvatar.referenceModelSetupData : null;
			}
		}

		/// <summary>The current model's id in sim_states; its attribs rows carry it as model_id.</summary>
		public int modelConfigId
		{
			get
			{
				var db = DatabaseManager.instance;
				return db ? db.GetCurrentModelId() : 0;
			}
		}

		private void Awake()
		{
			_instance = this;
			InitInputState();
			StartCoroutine(IntervalUpdateCoroutine());
		}

		private IEnumerator IntervalUpdateCoroutine()
		{
			while (true)
			{
				yield return new WaitForSeconds(1.0f);
				IntervalUpdate();
			}
		}

		/// <summary>Called by the core: the event is queued and handled in UpdateMessageQueue.</summary>
		public void PluginCallback(string eventName, string pluginEventJson)
		{
			try
			{
				PluginEvent pluginEvent = JsonUtility.FromJson<PluginEvent>(pluginEventJson) ?? new PluginEvent();
				if (string.IsNullOrEmpty(pluginEvent.type))
				{
					pluginEvent.type = eventName;
				}
				m_PluginEventQueue.Enqueue(new PluginEventData { eventHash = Util.hashInt(eventName), pluginEvent = pluginEvent });
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// The core asks for a value: "getSetting" answers the stored setting named by the argument;
		/// "getModelResource" the resource of a user model (empty argument: the current model) and
		/// "getReferenceModelResource" that of a reference model.
		/// </summary>
		public string PluginCallbackRet(string name, string argument)
		{
			try
			{
				var db = DatabaseManager.instance;
				switch (name)
				{
					case "getSetting":
						return db.GetSetting(argument, string.Empty);
					case "getModelResource":
						return string.IsNullOrEmpty(argument) ? db.GetCurrentModelResource() : db.GetModelResource(int.Parse(argument));
					case "getReferenceModelResource":
						return db.GetReferenceModelResource(int.Parse(argument));
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			return string.Empty;
		}

		/// <summary>Photon event from another client: its content is a PluginEvent as JSON, handled by its type.</summary>
		public void OnEvent(byte eventCode, object content, int senderId)
		{
			try
			{
				var json = content as string;
				if (!string.IsNullOrEmpty(json))
				{
					m_UnhandledEventQueue.Enqueue(JsonUtility.FromJson<PluginEvent>(json));
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>Dispatches one core event to its handler by the hash of its name.</summary>
		private void HandleEventCallback(int eventHash, PluginEvent pluginEvent)
		{
			if (m_EventHandlers == null)
			{
				m_EventHandlers = new Dictionary<int, Action<string, PluginEvent>>
				{
					{ Util.hashInt("fsm"), handleFSMEvent },
					{ Util.hashInt("modelFsm"), handleModelFSMEvent },
					{ Util.hashInt("modelWorkbenchFsm"), handleModelWorkbenchFSMEvent },
					{ Util.hashInt("loadSceneryComplete"), HandleLoadSceneryComplete },
					{ Util.hashInt("createDialog"), HandleCreateDialog },
					{ Util.hashInt("settingsChanged"), HandleSettingsChangedEvent },
					{ Util.hashInt("loadModel"), (n, e) => LoadingManager.instance.LoadModel(e.arg1) },
					{ Util.hashInt("modelReady"), (n, e) => OnModelReadyDelegate?.Invoke(0) },
					{ Util.hashInt("modelLoading"), (n, e) => OnModelLoadingDelegate?.Invoke(0) }
				};
			}
			Action<string, PluginEvent> handler;
			if (m_EventHandlers.TryGetValue(eventHash, out handler))
			{
				handler(pluginEvent.type, pluginEvent);
			}
			else
			{
				Debug.Log("Unhandled plugin event: " + pluginEvent.type);
			}
		}

		/// <summary>A setting the core changed: the game applies it and the dialogs show it.</summary>
		private void HandleSettingsChangedEvent(string eventName, PluginEvent eventData)
		{
			HandleSettingsChanged(eventData.arg1, eventData.arg2);
			foreach (var dialog in FindObjectsOfType<UnityDialog>())
			{
				dialog.HandleSettingsChanged(eventData.arg1, eventData.arg2);
			}
		}

		/// <summary>Loads the thumbnail and wallpaper bundles the menus show.</summary>
		private void PreLoadResources()
		{
			var lm = LoadingManager.instance;
			if (lm)
			{
				lm.LoadWallpapersBundle();
				lm.LoadSceneThumbsBundle();
				lm.LoadThumbsModelsBundle();
				lm.LoadThumbsComponentsBundle();
			}
		}

		public query ExecuteQuery(string query)
		{
			return DatabaseManager.instance.ExecuteQuery(query);
		}

		public void ExecuteQuery(string tag, string query, Action<string, string> onResult)
		{
			DatabaseManager.instance.ExecuteQuery(tag, query, onResult);
		}

		public void ExecuteQueryAsync(string query)
		{
			DatabaseManager.instance.ExecuteQueryAsync(query);
		}

		public bool GetSettingAsBool(string name, bool defaultValue = false)
		{
			return DatabaseManager.instance.GetSettingAsBool(name, defaultValue);
		}

		public bool HasSetting(string name)
		{
			return DatabaseManager.instance.HasSetting(name);
		}

		public void SetSetting(string name, string value)
		{
			DatabaseManager.instance.SetSetting(name, value);
		}

		/// <summary>Vertical sync follows the stored "vsync" setting.</summary>
		public void SetupVsync()
		{
			QualitySettings.vSyncCount = GetSettingAsBool("vsync") ? 1 : 0;
		}

		public void SetupFPS(double fps)
		{
			Application.targetFrameRate = (int)fps;
		}

		/// <summary>Takes the render quality by name ("ultralow" to "ultrahigh") and applies it.</summary>
		public void setRenderQuality(string value)
		{
			var names = new[] { "ultralow", "low", "medium", "high", "ultrahigh" };
			int level = Array.IndexOf(names, value);
			if (level < 0)
			{
				Debug.Log("Unknown render quality: " + value);
				return;
			}
			renderQuality = (WeldetroTypes.ERenderQuality)level;
			QualitySettings.SetQualityLevel(level);
			SetupGlobalShaderLOD();
		}

		/// <summary>Applies the stored "shadows" setting to the model and the scenery.</summary>
		public void SetupShadowQuality()
		{
			setShadowsAsString(DatabaseManager.instance.GetSetting("shadows", string.Empty));
			applyShadowSettings();
		}

		public void UpdateCameraSaturation()
		{
			var cm = CameraManager.instance;
			if (cm)
			{
				cm.HandleSetting("saturation", saturation.ToString(CultureInfo.InvariantCulture));
			}
		}

		public void UpdateCameraBrightness()
		{
			var cm = CameraManager.instance;
			if (cm)
			{
				cm.HandleSetting("brightness", brightness.ToString(CultureInfo.InvariantCulture));
				cm.HandleSetting("contrast", contrast.ToString(CultureInfo.InvariantCulture));
			}
		}

		/// <summary>Loads the workbench bundle and scene.</summary>
		public void LoadWorkbenchScene()
		{
			var lm = LoadingManager.instance;
			if (lm)
			{
				lm.LoadWorkbenchBundle();
			}
			var mc = MultiplayerConnector.instance;
			currentLevel = mc ? mc.defaultLevelName : "Workbench_Release";
			SceneManager.LoadSceneAsync(currentLevel);
		}

		public void ClickStartMenuWorkshop()
		{
			StartCoroutine(GoToWorkbench());
		}

		public void ClickStartMenuCurrentScene()
		{
			StartCoroutine(SetupPluginCoroutine(true, DatabaseManager.instance.GetCurrentSceneId()));
		}

		/// <summary>Back to the start menu scene; the core is unloaded once it has loaded.</summary>
		public void ClickGotoMainMenu()
		{
			var ui = UIManager.instance;
			SceneManager.LoadScene(ui ? ui.startMenuSceneName : "StartMenu");
		}

		/// <summary>A model finished loading: the core is told which prefab it is.</summary>
		public void OnModelLoaded()
		{
			var mc = modelController;
			var pluginEvent = new PluginEvent { arg1 = mc ? mc.modelPrefabName : modelPrefabName };
			SendPluginEvent("modelLoaded", pluginEvent);
		}

		public IEnumerator ResetModelCoroutine(float delay)
		{
			yield return new WaitForSeconds(delay);
			ResetModel();
		}

		/// <summary>Tells the core to read the receiver mapping again.</summary>
		public void UpdateRxmapData()
		{
			SendPluginEvent("updateRxmapData", new PluginEvent());
		}
	}
}
