/*
 * Connects Unity scene loading to the native plugin and runs the application's per-frame loop.
 * When a scene loads, SceneWasLoaded prepares the level, settings and multiplayer room state, and
 * SceneWasLoadedCallback pushes the model and camera start positions to the plugin and marks
 * loading complete. The SetLoadComplete coroutine then waits for the model and, in race mode, the
 * race manager before it raises the scene-ready and UI-ready delegates. Each frame, FixedUpdate
 * and Update share m_InputState with the input manager, step the plugin, dispatch queued plugin
 * events and drive every model controller. LateUpdate then flushes outgoing Photon commands.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Runtime;
using FB;
using Sirenix.OdinInspector;
using weldetro.json;
using ExitGames.Client.Photon;

namespace weldetro
{
	public partial class ApplicationManager : FBBehaviour
	{
        /// <summary>
        /// Picks where the model starts and sends it, with the camera position, to the plugin. In a
        /// room it takes a random free ModelStartPosition. Offline it takes the first one flagged
        /// isMainStartPosition, and only when a ModelStart exists. cameraStartPosition changes only
        /// when a ModelStart is found, so otherwise the camera gets the value left from earlier.
        /// </summary>
        public void SetupStartPositions()
		{
			// These defaults are only sent to the plugin if a candidate replaces them. If none
			// does, modelStartPosition and modelStartRotation keep their previous values.
			Vector3 modelStartPos = Vector3.zero;
			Quaternion modelStartRot = Quaternion.identity;
			WeldetroVec cameraPos = WeldetroVec.zero;

            if (MultiplayerConnector.inRoom)
            {
                var modelStart = FindObjectOfType<ModelStart>();
                if (modelStart)
                {
                    cameraStartPosition = modelStart.transform.position;
                }
			
				var modelStartPositions = new List<ModelStartPosition>(FindObjectsOfType<ModelStartPosition>());
				// Shuffling the list makes the chosen spot vary between calls, so it is not always
				// the first one FindObjectsOfType returns.
				FBCollectionUtil.Shuffle(ref modelStartPositions);
				foreach(ModelStartPosition modelStartPosition in modelStartPositions)
				{
					// Spots where IsCollidingWithModel reports a hit for 2.0 are skipped, so
					// occupied spots are passed over.
					if(IsCollidingWithModel(modelStartPosition.transform.position, 2.0f))
					{
						continue;
					}
				
					modelStartPos = modelStartPosition.transform.position;
					modelStartRot = modelStartPosition.transform.rotation;
					if(!isRaceMode)
					{
						// A candidate ends the search only if its position is non-zero and the
						// plugin is enabled. Otherwise the loop moves to the next shuffled spot
						// and nothing is stored for this one.
						if (modelStartPos != Vector3.zero && m_EnableDLL)
						{
							this.modelStartPosition = modelStartPos;
							this.modelStartRotation = modelStartRot;
							pluginManager.SetModelStartPosition(modelStartPos);
							pluginManager.SetModelStartOrientation(modelStartRot);
							break;
						}
					}
					else 
					{
						if(modelStartPos != Vector3.zero && m_EnableDLL)
						{
							this.modelStartPosition = modelStartPos;
							this.modelStartRotation = modelStartRot;
							pluginManager.SetModelStartPosition(modelStartPos);
							pluginManager.SetModelStartOrientation(modelStartRot);
							break;
						}
					}
				}
            }
            else
            {
                var modelStart = FindObjectOfType<ModelStart>();
                if (modelStart)
                {
                    cameraStartPosition = modelStart.transform.position;
                    var modelStartPositions = FindObjectsOfType<ModelStartPosition>();
                    foreach (var startPos in modelStartPositions)
                    {
						// Only the main start position counts offline. The break below means that
						// if several are flagged, the first one returned wins. Unlike the room
						// path, a zero position is accepted and the plugin is called without
						// checking m_EnableDLL.
						if(!startPos.isMainStartPosition)
						{
							continue;
						}
						
                        modelStartPos = startPos.transform.position;
                        modelStartRot = startPos.transform.rotation;
						if(!isRaceMode)
						{
							this.modelStartPosition = modelStartPos;
							this.modelStartRotation = modelStartRot;
							pluginManager.SetModelStartPosition(modelStartPos);
							pluginManager.SetModelStartOrientation(modelStartRot);
						}
						else 
						{
							this.modelStartPosition = modelStartPos;
							this.modelStartRotation = modelStartRot;
							pluginManager.SetModelStartPosition(modelStartPos);
							pluginManager.SetModelStartOrientation(modelStartRot);
						}
						break;
                    }
                }
            }

			{
				// The camera start is copied one component at a time into the plugin's vector type
				// and sent only when the plugin is enabled.
				cameraPos.x = cameraStartPosition.x;
				{
					cameraPos.y = cameraStartPosition.y;
					cameraPos.z = cameraStartPosition.z;
					if(m_EnableDLL)
						pluginManager.SetCameraPosition (cameraPos);
				}
			}
        }

        /// <summary>
        /// Prepares a freshly loaded scene; level is used only in the log message. Any exception is
        /// logged and skips the remaining steps. Collision is created before the OnLevelWasLoaded
        /// plugin event is sent, and the skybox is set from the scene's Scenery component last.
        /// </summary>
        void SetupLevel(int level)
        {
            try
            {
                var terrain = Terrain.activeTerrain;
                if (terrain)
                {
                    // Detail patch collection is turned off on the active terrain, if there is
                    // one.
                    terrain.collectDetailPatches = false;
                }
                Debug.Log("OnLevelWasLoaded " + level);
            {
                SceneryManager sceneryManager = SceneryManager.instance;
                if (sceneryManager)
                {
                    sceneryManager.createCollision();
                }
            }

                SendPluginEvent("OnLevelWasLoaded", new PluginEvent());

                var scenery = FindObjectOfType<Scenery>();
                if (scenery)
                {
                    var cameraManager = CameraManager.instance;
                    if (cameraManager)
                    {
                        cameraManager.SetSkyboxEnable(scenery.showSkybox, scenery.clearColour);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Does the same scene preparation as SetupLevel and also re-reads the start objects by
        /// name and resets the camera. It does not create scenery collision. Without a "ModelStart"
        /// object the camera goes to the origin. A "DropPosition" is sent only if its position is
        /// non-zero and the plugin is enabled.
        /// </summary>
        void ResetLevel(int level)
        {
            try
            {
                var modelStartPos = Vector3.zero;
                var cameraData = WeldetroVec.zero;

                var modelStartGO = GameObject.Find("ModelStart");
                if (modelStartGO)
                {
                    cameraStartPosition = modelStartGO.transform.position;
                    var dropPosition = GameObject.Find("DropPosition");
                    if (dropPosition)
                    {
                        // Retrieve the model start position from the GameObject
                        modelStartPos = dropPosition.transform.position;
                        if (modelStartPos != Vector3.zero && m_EnableDLL)
                        {
                            pluginManager.SetModelStartPosition(modelStartPos);
                        }
                    }
                }
                else
                {
                    cameraStartPosition = Vector3.zero;
                }

                if (m_EnableDLL)
                {
                    cameraData.x = cameraStartPosition.x;
                    cameraData.y = cameraStartPosition.y;
                    cameraData.z = cameraStartPosition.z;
                    pluginManager.SetCameraPosition(cameraData);
                }

                var terrain = Terrain.activeTerrain;
                if (terrain)
                {
                    terrain.collectDetailPatches = false;
                }
                Debug.Log("OnLevelWasLoaded " + level);

                SendPluginEvent("OnLevelWasLoaded", new PluginEvent());

                var scenery = FindObjectOfType<Scenery>();
                if (scenery)
                {
                    var cameraManager = CameraManager.instance;
                    if (cameraManager)
                    {
                        cameraManager.SetSkyboxEnable(scenery.showSkybox, scenery.clearColour);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

		/// <summary>
		/// Sets Unity's global shader LOD ceiling from render quality and from whether the
		/// workbench is showing. A saved PlayerPrefs "simple_lighting" value overrides the setting:
		/// only the stored int 1 counts as true. Example: HIGH quality in the workbench gives 200 +
		/// 200 = 400, and ULTRA_LOW in a flight scene gives 50. A quality value not in the switch
		/// leaves the previous LOD in place.
		/// </summary>
		public void SetupGlobalShaderLOD()
		{
			try
			{
				bool simple_lighting = GetSettingAsBool("simple_lighting", false);;
				if(PlayerPrefs.HasKey("simple_lighting"))
				{
					simple_lighting = PlayerPrefs.GetInt("simple_lighting", 0) == 1;
				}
				if(!simple_lighting)
				{
					int bias = 0;
					{
						Scene scene = SceneManager.GetActiveScene();
						// The workbench counts as active if either the application state says so
						// or the active scene's name contains "Workbench". The name test is
						// case-sensitive.
						if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH
							|| scene.name.Contains("Workbench"))
						{
							bias = 200;
						}
						else 
						{
							bias = 0;
						}
					}
					switch(renderQuality)
					{
					case WeldetroTypes.ERenderQuality.E_RENDER_QUALITY_ULTRA_LOW:
						Shader.globalMaximumLOD = 50 + bias;
						break;
					case WeldetroTypes.ERenderQuality.E_RENDER_QUALITY_LOW:
						Shader.globalMaximumLOD = 100 + bias;
						break;
					case WeldetroTypes.ERenderQuality.E_RENDER_QUALITY_MEDIUM:
						Shader.globalMaximumLOD = 100 + bias;
						break;
					case WeldetroTypes.ERenderQuality.E_RENDER_QUALITY_HIGH:
						Shader.globalMaximumLOD = 200 + bias;
						break;
					case WeldetroTypes.ERenderQuality.E_RENDER_QUALITY_ULTRA_HIGH:
						Shader.globalMaximumLOD = 300 + bias;
						break;
					}
				}
				else
				{
					// With simple lighting, quality is ignored: the workbench gets 200 and
					// everything else 100.
					if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH
						|| SceneManager.GetActiveScene().name.Contains("Workbench"))
					{
						Shader.globalMaximumLOD = 200;
					}
					else
					{
						Shader.globalMaximumLOD = 100;
					}
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		/// <summary>
		/// Notifies unload subscribers first, then sets currentSceneLoaded to -1 to mark that no
		/// scene index is current.
		/// </summary>
		public void SceneWasUnloadedCallback(Scene scene)
        {
            OnSceneUnloadDelegate(scene);
            currentSceneLoaded = -1;
        }

        /// <summary>
        /// In workbench and flight states, waits until the model controller is ready, polling every
        /// 0.2 s with no time limit. It then raises model-ready, waits delay seconds and raises
        /// UI-ready. Each handler call has its own try, so a failing model-ready handler still lets
        /// UI-ready fire.
        /// </summary>
        IEnumerator SetModelLoadCompleteCoroutine(float delay, bool val)
        {
			if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH
				|| applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
			{
				while(!modelController.IsReady())
				{
					yield return new WaitForSeconds(0.2f);
				}
			}

            try
            {
                OnModelReadyDelegate(0);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            yield return new WaitForSeconds(delay);

            try
            {
                OnUiReadyDelegate(0);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

		/// <summary>
		/// Raises OnSceneReady at once, without the waits the coroutine adds. A handler exception
		/// is logged and not rethrown.
		/// </summary>
		public void TriggerSceneReady(Scene scene, LoadSceneMode loadSceneMode)
		{
			try
			{
				if(OnSceneReady != null)
					OnSceneReady(scene, loadSceneMode);
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		/// <summary>
		/// Raises UI-ready at once if anyone is subscribed. The argument 0 matches what the
		/// coroutines pass.
		/// </summary>
		public void TriggerUiReady()
		{
			try
			{
				if(OnUiReadyDelegate != null)
				{
					OnUiReadyDelegate(0);
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		/// <summary>
		/// Runs the scene-ready sequence. It waits for the model as SetModelLoadCompleteCoroutine
		/// does, raises OnSceneReady, waits delay seconds, and in race mode waits for RaceManager.
		/// Only then does it collect garbage, set isSceneReady and raise UI-ready.
		/// </summary>
		IEnumerator SetSceneLoadCompleteCoroutine(float delay, bool val, Scene scene, LoadSceneMode loadSceneMode)
        {
			if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH
				|| applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
			{
				while(!modelController.IsReady())
				{
					yield return new WaitForSeconds(0.2f);
				}
			}
			
			try
			{
				if(OnSceneReady != null)
					OnSceneReady(scene, loadSceneMode);
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}

            yield return new WaitForSeconds(delay);

            if (isRaceMode)
            {
                var raceManager = RaceManager.instance;
                if (raceManager)
                {
                    // Polls once a second until the race manager is ready or 30 s have passed
                    // since the level loaded. Example: if the scene has run 5 s when the wait
                    // starts, at most about 25 checks follow. A manager that is still not ready
                    // sends the user to the main menu, but the steps below still run.
                    while (Time.timeSinceLevelLoad < 30.0f && !raceManager.IsReady())
                    {
                        yield return new WaitForSeconds(1.0f);
                    }
                    if (!raceManager.IsReady())
                    {
                        ClickGotoMainMenu();
                    }
                }
            }

            try
            {
                // Low-latency GC mode stays set after this coroutine ends. The full collection
                // runs before the scene is flagged ready and the UI is told.
                GCSettings.LatencyMode = GCLatencyMode.LowLatency;
                GC.Collect();
                isSceneReady = true;

                try
                {
                    if (OnUiReadyDelegate != null)
                    {
                        OnUiReadyDelegate(0);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

		/// <summary>
		/// The order matters: start positions reach the plugin before OnSceneLoadedDelegate
		/// subscribers run, and before the plugin is told loading is complete. A subscriber
		/// exception is caught on its own so that SetLoadComplete and the build index still happen.
		/// An exception from SetupStartPositions skips all of it, and currentSceneLoaded keeps its
		/// old value.
		/// </summary>
		public void SceneWasLoadedCallback(Scene scene, LoadSceneMode loadSceneMode)
		{
			try
			{
				SetupStartPositions ();
			
				try
				{
					OnSceneLoadedDelegate(scene, loadSceneMode);
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
				pluginManager.SetLoadComplete(true);
				currentSceneLoaded = scene.buildIndex;
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
		}

		/// <summary>
		/// Starts the scene-ready coroutine on this behaviour, so it stops if this object is
		/// disabled or destroyed before it finishes.
		/// </summary>
		void SetLoadComplete(float delay, bool val, Scene scene, LoadSceneMode loadSceneMode)
		{
			StartCoroutine(SetSceneLoadCompleteCoroutine(delay, val, scene, loadSceneMode));
		}

		/// <summary>
		/// Clears the ready flag, frees unused assets (Windows player only) and forces a
		/// collection. Race mode is dropped when the still-selected scenery is not a race track.
		/// </summary>
		public void SceneWasUnloaded(Scene scene)
		{
			try
			{
                isSceneReady = false;

                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    Resources.UnloadUnusedAssets();
                }

                if (isRaceMode && selectedScenery && !selectedScenery.isRaceTrack)
                {
                    isRaceMode = false;
                }

				GC.Collect();
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
        }

        /// <summary>
        /// Does anything only when m_JoinRoomOnLevelLoad is set, and this method never clears it.
        /// Race mode follows the session's type string. The join is attempted only when connected,
        /// the lobby is ready and the client is inside the lobby; otherwise it silently does
        /// nothing.
        /// </summary>
        public void JoinRoomLevelLoad()
        {
            try
            {
                if (m_JoinRoomOnLevelLoad)
                {
                    if (m_CurrentSession != null)
                    {
                        isRaceMode = m_CurrentSession.type == "race";
                    }

                    if (MultiplayerConnector.isConnected &&
                         MultiplayerConnector.isLobbyReady &&
                         PhotonNetwork.insideLobby)
                    {
                        MultiplayerConnector.isJoiningRoom = true;
                        PhotonNetwork.JoinRoom(sessionId);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Polls the connection once a second with no time limit, then creates a room from the
        /// current session's id and data.
        /// </summary>
        public IEnumerator CreateRoomOnLevelLoad()
        {
            while (!MultiplayerConnector.isConnected)
            {
                yield return new WaitForSeconds(1.0f);
            }
            ServerOptions.CreateRoom(m_CurrentSession.id, m_CurrentSession, 5);
        }

		/// <summary>
		/// Main scene-load handler. It consumes the one-shot race flag, and if initialised it
		/// prepares the level, adjusts settings, shader LOD, shadows and reflections, saves prefs,
		/// handles the UI, room creation and selected scenery. It then syncs room state. The
		/// finally block clears isSceneLoading and sets isSceneReady even when a step throws, so
		/// isSceneReady can be true before the scene-ready coroutine has finished.
		/// </summary>
		public void SceneWasLoaded(Scene scene, LoadSceneMode loadSceneMode)
		{
			try
			{
				if(enterRaceModeOnLevelLoad)
				{
					isRaceMode = true;
					enterRaceModeOnLevelLoad = false;
				}
				
				if(m_IsInitialised)
				{
					m_CurrentScenery = FindObjectOfType<Scenery>();
					SetupLevel(scene.buildIndex);
					var adjustSettings = FindObjectOfType<AdjustSettingsManager>();
					if(adjustSettings)
					{
						// AdjustSettingsManager receives every terrain in the scene and is
						// disabled only in the workbench state.
						var terrains = FindObjectsOfType<Terrain>();
						adjustSettings.SetMainTerrain(terrains);
						if (applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH)
						{
							adjustSettings.enabled = false;
						}
						else 
						{
							adjustSettings.enabled = true;
						}
					}

					SetupGlobalShaderLOD();

					SetupShadowQuality();
				
					var reflections = FindObjectsOfType<RealtimeReflection>();
					foreach(RealtimeReflection r in reflections)
					{
						// Each realtime reflection is flagged to reset, since it may still hold
						// data from the previous scene.
						r.isResetNeeded = true;
					}

                    if (m_ModelController)
                    {
                        var model = m_ModelController.modelAvatar;
                        if (model)
                        {
                            // The current model id is stored as a string and written to disk by
                            // the Save call below.
                            PlayerPrefs.SetString("ModelId", model.modelId.ToString());
                        }
                    }
					
					PlayerPrefs.Save();
					
					var uiManager = UIManager.instance;
					if(uiManager)
					{
						if (uiManager.isStartMenu)
						{
							// Reaching the start menu unloads the native plugin.
							pluginManager.Unload();
						}
                        
                        if(isRaceMode && applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            var dialog = uiManager.GetDialog("race_session_start");
                                if (dialog)
                                {
                                    dialog.Show();
                                }
                        }
                    }
                    // The flag is cleared before the coroutine starts, so a later load does not
                    // start a second room creation.
                    if (m_CreateRoomOnLevelLoad)
                    {
                        m_CreateRoomOnLevelLoad = false;
                        StartCoroutine(CreateRoomOnLevelLoad());
                    }
                    var scenery = FindObjectOfType<Scenery>();
                    if (scenery)
                    {
                        if (scenery.data)
                        {
                            selectedScenery = scenery.data;
                        }
                        else
                        {
                            Debug.LogWarning("Scene data not set: " + Application.loadedLevelName);
                        }
                    }
                }

				// This runs whether or not the manager is initialised, so room properties and chat
				// are refreshed on every load while in a room.
				if(MultiplayerConnector.inRoom)
				{
					UpdateCurrentRoomState();
					StartCoroutine(JoinChatCo());
				}

				// Checked after selectedScenery may have been replaced above, so race mode only
				// survives on a race-track scenery.
				if(isRaceMode && selectedScenery && !selectedScenery.isRaceTrack)
				{
					isRaceMode = false;
				}

                if (Application.platform == RuntimePlatform.WindowsPlayer)
                {
                    Resources.UnloadUnusedAssets();
                }
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
            finally
            {
                isSceneLoading = false;
                isSceneReady = true;
            }
		}

		/// <summary>
		/// Builds fresh input structures for the input manager, which fills them by ref each frame.
		/// Each per-channel array has 128 entries. The camera data comes from the active camera
		/// controller when there is one and is otherwise a new empty struct.
		/// </summary>
		public void InitInputState()
		{
			try
			{
				var cameraManager = CameraManager.instance;
				
				m_InputState.audioListenerState = new WeldetroAudioListenerState();
				m_InputState.playerInputState = new WeldetroPlayerInputState();
				m_InputState.cameraData = new WeldetroCameraData();
				m_InputState.cameraTransform = new WeldetroTransform();
				
				int bufferSize = 128;
				int buttonBufferSize = 128;
				
				var controller = cameraManager.GetCameraController();
				if(controller)
				{
					m_InputState.cameraData = controller.GetData();
				}

				m_InputState.playerInputState.functions = new float[bufferSize];
				m_InputState.playerInputState.axes = new float[bufferSize];
				m_InputState.playerInputState.rawAxes = new float[bufferSize];
				m_InputState.playerInputState.prevRawAxes = new float[bufferSize];
				m_InputState.playerInputState.map = new int[bufferSize];
				m_InputState.playerInputState.channel = new int[bufferSize];
				m_InputState.playerInputState.values = new int[bufferSize];
				m_InputState.playerInputState.buttons = new int[buttonBufferSize];
				m_InputState.playerInputState.reversed = new int[bufferSize];
				
				FBCollectionUtil.MemSet<float>(ref m_InputState.playerInputState.functions, 0.0f);
				FBCollectionUtil.MemSet<float>(ref m_InputState.playerInputState.axes, 0.0f);
				FBCollectionUtil.MemSet<float>(ref m_InputState.playerInputState.rawAxes, 0.0f);
				FBCollectionUtil.MemSet<float>(ref m_InputState.playerInputState.prevRawAxes, 0.0f);
				FBCollectionUtil.MemSet<int>(ref m_InputState.playerInputState.map, 0);
				FBCollectionUtil.MemSet<int>(ref m_InputState.playerInputState.channel, 0);
				FBCollectionUtil.MemSet<int>(ref m_InputState.playerInputState.values, 0);
				FBCollectionUtil.MemSet<int>(ref m_InputState.playerInputState.buttons, 0);
				FBCollectionUtil.MemSet<int>(ref m_InputState.playerInputState.reversed, 0);
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}

        /// <summary>
        /// Runs at the physics rate. It refreshes mouse and input state before calling each model
        /// controller's fixed step, so the controllers read this tick's input. Destroyed
        /// controllers fail Unity's bool check and are skipped.
        /// </summary>
        void FixedUpdate()
        {
            if (isQuitting)
            {
                return;
            }

            UpdateMousePosition();
            UpdateMouseButtonInput();

            var inputManager = WeldetroInputManager.instance;
            inputManager.UpdateWeldetroInputState(ref m_InputState);

            // Use FixedUpdate to drive the model controller state.
            foreach (var modelController in ModelController.modelControllers)
            {
                if (modelController)
                {
                    modelController.FixedUpdateModelController();
                }
            }
        }

		/// <summary>
		/// Per-frame order: input is refreshed, the plugin is stepped, plugin events queued in the
		/// meantime are dispatched, model controllers update, and screen and application state
		/// follow. Rigid-body data is copied only when the plugin is loaded, enabled and
		/// initialised. While quitting it only forces a garbage collection each frame.
		/// </summary>
		void Update()
		{
			if(isQuitting)
			{
				GC.Collect();
				return;
			}

            var inputManager = WeldetroInputManager.instance;
            inputManager.UpdateWeldetroInputState(ref m_InputState);
			
			PluginUpdate();


            UpdateMessageQueue();

            foreach (var modelController in ModelController.modelControllers)
            {
                if (modelController)
                {
                    modelController.UpdateModelController();
                }
            }
        
            UpdateScreenSize();

            UpdateWeldetroState();

			if (pluginManager.isLoaded && m_EnableDLL && m_IsInitialised)
			{
				UpdateWeldetroRigidBodyData();
			}

			UpdateDebugDisplay();
		}
		
		/// <summary>
		/// Runs after every Update, so network messages queued during this frame are sent now
		/// instead of waiting for Photon's own send interval.
		/// </summary>
		void LateUpdate()
		{
			if(MultiplayerConnector.inRoom)
			{
				PhotonNetwork.SendOutgoingCommands();
			}
		}
		
		/// <summary>
		/// Tells the plugin whether to produce debug lines and draws the enabled ones. The local
		/// pluginManager shadows the field and uses PluginManager.instance. z is negated on both
		/// ends to map plugin coordinates into Unity space; for example a plugin point (1, 2, 3) is
		/// drawn at (1, 2, -3).
		/// </summary>
		private void UpdateDebugDisplay()
		{
			var pluginManager = PluginManager.instance;

			if(GLDebug.instance)
			{
				bool enable = GLDebug.instance.displayLines;
				pluginManager.SetEnableDebugDisplay(enable);
				if(enable)
				{
					WeldetroDebugData data = pluginManager.GetDebugData();
					if(data.lines != null)
					{
						foreach(WeldetroDebugLine line in data.lines)
						{
							if(line.enabled == 1)
							{
								var start = new Vector3(line.start.x, line.start.y, -line.start.z);
								var end = new Vector3(line.end.x, line.end.y, -line.end.z);
								Color color = Util.ToColor(line.colour);
								GLDebug.DrawLine(start, end, color, 0);
							}
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Keeps room properties and the local session in step. The host publishes scenery name and
		/// id, session type, a canJoin flag and night/race flags. Other clients instead rebuild
		/// currentSession from the room. It returns early when the plugin is disabled or not
		/// connected.
		/// </summary>
		public void UpdateCurrentRoomState()
		{
			try
			{
				if(!m_EnableDLL)
					return;

				if(!MultiplayerConnector.isConnected)
					return;
				
                Room room = PhotonNetwork.room;
                if (room != null)
                {
					var props = new ExitGames.Client.Photon.Hashtable();
                    if (MultiplayerConnector.isHost)
                        {
                            var sceneryManager = SceneryManager.instance;
                            props.Add("scenery", sceneryManager.gameStateSceneName);
                            props.Add("sceneryId", sceneryManager.gameStateSceneId);
                            props.Add("type", m_CurrentSession.type);
                        
                            
                                if(isRaceMode)
                                {
                                    // In race mode the room accepts joiners only until the race
                                    // has started; otherwise canJoin is always true.
                                    bool canJoin = !RaceManager.instance.raceStarted;
                                    props.Add("canJoin", canJoin);
                                }
                                else 
                                {
                                    bool canJoin = true;
                                    props.Add("canJoin", canJoin);
                                }
                            
                            if(currentSession != null)
                            {
                                props.Add("isNight", currentSession.isNight);
                                props.Add("isRace", currentSession.isRace);
                            }
                            
                            room.SetCustomProperties(props);
                        }
						else
						{
							// Update the m_CurrentSession to match the host's in case they altered the room settings
							currentSession = MultiplayerConnector.getSessionInfo(room);
						}
					}
				}
				catch(Exception e)
				{
					Debug.LogException(e);
				}
            }
		
		/// <summary>
		/// Rebuilds the lobby session list from Photon's room list and hands it to the online menu.
		/// It returns at once when the plugin is disabled or the application is quitting.
		/// </summary>
		public void UpdateRoomList()
		{
			if(!m_EnableDLL)
				return;

            if (isQuitting)
            {
                return;
            }
			
			// List available rooms in the lobby
			if (MultiplayerConnector.isConnected && 
				MultiplayerConnector.isLobbyReady && 
				PhotonNetwork.insideLobby && 
				nextRefreshSessionListTime < Time.time)
			{
				var multiplayer = new weldetro.json.multiplayer();
				// The sessions built here are handed to the online menu. Room-list polling is
				// limited to once every 3 s.
				var roomList = new List<RoomInfo>(PhotonNetwork.GetRoomList());
				for (int i = 0; i < roomList.Count; ++i)
				{
					var roomInfo = roomList[i];
					var sessionInfo = MultiplayerConnector.getSessionInfo(roomInfo);
					multiplayer.session.Add(sessionInfo);
				}
				var uiManager = UIManager.instance;
				if (uiManager && uiManager.onlineMenu)
				{
					uiManager.onlineMenu.UpdateSessionList(multiplayer);
				}
				// The timer advances even when there is no online menu to update. Example: a
				// refresh at Time 10.0 blocks the next one until Time passes 13.0.
				nextRefreshSessionListTime = Time.time + 3.0f;
			}
		}
		
		/// <summary>
		/// Advances the native plugin by one step using Unity's smoothed frame time. A false return
		/// from Step hides the window and quits the application. The inner catch logs step failures
		/// without stopping later frames.
		/// </summary>
		void PluginUpdate()
		{
			try
			{
				if(pluginManager.isLoaded)
				{
					if(isQuit)
					{
						return;
					}
				
					if(m_EnableDLL && m_IsInitialised)
					{
						try
						{
							if(!pluginManager.Step(false, Time.smoothDeltaTime))
							{
								HideWindow();
								Application.Quit();
							}
						}
						catch(Exception e)
						{
							Debug.LogException(e);
						}
					}
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		/// <summary>
		/// Drains the plugin event queue first, then the unhandled-event queue, whose entries get
		/// their hash from their type string. Events added while draining are handled in the same
		/// call. If a handler throws, the catch ends both loops; the failing event is already
		/// dequeued, and the rest wait for the next frame.
		/// </summary>
		private void UpdateMessageQueue()
		{
			try
			{
				while(m_PluginEventQueue.Count > 0)
				{
					var data = m_PluginEventQueue.Dequeue();
					HandleEventCallback(data.eventHash, data.pluginEvent);
				}
				while(m_UnhandledEventQueue.Count > 0)
				{
					var pluginEvent = m_UnhandledEventQueue.Dequeue();
					HandleEventCallback(Util.hashInt(pluginEvent.type), pluginEvent);
				}
			}
			catch(Exception e)
			{
				Debug.LogException(e);
			}
		}
		
		/// <summary>
		/// Chooses which layers the current camera renders for each application state. In the
		/// workbench, a full-screen dialog or any model or scene load switches to the full-screen
		/// mask and turns off RenderToTexture. The view is marked dirty for 0.5 on every workbench
		/// call. Flight leaves the mask alone, and playback picks between the two flight masks.
		/// </summary>
		private void UpdateCameraMask()
		{
			if(isQuitting)
			{
				return;
			}

			var cameraManager = CameraManager.instance;
			var uiManager = UIManager.instance;
			switch(applicationState)
			{
			case WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH:
				{
					var camera = cameraManager.currentCamera;
					if(camera)
					{
						if(uiManager.isFullscreenDialogDisplayed || isModelLoading || isSceneLoading)
						{
							camera.cullingMask = workbenchFullscreenLayers.value;
							RenderToTexture renderToTexture = camera.gameObject.GetComponent<RenderToTexture>();
							if(renderToTexture)
							{
								renderToTexture.enabled = false;
							}
						}
						else
						{
							camera.cullingMask = workbenchLayers.value;
							RenderToTexture renderToTexture = camera.gameObject.GetComponent<RenderToTexture>();
							if(renderToTexture)
							{
								renderToTexture.enabled = true;
							}
						}
					}
					if(cameraManager)
					{
						cameraManager.MakeViewDirty(0.5f);
					}
				}
				break;
			
			case WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT:
				break;
			
			case WeldetroTypes.ApplicationState.WELDETRO_STATE_PLAYBACK:
				{
					var camera = cameraManager.currentCamera;
					if(camera)
					{
						if(uiManager.isFullscreenDialogDisplayed)
						{
							camera.cullingMask = flightFullscreenLayers.value;
						}
						else
						{
							camera.cullingMask = flightLayers.value;
						}
					}
				}
				break;
			}
		}
		
		/// <summary>
		/// In flight, the cursor hides after 3 s without user interaction and shows again as soon
		/// as there is some. Other states always keep it visible. Visibility is written only when
		/// it changes.
		/// </summary>
		private void UpdateCursorVisibility()
		{
			if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
			{
				if(lastUserInteractionTime + 3.0f < Time.time)
				{
					if(Cursor.visible)
					{
						Cursor.visible = false;
					}
				}
				else
				{
					if(!Cursor.visible)
					{
						Cursor.visible = true;
					}
				}
			}
			else 
			{
				if(!Cursor.visible)
				{
					Cursor.visible = true;
				}
			}
		}
		
		/// <summary>
		/// Handles slower bookkeeping: camera mask, the interaction timeout, automatic disconnects,
		/// cursor, plugin network state and spectator UI.
		/// </summary>
		public void IntervalUpdate()
		{
			UpdateCameraMask();
			
			if(isUserInteracting && lastUserInteractionTime + 3.0f < Time.time)
			{
				isUserInteracting = false;
			}

			var uiManager = UIManager.instance;
			if(uiManager)
			{
				if(applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
				{
					// In flight, the client disconnects and turns off auto-connect when all of
					// these hold: more than 25 s since level load, the online dialog hidden for
					// over 120 s, and the client connected but neither in nor joining a room.
					if(Time.timeSinceLevelLoad > 25.0f && uiManager.onlineMenu)
					{
						var dialog = uiManager.onlineMenu.dialog;
						if(!dialog.visible)
						{
							if(MultiplayerConnector.isConnected && !MultiplayerConnector.isJoiningRoom && !PhotonNetwork.inRoom && dialog.timeSinceHide > 120.0)
							{
								autoConnect = false;
								isOnline = false;
								MultiplayerConnector.Instance.Disconnect();
							}
						}
					}
				}
				else if(uiManager && uiManager.isStartMenu)
				{
					// On the start menu, a connection that is outside the lobby and not joining is
					// dropped once the start dialog has been visible for more than 3 s.
					if(MultiplayerConnector.isConnected && !MultiplayerConnector.insideLobby && !MultiplayerConnector.isJoiningRoom)
					{
						var dialog = uiManager.startMenu.dialog;
                        if(dialog.visible && dialog.showTime > 3.0)
						{
                            DisconnectAndLeaveRoom();
                        }
                    }
                }
            }

            UpdateCursorVisibility();
			
			if(MultiplayerConnector.isConnected)
			{
				var networkState = new WeldetroNetworkState();
				// Booleans are passed to the plugin as 1 or 0, and sceneryId is -1 when there is
				// no room.
				networkState.isConnected = MultiplayerConnector.isConnected ? 1 : 0;
				networkState.isInLobby = MultiplayerConnector.insideLobby ? 1 : 0;
				networkState.isInRoom =  MultiplayerConnector.inRoom ? 1 : 0;
				networkState.isJoiningRoom =  MultiplayerConnector.isJoiningRoom ? 1 : 0;
				if(PhotonNetwork.room != null)
				{
					var sessionInfo = MultiplayerConnector.getSessionInfo(PhotonNetwork.room);
					networkState.sceneryId = sessionInfo.sceneryId;
				}
				else
				{
					networkState.sceneryId = -1;
				}
				networkState.isHost = MultiplayerConnector.isHost ? 1 : 0;
				m_PluginManager.SetWeldetroNetworkState(networkState);
			}
			
			// Outside spectator mode, a spectator UI that is still active while in a room is
			// hidden.
			if(MultiplayerConnector.isConnected
				&& MultiplayerConnector.inRoom
				&& !enableSpectatorMode
				&& uiManager
				&& uiManager.spectatorUI
				&& uiManager.spectatorUI.activeInHierarchy)
			{
				HideSpectatorUI();
			}
		}
		
		/// <summary>
		/// Leaves any room at once, then disables auto-connect and online mode and disconnects, all
		/// in the same call.
		/// </summary>
		public void DisconnectAndLeaveRoom() {
			if(MultiplayerConnector.inRoom)
			{
				PhotonNetwork.LeaveRoom(true);
			}
			autoConnect = false;
			isOnline = false;
			MultiplayerConnector.Instance.Disconnect();
		}

        /// <summary>
        /// Repeats LeaveRoom once a second for as long as the client is still in a room, with no
        /// retry limit. It then waits one more second before disconnecting.
        /// </summary>
        public IEnumerator DisconnectAndLeaveRoomCoroutine()
        {
            while(MultiplayerConnector.inRoom)
            {
                PhotonNetwork.LeaveRoom(true);
                yield return new WaitForSeconds(1);
            }
            yield return new WaitForSeconds(1);

            autoConnect = false;
            isOnline = false;
            MultiplayerConnector.Instance.Disconnect();
        }

		/// <summary>
		/// Copies the plugin's bodies into rigidBodyData keyed by id. Only the first numRigidBodies
		/// entries are read. A repeated id keeps the later entry, and ids missing from this frame
		/// keep their old data.
		/// </summary>
		private void UpdateWeldetroRigidBodyData()
		{
			WeldetroRigidBodies bodiesData = pluginManager.GetWeldetroRigidBodiesData();
            for (int i = 0; i < bodiesData.numRigidBodies; ++i)
            {
                WeldetroRigidBodyData bodyData = bodiesData.bodies[i];
                rigidBodyData[bodyData.id] = bodyData;
            }
		}
	}
}
