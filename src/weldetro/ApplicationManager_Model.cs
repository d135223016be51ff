/*
 * Part of the application manager that turns named settings into engine and renderer state, and
 * connects the manager to a native plugin. The plugin calls back with JSON events that open
 * dialogs, switch between workbench and scenery scenes, and start scenery loads. InitPlugin and
 * SetupPluginCoroutine register the callbacks, send folders, resolutions, collision layers and
 * system settings, and then set m_IsInitialised. SendPluginEvent posts events only after that flag
 * is set. Scene loads go through the database and SceneryManager, and they record the loaded name
 * in currentLevel.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using System.IO;
using Photon;
using DbgTools;
using System.Xml;

namespace weldetro
{	
	public partial class ApplicationManager : FB.FBBehaviour
	{
		/// <summary>
		/// Applies one setting given by its name and value; names that match no branch are ignored.
		/// Values are parsed in place, so a malformed number throws and is caught by the outer
		/// handler, which logs the exception and leaves the remaining state as it was.
		/// </summary>
		private void HandleSettingsChanged (string name, string value)
		{
			try
			{
				UIManager uiManager = UIManager.instance;
				
                // Both name and value must be non-empty; otherwise the call only logs and returns,
                // so no setting can be cleared this way.
                if (string.IsNullOrEmpty(name))
                {
                    Debug.Log("Parameter name empty");
                    return;
                }
                if (string.IsNullOrEmpty(value))
                {
                    Debug.Log("Parameter value empty");
                    return;
                }

                // Any value other than "mph" selects kilometres per hour.
                if (name == "unitsspeed")
                {
					speedUnits = (value == "mph") ? ESpeedUnits.E_SPEED_UNITS_MPH : ESpeedUnits.E_SPEED_UNITS_KPH;
				}
                if(name == "rotor_disc_blur")
                {
                    enableRotorDiscBlur = value == "true";
                }
                else if(name == "adapter_mode")
                {
                    inputMode = value;
                }
                else if(name == "mastervolume")
                {
                    // float.Parse uses the current culture, so the decimal separator in the value
                    // must match it.
                    float vol = float.Parse(value);
                    SetVolume(vol);
                }
                else if(name == "visualtxposition" 
                        || name == "visualTxVisible" 
                        || name == "visualtxscale")
                {
                }                
				else if (name == "vsync") {
					// maxQueuedFrames is set to zero after vsync has been configured, whichever
					// way vsync was set.
					SetupVsync ();
					QualitySettings.maxQueuedFrames = 0;
				} 
				else if (name == "framerate") {
					// A stored "framerate" preference takes priority over the passed value. Either
					// source is clamped to the range 30 to 2000; for example, 25 becomes 30 and
					// 3000 becomes 2000. Low render quality then forces 30 in both cases.
					if (PlayerPrefs.HasKey ("framerate")) {
						float fr = PlayerPrefs.GetFloat ("framerate", 60.0f);
						if (fr < 30.0f) {
							fr = 30f;
						} else if (fr > 2000.0f) {
							fr = 2000.0f;
						}
						if (renderQuality == WeldetroTypes.ERenderQuality.WELDETRO_RQ_LOW) {
							fr = 30f;
						}
						SetupFPS (fr);
					}
					else
					{
						double fr = double.Parse(value);
						if (fr < 30.0) {
							fr = 30.0;
						} else if (fr > 2000.0) {
							fr = 2000.0;
						}
						if (renderQuality == WeldetroTypes.ERenderQuality.WELDETRO_RQ_LOW) {
							fr = 30.0;
						}
						SetupFPS (fr);
					}
				} 
				else if (name == "resolution") {
					// Resolution changes are skipped during flight, but reflections are still
					// flagged for reset below.
					if (applicationState != WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT) {
						try {
							// The value is XML with a "resolution" element that carries integer
							// width and height attributes. Parse or read errors are logged here
							// and do not reach the outer handler.
							using (XmlReader reader = XmlReader.Create (new StringReader(value))) {
								// GUI texture data is invalidated before the resolution is read,
								// even when the size turns out to be unchanged.
								InvalidateGuiTextureData ();
								reader.ReadToFollowing ("resolution");
								string widthStr = reader.GetAttribute ("width");
								string heightStr = reader.GetAttribute ("height");
								
								int w = int.Parse (widthStr);
								int h = int.Parse (heightStr);
								
								// SetResolution is called only when the size differs, and it keeps
								// the current fullscreen mode.
								if (Screen.width != w || Screen.height != h) {
									Screen.SetResolution (w, h, Screen.fullScreen);
								}
							}
						}
						catch (System.Exception ex) {
							Debug.Log (ex.Message);
						}
					}

					// Every RealtimeReflection in the scene is flagged for reset after a
					// resolution request, so that its render targets match the screen.
					RealtimeReflection[] reflections = GameObject.FindObjectsOfType(typeof(RealtimeReflection)) as RealtimeReflection[];
					foreach (RealtimeReflection r in reflections) {
						r.isResetNeeded = true;
					}
				} 
				else if (name == "fullscreen") {
					if (applicationState != WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT) {
						// Both "true" and "yes" count as fullscreen; any other value means
						// windowed.
						bool isFS = (value == "true" || value == "yes");
						if (Screen.fullScreen != isFS)
						{
							InvalidateGuiTextureData ();
							Screen.fullScreen = isFS;
						}
					}
					RealtimeReflection[] reflections = GameObject.FindObjectsOfType(typeof(RealtimeReflection)) as RealtimeReflection[];
					foreach (RealtimeReflection r in reflections) {
						r.isResetNeeded = true;
					}
					
					// The cursor mode depends on fullscreen, so it is set again after the toggle.
					SetupCursor ();
				}else if (name == "multiplayer_name") {
					playerName = value;
				} else if (name == "renderquality") {
					setRenderQuality (value);
				} else if (name == "shadows") {
					//ignore
				} else if (name == "fsaa") {
					// A stored "fsaa" preference wins over the passed value. Otherwise the value
					// is read as a plain integer, such as "4", or failing that as XML with an
					// "fsaa" element whose "aa" attribute holds the sample count.
					try {
                        if (PlayerPrefs.HasKey ("fsaa")) {
							QualitySettings.antiAliasing = PlayerPrefs.GetInt ("fsaa");
						} else {
							
							int result = 0;
							if (int.TryParse (value, out result)) {
								QualitySettings.antiAliasing = result;
							} else {
								using (XmlReader reader = XmlReader.Create (new StringReader(value))) {
									reader.ReadToFollowing ("fsaa");
									string aaStr = reader.GetAttribute ("aa");
									QualitySettings.antiAliasing = int.Parse (aaStr);
								}
								// The settings table is updated only on the XML path, and it
								// stores the anti-aliasing value that was just applied.
								string updateQuery = "update settings set value='"
				             + QualitySettings.antiAliasing + "' where param = 'fsaa'";
								ExecuteQuery (updateQuery);
							}
						}
					} catch (Exception ex) {
						Debug.LogException (ex);
					}
				} else if (name == "scenerysaturation") {
					// Percent integers are turned into fractions; for example, "80" becomes 0.8.
					int val = int.Parse (value);
					float nv = val / 100.0f;
					saturation = nv;
					UpdateCameraSaturation ();
				} else if (name == "sceneryGamma") {
					// The "sceneryGamma" setting is stored in brightness, and the camera
					// brightness is refreshed from it.
					int val = int.Parse (value);
					float nv = val / 100.0f;
					brightness = nv;
					UpdateCameraBrightness ();
				} else if (name == "contrast") {
					int val = int.Parse (value);
					float nv = val / 100.0f;
					// Contrast uses the same refresh as brightness, so both values are applied
					// together.
					contrast = nv;
					UpdateCameraBrightness ();
				} else if (name == "smokequality") {
					// Any smoke value not listed leaves smokeQuality unchanged.
					if (value == "ultrahigh")
						smokeQuality = WeldetroTypes.ESmokeQuality.E_SMOKE_QUALITY_ULTRA_HIGH;
					else if (value == "high")
						smokeQuality = WeldetroTypes.ESmokeQuality.E_SMOKE_QUALITY_HIGH;
					else if (value == "low")
						smokeQuality = WeldetroTypes.ESmokeQuality.E_SMOKE_QUALITY_LOW;
					else if (value == "none")
						smokeQuality = WeldetroTypes.ESmokeQuality.E_SMOKE_QUALITY_OFF;
				} else if (name == "wbroom") {
					workbenchRoomEnabled = value == "on";
				} else if (name == "wbreflection") {
					workbenchRefelectionEnable = value == "on";
				} else if(name ==  "videoresolution"){
					// The expected form is "WIDTHxHEIGHT"; for example, "1920x1080" gives (1920,
					// 1080). Values with fewer than two parts are ignored, and parts after the
					// second are ignored too.
					string[] sizes = value.Split(new char[]{'x'});
					if(sizes.Length >= 2){
						int w = int.Parse(sizes[0]);
						int h =  int.Parse(sizes[1]);
						selectedVideoResolution = new Vector2I(w, h);
					}
				}
                else if (name == "language")
                {
                    // The language is changed only when a UIManager instance exists, and the key
                    // is saved in PlayerPrefs so that it persists across sessions.
                    if (uiManager)
                    {
                        String languageKey = value;
                        if (!String.IsNullOrEmpty(languageKey))
                        {
                            uiManager.languageTextSetter.setLanguage(languageKey);
                            PlayerPrefs.SetString("languageCode", languageKey);
                        }
                    }
                }
            }
            catch (Exception ex) {
				Debug.LogException (ex);
			}
		}

		/// <summary>
		/// The audio listener gets the value scaled from percent to a fraction, so 50 becomes 0.5,
		/// while the bus "bus:/" receives the unscaled value.
		/// </summary>
		public void SetVolume (float fVolume)
		{
			AudioListener.volume = fVolume / 100.0f;
			string busPath = "bus:/";
			var bus = WeldetroRuntimeManager.GetBus (busPath);
			bus.setVolume (fVolume);
		}		
		
		public void setShadows (WeldetroTypes.EShadows val)
		{
			m_ShadowQuality = val;
		}
		
		public WeldetroTypes.EShadows getShadows ()
		{
			return m_ShadowQuality;
		}
		
		/// <summary>
		/// Maps a text quality to EShadows. "off", "ultralow" and any unrecognised string all
		/// result in E_SHADOWS_OFF.
		/// </summary>
		private void setShadowsAsString (string val)
		{
			if (val == "ultrahigh")
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_ULTRA_HIGH);
			else if (val == "high")
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_HIGH);
			else if (val == "medium")
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_MEDIUM);
			else if (val == "low")
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_LOW);
			else if (val == "off" || val == "ultralow")
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_OFF);
			else
				setShadows (WeldetroTypes.EShadows.E_SHADOWS_OFF);
		}
        
        /// <summary>
        /// Asks the model controller and the first Scenery found to re-read their quality settings.
        /// Either one may be absent and is then skipped.
        /// </summary>
        public void applyShadowSettings()
        {
            try
            {
                ModelController mc = modelController;
                if (mc)
                {
                    mc.SetupQuality();
                }
                
                Scenery sc = FindObjectOfType<Scenery>();
                if (sc)
                {
                    sc.SetupQuality();
                }
            }
            catch (Exception ex)
            {
                Debug.LogException(ex);
            }
        }
		
		/// <summary>
		/// Events are dropped without notice until the plugin is enabled and has been initialised
		/// by InitPlugin or SetupPluginCoroutine. The event data is sent to the plugin as JSON.
		/// </summary>
		public void SendPluginEvent (string eventName, PluginEvent eventData)
		{
			if (m_EnableDLL && m_IsInitialised) {
				string eventJSON = JsonUtility.ToJson (eventData);
				pluginManager.PostPluginEvent (eventName, eventJSON);
			}
		}
		
		/// <summary>
		/// Builds an HTML dialog from the JSON in arg1 when dialog creation is enabled. The z-order
		/// and absolute pixel position are applied only if UIManager returns a dialog.
		/// </summary>
		private void HandleCreateDialog (string eventName, PluginEvent eventData)
		{
			try {
				if (enableCreateDialogs) {
					json.dialog_data param = JsonUtility.FromJson<json.dialog_data> (eventData.arg1);
					string name = param.name;
					string path = param.path;
					string align = param.anchor_position;
					Vector2 size = new Vector2 (param.px_width, param.px_height);
					// position_x and position_y are passed to CreateDialog together with the pixel
					// size and anchor. The absolute position is set separately after creation.
					Vector2 fsize = new Vector2 (param.position_x, param.position_y);

					HtmlDialog dlg = UIManager.instance.CreateDialog (name, path, fsize, size, align);
					if (dlg != null) {
						dlg.Zorder = param.zorder;
						Vector2 pos = new Vector2 (param.position_abs_x, param.position_abs_y);
						dlg.SetPixelPosition (pos);
					}
				}
			} catch (System.Exception ex) {
				Debug.LogException (ex);
			}
		}
		
		/// <summary>
		/// In scene editor mode the fixed "SceneEditor" scene is loaded with the stored scene id.
		/// Otherwise the stored scene name is loaded, and an empty name leaves currentLevel and the
		/// loader untouched.
		/// </summary>
		public void LoadCurrentScene ()
		{
			SceneryManager sm = SceneryManager.instance;
			DatabaseManager db = DatabaseManager.instance;
			
			bool isSceneEditor = db.GetSettingAsBool ("IsSceneEditor");
			
			if (!isSceneEditor) {
				string name = db.GetCurrentSceneName ();
				if(!String.IsNullOrEmpty(name)){
					currentLevel = name;
					sm.sceneId = db.GetCurrentSceneId ();
					sm.LoadSceneryByNameAsync (currentLevel);
				}
			} else {
				currentLevel = "SceneEditor";
				sm.sceneId = db.GetCurrentSceneId ();
				sm.LoadSceneryByNameAsync (currentLevel);
			}
		}
		
		/// <summary>
		/// Ids of zero or less are ignored. The id is saved to the database first, so that the
		/// scene name and id read back afterwards belong to the new scene.
		/// </summary>
		public void LoadCurrentScene (int id)
		{
			if (id > 0) {
				SceneryManager sm = SceneryManager.instance;
				DatabaseManager db = DatabaseManager.instance;
				int lastSceneId = db.GetCurrentSceneId ();
				db.SetCurrentSceneId (id);
				
				string currentSceneName = db.GetCurrentSceneName();
				if(!String.IsNullOrEmpty(currentSceneName)){
					currentLevel = currentSceneName;
					sm.sceneId = db.GetCurrentSceneId ();
					sm.LoadSceneryByNameAsync (currentLevel);
				}
			}
		}
        
		/// <summary>
		/// Reacts to transitions of the application state machine. Only "changeComplete" events
		/// have an effect, and "enterState" is currently a no-op.
		/// </summary>
		private void handleFSMEvent (string eventName, PluginEvent eventData)
		{
			try {

				Debug.Log ("handleFSMEvent eventName: " + eventName);
				FSMData fsmData = JsonUtility.FromJson<FSMData> (eventData.arg1);
				if (fsmData.eventName == "changeComplete") {
					//Player state changed
					WeldetroTypes.ApplicationState state = (WeldetroTypes.ApplicationState)fsmData.currentState;
					Debug.Log ("handleFSMEvent appState: " + state);
					// Only the workbench and flight states start a scene load; any other state
					// only updates applicationState.
					switch (state) {
				
					case WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH:
						LoadWorkbenchScene ();
						break;
				
					case WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT:
						LoadCurrentScene ();
						break;
					}
					// applicationState is assigned after the load call, so during
					// LoadWorkbenchScene or LoadCurrentScene it still holds the previous state.
					applicationState = (WeldetroTypes.ApplicationState)fsmData.currentState;
				} else if (fsmData.eventName == "enterState") {
					
				}
			} catch (System.Exception ex) {
				Debug.LogError (ex.Message + " trace: " + ex.StackTrace);
			}
		}
		
		/// <summary>
		/// Marks the camera view dirty when a model state change completes, so the view is
		/// refreshed.
		/// </summary>
		private void handleModelFSMEvent (string eventName, PluginEvent eventData)
		{
			try {
				FSMData fsmData = JsonUtility.FromJson<FSMData> (eventData.arg1);
				if (fsmData.eventName == "changeComplete") {
					CameraManager cam = CameraManager.instance;
					if (cam) {
						cam.MakeViewDirty (1.0f);
					}
				}
			} catch (System.Exception ex) {
				Debug.LogError (ex.Message + " trace: " + ex.StackTrace);
			}
		}
		
		/// <summary>
		/// Does the same for the workbench model state machine: a completed change marks the camera
		/// view dirty.
		/// </summary>
		private void handleModelWorkbenchFSMEvent (string eventName, PluginEvent eventData)
		{
			try {
                FSMData fsmData = JsonUtility.FromJson<FSMData>(eventData.arg1);
                if (fsmData.eventName == "changeComplete")
                {
					CameraManager cam = CameraManager.instance;
					if (cam) {
						cam.MakeViewDirty (1.0f);
					}
                }
			} catch (System.Exception ex) {
				Debug.LogError (ex.Message + " trace: " + ex.StackTrace);
			}
		}
		
		/// <summary>
		/// Starts loading the scenery named by the plugin. arg1 carries the scene id and arg3
		/// carries JSON scenery data.
		/// </summary>
		private void HandleLoadSceneryComplete (string eventName, PluginEvent eventData)
		{			
			
			try {
				
			cameraStartPosition = new Vector3 (0, 0, 0);
				
			int currentSceneryDataId = 0;
			// If the id cannot be parsed, the error is logged and loading continues with id 0.
			if (!int.TryParse(eventData.arg1, out currentSceneryDataId)){
                Debug.LogError("Cannot parse scenery id: "+eventData.arg1);
            }
			string jsonStr = eventData.arg3;
			json.scenery_data data;
            data = JsonUtility.FromJson<json.scenery_data>(jsonStr);
            
			currentLevel = data.sceneName;
			// The camera start position stays at the origin unless an active "ModelStart" object
			// is found. It is looked up before the asynchronous load begins.
			GameObject startObject = GameObject.Find ("ModelStart");
			if (startObject) {
				cameraStartPosition = startObject.transform.position;
			}
				
			SceneryManager.instance.sceneId = currentSceneryDataId;
			SceneryManager.instance.LoadSceneryByNameAsync (currentLevel);
			// The loading manager is set to Start at the same moment the asynchronous load is
			// requested.
			LoadingManager.instance.sceneLoadingState = LoadingManager.SceneLoadingState.Start;
			currentSceneryData.id = currentSceneryDataId;
                currentSceneryData.name = data.sceneName;
			} catch (Exception ex) {
				Debug.LogError(ex.Message+ " trace: "+ex.StackTrace);
			}
		}

		/// <summary>
		/// Sends the plugin every named layer that the "Model" layer collides with, using Unity's
		/// 32 physics layers.
		/// </summary>
		private void UpdateModelCollisionMatrix()
		{
			try{
			weldetro.json.model_layer_data mld = new weldetro.json.model_layer_data ();
			weldetro.json.layer_data objectLayer = new weldetro.json.layer_data (); 
			mld.layer.value = LayerMask.NameToLayer("Model");
			mld.layer.name = "Model";
			for(int i = 0; i <= 31; i++)
			{
				// Layers set to ignore collision with Model are left out, and unnamed layers
				// (empty name) are skipped as well.
				if(!Physics.GetIgnoreLayerCollision(mld.layer.value, i))
				{
					string name = LayerMask.LayerToName(i);
					if (name.Length > 0)
					{
						weldetro.json.layer_data ld = new weldetro.json.layer_data();
						ld.value = i;
						ld.name = name;
				    	mld.collidableLayers.Add(ld);
					}
				}
			}
			String str = JsonUtility.ToJson(mld);
			pluginManager.SetModelCollisionMatrixJSON(str);
			}
			catch (System.Exception ex) {
				Debug.LogError(ex.Message + " trace: \n" + ex.StackTrace);
			}
		}

        /// <summary>
        /// The cursor is always shown. In fullscreen it uses the custom texture drawn in software
        /// with its hotspot at the top left; in windowed mode it returns to the system cursor.
        /// </summary>
        private void SetupCursor ()
		{
			Cursor.visible = true;

			if (Screen.fullScreen) {
				Cursor.SetCursor (m_CursorTexture, Vector2.zero, CursorMode.ForceSoftware);
			}
			else {
				Cursor.SetCursor (null, Vector2.zero, CursorMode.Auto);
			}
		}
        
        /// <summary>
        /// Performs the full plugin start-up. Callbacks and folders are registered first, then
        /// resolutions, input flags and collision layers are sent, then system settings are passed
        /// to Initialise. m_IsInitialised and key names are set only after that call.
        /// </summary>
        private void InitPlugin ()
        {
			try{
            loadingStatusMessage = "Setting up physics";
            if (m_EnableDLL) {
                
                
                // The delegates are kept in fields so that the garbage collector does not reclaim
                // them while native code holds their function pointers.
                pluginCallbackDelegate = new PluginCallbackDelegate(PluginCallback);
                IntPtr pluginCallbackPtr = Marshal.GetFunctionPointerForDelegate(pluginCallbackDelegate);
                pluginManager.SetPluginCallback(pluginCallbackPtr);

                pluginCallbackRetDelegate = new PluginCallbackRetDelegate(PluginCallbackRet);
                IntPtr pluginCallbackRetPtr = Marshal.GetFunctionPointerForDelegate(pluginCallbackRetDelegate);
                pluginManager.SetPluginCallbackRet(pluginCallbackRetPtr);
            }

            if (!enableRenderWindow)
				HideWindow ();

            // The frame rate target starts at 60 and can be changed later by the "framerate"
            // setting.
            Application.targetFrameRate = 60;
            windowSize = new Vector2(Screen.width, Screen.height);

			SetupCursor ();
            CreatePlayerObject();
            if (m_EnableDLL) {
                pluginManager.SetUseEditor(false);
                pluginManager.SetInstallFolder("./");
                pluginManager.SetAppDataFolder("../Media/");
                pluginManager.SetFlightEquationsFolder("../Data/");
                pluginManager.SetTempDataFolder("../User/Temp/");
                pluginManager.SetUserDataFolder("../User/");
                pluginManager.SetStreamingFolder(Application.streamingAssetsPath);
            }


            if (m_EnableDLL) {
                json.resolution_data jsonResData = new json.resolution_data();
                // Every resolution the display reports is offered as "W x H". Anti-aliasing
                // choices are limited to 0, 2, 4 and 8 samples.
                foreach (Resolution res in Screen.resolutions) {
                    json.resolution_entry entry = new json.resolution_entry();
                    entry.label = res.width.ToString() + " x " + res.height.ToString();
                    entry.width = res.width;
                    entry.height = res.height;
                    jsonResData.resolutions.Add(entry);
                }
                jsonResData.availableFSAA.Add(new json.fsaa_entry("0", 0));
                jsonResData.availableFSAA.Add(new json.fsaa_entry("2", 2));
                jsonResData.availableFSAA.Add(new json.fsaa_entry("4", 4));
                jsonResData.availableFSAA.Add(new json.fsaa_entry("8", 8));
                String jsonResStr = JsonUtility.ToJson(jsonResData);
                pluginManager.SetAvailableResolutionsJSON (jsonResStr);
				if (!enableKeyboardInput) {
					pluginManager.SetEnableKeyboard (true);				
				} else {
					pluginManager.SetEnableKeyboard (false);
				}
				if (!enableMouseInput) {
					pluginManager.SetEnableMouse (true);
				} else {
					pluginManager.SetEnableMouse (false);
				}
                UpdateModelCollisionMatrix();
                json.system_settings_data sysData = new json.system_settings_data();
                sysData.screenWidth = Screen.width;
                sysData.screenHeight = Screen.height;
                sysData.renderQuality = QualitySettings.names[QualitySettings.GetQualityLevel()];
                sysData.isFullscreen = Screen.fullScreen;
                sysData.isStartWorkbench = false;
                sysData.modelsPhysicsSetupData = m_ModelsData;
                // The value -1 is passed as the start scene id here, and isStartWorkbench is
                // false. SetupPluginCoroutine fills both from its arguments instead.
                sysData.startSceneId = -1;

                //get setup wizard data

                string empty = string.Empty;
                string pref = PlayerPrefs.GetString("setup_wizard_data", empty);
                // Setup wizard data is attached only when a non-empty preference string exists.
                if(pref != empty)
				{
					sysData.setupWizardData = JsonUtility.FromJson<json.setup_wizard_data>(pref);
				}
                String jsonStr = JsonUtility.ToJson(sysData);
                pluginManager.Initialise (System.IntPtr.Zero, jsonStr);
                m_IsInitialised = true;

				// Sends the enum name for each integer from 0 to 509. For numbers with no KeyCode
				// member, Enum.GetName returns null.
				for(int i = 0; i < 510; i++){
					KeyCode key = (KeyCode) (i);
					string sKey = System.Enum.GetName(typeof(KeyCode), key);
					pluginManager.SetKeycode(sKey, i);
				}
            }

			GameObject go = GameObject.Find ("DebugText");
			if (go) {
				DbgText dbgText = go.GetComponent<DbgText> ();
				dbgText.setDbgText ("Initialising");
				if (m_EnableDLL) {
						WeldetroVec vec = pluginManager.GetModelPosition ();
						dbgText.setDbgText (vec.y.ToString ());
				}
			}
            
            // The plugin is told to run only in external execution mode.
            if (m_EnableDLL && executionMode == ExecutionMode.EXECUTION_MODE_EXTERNAL) {
                pluginManager.Run();
            }

            UpdateWeldetroState();

            //performance
            System.Runtime.GCSettings.LatencyMode = System.Runtime.GCLatencyMode.LowLatency;
            

            //disable race panel
            Util.SetGameObjectChildrenActive("Race_Panel", false);
			Util.SetGameObjectChildrenActive("NetworkUI", false);

            // Photon send and serialize rates start at 2 per second; SetupPluginCoroutine later
            // doubles them.
            PhotonNetwork.sendRateOnSerialize = 2;
            PhotonNetwork.sendRate = 2;

			// "directinput" is written only when missing, so a value the user has already stored
			// is kept.
			if (!HasSetting ("directinput")) {
				SetSetting ("directinput", "true");
			}
			
			Transmitter transmitter = Transmitter.instance;
			if(transmitter)
				transmitter.LoadUserTx ();

			
			// Any exception in the steps above is logged, and later steps such as this rx-map
			// update are skipped.
			UpdateRxmapData();

			} catch (Exception ex) {
				Debug.LogError(ex.Message + "trace:" + ex.StackTrace);
			}
        }


        
		//initialize plugin for external scenery
        	private System.Collections.IEnumerator SetupPluginCoroutine (bool bGotoScene, int startScene)
		{
			// The one-second wait comes before the try block because C# does not allow yield
			// return inside a try that has a catch clause.
			yield return new WaitForSeconds(1.0f);
			try{
            
			// The scene and model readiness flags are cleared, and loading state is set to Start,
			// before the plugin is reloaded.
			isSceneReady = false;
			isModelReady = false;
			LoadingManager lm = LoadingManager.instance;
			if(lm)
				lm.loadingState = LoadingManager.LoadingState.Start;
				
            loadingStatusMessage = "Setting up physics";
            if (m_EnableDLL) {

				pluginCallbackDelegate = new PluginCallbackDelegate(PluginCallback);
				IntPtr pluginCallbackPtr = Marshal.GetFunctionPointerForDelegate(pluginCallbackDelegate);
				pluginManager.SetPluginCallback(pluginCallbackPtr);
				
				pluginCallbackRetDelegate = new PluginCallbackRetDelegate(PluginCallbackRet);
				IntPtr pluginCallbackRetPtr = Marshal.GetFunctionPointerForDelegate(pluginCallbackRetDelegate);
				pluginManager.SetPluginCallbackRet(pluginCallbackRetPtr);
            }

            if (!enableRenderWindow)
				HideWindow ();

            Application.targetFrameRate = 60;
            windowSize = new Vector2(Screen.width, Screen.height);

			SetupCursor ();
            CreatePlayerObject();
            
            // Unlike InitPlugin, no streaming folder is sent here.
            if (m_EnableDLL) {
                pluginManager.SetUseEditor(false);
                pluginManager.SetInstallFolder("./");
                pluginManager.SetAppDataFolder("../Media/");
                pluginManager.SetFlightEquationsFolder("../Data/");
                pluginManager.SetTempDataFolder("../User/Temp/");
                pluginManager.SetUserDataFolder("../User/");
            }
	            
	           
	
	            if (m_EnableDLL) {
	                json.resolution_data jsonResData = new json.resolution_data();
	                foreach (Resolution res in Screen.resolutions) {
	                    json.resolution_entry entry = new json.resolution_entry();
	                    entry.label = res.width.ToString() + " x " + res.height.ToString();
	                    entry.width = res.width;
	                    entry.height = res.height;
	                    jsonResData.resolutions.Add(entry);
	                }

	                jsonResData.availableFSAA.Add(new json.fsaa_entry("0", 0));
	                jsonResData.availableFSAA.Add(new json.fsaa_entry("2", 2));
	                jsonResData.availableFSAA.Add(new json.fsaa_entry("4", 4));
	                jsonResData.availableFSAA.Add(new json.fsaa_entry("8", 8));
	
	                String jsonResStr = JsonUtility.ToJson(jsonResData);
	                pluginManager.SetAvailableResolutionsJSON (jsonResStr);
					
					if (!enableKeyboardInput) {
						pluginManager.SetEnableKeyboard (true);				
					} else {
						pluginManager.SetEnableKeyboard (false);
					}
					if (!enableMouseInput) {
						pluginManager.SetEnableMouse (true);
					} else {
						pluginManager.SetEnableMouse (false);
					}
	                UpdateModelCollisionMatrix();
                
	                json.system_settings_data sysData = new json.system_settings_data();
	                sysData.screenWidth = Screen.width;
	                sysData.screenHeight = Screen.height;
	                sysData.renderQuality = QualitySettings.names[QualitySettings.GetQualityLevel()];
	                sysData.isFullscreen = Screen.fullScreen;
					// The workbench start flag is the inverse of bGotoScene, and startScene is
					// passed on as the plugin's start scene id.
					sysData.isStartWorkbench = !bGotoScene;
					sysData.modelsPhysicsSetupData = m_ModelsData;
					sysData.startSceneId = startScene;
					
					
					string empty = string.Empty;
					string pref = PlayerPrefs.GetString("setup_wizard_data", empty);
					if(pref != empty)
					{
						sysData.setupWizardData = JsonUtility.FromJson<json.setup_wizard_data>(pref);
					}
					
	                String jsonStr = JsonUtility.ToJson(sysData);
					// Load is used here instead of Initialise; m_IsInitialised is still set
					// afterwards so plugin events can be posted.
					pluginManager.Load (jsonStr);
	                m_IsInitialised = true;
					
					for(int i = 0; i < 510; i++){
						KeyCode key = (KeyCode) (i);
						string sKey = System.Enum.GetName(typeof(KeyCode), key);
						pluginManager.SetKeycode(sKey, i);
					}
				}
			
			
                
			GameObject go = GameObject.Find ("DebugText");
			if (go) {
				DbgText dbgText = go.GetComponent<DbgText> ();
				dbgText.setDbgText ("Initialising");
				if (m_EnableDLL) {
						WeldetroVec vec = pluginManager.GetModelPosition ();
						dbgText.setDbgText (vec.y.ToString ());
					}
			}

				
			if (m_EnableDLL && executionMode == ExecutionMode.EXECUTION_MODE_EXTERNAL) {
                pluginManager.Run();
            }
            
            	
			UpdateWeldetroState();    	
            
            	//disable race panel
			Util.SetGameObjectChildrenActive("Race_Panel", false);
			Util.SetGameObjectChildrenActive("NetworkUI", false);
	        
				// Rates are doubled from their current values, so a first run takes 2 to 4 and a
				// second run takes 4 to 8.
				int multiplier = 2;
	            int newSendrates = (PhotonNetwork.sendRateOnSerialize * multiplier);
	            int newRates = (PhotonNetwork.sendRate * multiplier);
	            PhotonNetwork.sendRate = newRates;
	            PhotonNetwork.sendRateOnSerialize = newSendrates;
				 
			} catch (Exception ex) {
				Debug.LogError(ex.Message + "trace:" + ex.StackTrace);
			}
        }
	}
}
