/*
 * Bridges Unity's frame loop and input to a native simulation plugin reached through
 * pluginManager. The update methods pull state from the plugin, such as loading flags, camera
 * pose, model pose, velocities and component data, and write it into scene objects. They convert
 * the plugin's frame by negating z for positions and x and y for quaternions. The input handlers
 * forward mouse buttons, movement, keys and the wheel to the plugin with y flipped to a top-left
 * origin, and stamp the time of user interaction. Most plugin calls are gated by m_EnableDLL,
 * m_EnableDLLInput or m_IsInitialised, and many bodies catch and log exceptions instead of letting
 * them propagate.
 */
using UnityEngine;
using System;
using System.Collections;
using Sirenix.OdinInspector;

namespace weldetro
{
	public partial class ApplicationManager : FB.FBBehaviour
	{
		/// <summary>
		/// Copies per-component data from the plugin into the model avatar. In the workbench state
		/// the avatar's map is cleared first, so it ends up holding only this batch; in other
		/// states new entries are applied over the existing ones.
		/// </summary>
		private void UpdateWeldetroComponentData()
		{
			var currentAppState = this.applicationState;
			var modelAvatar = m_ModelController.modelAvatar;
			if (modelAvatar)
			{
				if (currentAppState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH)
				{
					//clear old data
					modelAvatar.componentDataByClass.Clear();
				}
				
				WeldetroModelComponentsData modelComponentsData = this.pluginManager.GetModelComponentsData();
				int numComponents = modelComponentsData.numComponents;
				// The loop runs up to the plugin's reported count but skips indices past the
				// array's length. Example: numComponents 5 with an array of length 3 applies only
				// indices 0 to 2.
				for (int i = 0; i < numComponents; i++)
				{
					
					if(i < modelComponentsData.componentData.Length)
					{
						modelAvatar.SetComponentDataById(ref modelComponentsData.componentData[i]);
					}
				}
			}
		}

		/// <summary>
		/// Per-frame pull of the plugin state. If the plugin isn't loaded, enabled and initialised,
		/// nothing runs and every flag keeps its previous value.
		/// </summary>
		private void UpdateWeldetroState()
		{
			try
			{
				if (this.pluginManager.isLoaded && this.m_EnableDLL && this.m_IsInitialised)
				{
					var currentAppState = this.applicationState;
					// Fills m_WeldetroState by reference. The fields read below use the plugin's
					// int flags, where only 1 means true.
					this.pluginManager.GetCurrentState(ref this.m_WeldetroState);
					var currentState = this.m_WeldetroState;
					
					this.isModelLoading = currentState.isModelLoading == 1;
					// isModelReady can be true only when the model isn't loading, a model
					// controller exists and the plugin reports isReady == 1.
					if (!this.isModelLoading)
					{
						if (this.modelController)
						{
							this.isModelReady = currentState.modelData.isReady == 1;
						}
						else
						{
							this.isModelReady = false;
						}
					}
					else
					{
						this.isModelReady = false;
					}

					this.isSceneLoading = currentState.isSceneLoading == 1;
					
					// The plugin drives the camera pose only during playback; in other states the
					// camera manager keeps its own pose.
					if (currentAppState == WeldetroTypes.ApplicationState.WELDETRO_STATE_PLAYBACK)
					{
						var cm = CameraManager.instance;
						if(cm)
						{
							WeldetroVec vecTempCameraPos = currentState.cameraData.transform.position;
							WeldetroVec vecTempCameraRot = currentState.cameraData.transform.orientation;

							// Mirrors across z to enter Unity's frame: the position negates z, and
							// the quaternion negates x and y, which is the same mirror applied to
							// a rotation. Example: plugin position (1, 2, 3) becomes (1, 2, -3).
							var cameraPos = new Vector3(vecTempCameraPos.x,vecTempCameraPos.y,-vecTempCameraPos.z);
							var cameraRot = new Quaternion(-vecTempCameraRot.x,-vecTempCameraRot.y,vecTempCameraRot.z,vecTempCameraRot.w);
							cm.SetPosition(cameraPos);
							cm.SetRotation(cameraRot);
							// The field of view is read from weldetroState rather than the local
							// copy taken this frame, and the plugin supplies it in radians.
							// Example: 1.0 rad gives about 57.3 degrees.
							cm.fieldOfView = this.weldetroState.cameraData.yFOV * Mathf.Rad2Deg;
				  		}
					}

					// Outside spectator mode, the camera mask is refreshed on every frame in which
					// the model or the scene is still loading.
					if (!this.enableSpectatorMode)
					{
						
						if (currentState.isModelLoading == 1 || currentState.isSceneLoading == 1)
						{
							this.UpdateCameraMask();
						}
						
					}
					

					var modelData = currentState.modelData;
					var vecTempPosition = modelData.position;
					var vecTempOrientation = modelData.orientation;
					
					var modelController = this.modelController;
					if (modelController)
					{
						// The plugin's int state is cast straight to the enum. The sub-state is
						// read as a flight or workbench sub-state only in those two states; in any
						// other state both stored sub-states keep their old values.
						modelController.modelState = (Model.ModelStates)modelData.modelState;
						if (modelController.modelState == Model.ModelStates.MODEL_STATE_FLIGHT)
						{
							modelController.modelFlightState = (Model.ModelFlightStates)modelData.modelSubState;
						}
						else if (modelController.modelState == Model.ModelStates.MODEL_STATE_WORKBENCH)
						{
							modelController.modelWorkbenchState = (Model.ModelWorkbenchStates)modelData.modelSubState;
						}

						// While a reset is in progress the model stays hidden, whatever visibility
						// the plugin reports.
						if (modelController.IsResetting())
						{
							modelController.SetVisible(false);
						}
						else
						{
							modelController.SetVisible(modelData.isVisible == 1);
						}
					}
					
					if (this.modelController)
					{
						var modelAvatar = this.modelController.modelAvatar;
						// The plugin's pose is applied only when the avatar doesn't use the
						// PLANE_CSHARP physics type. That type is moved by a Unity Rigidbody, as
						// ResetModel shows.
						if (modelAvatar && modelAvatar.referenceModelSetupData && modelAvatar.referenceModelSetupData.physicsType != Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLANE_CSHARP)
						{
						    var pos2 = new Vector3(vecTempPosition.x, vecTempPosition.y, -vecTempPosition.z);
							var rot2 = new Quaternion(-vecTempOrientation.x, -vecTempOrientation.y, vecTempOrientation.z, vecTempOrientation.w);
							// Each position component must be below 100000 in magnitude, or the
							// position isn't written and the previous one stays. NaN also fails
							// this test, because any comparison with NaN is false.
							if (Mathf.Abs(pos2.x) < 100000.0f && Mathf.Abs(pos2.y) < 100000.0f && Mathf.Abs(pos2.z) < 100000.0f) {
								pilotObject.transform.position = pos2;
							}
							// Rotation gets the same per-component bound as position and is
							// checked on its own, so one can be written while the other is
							// skipped.
							if (Mathf.Abs(rot2.x) < 100000.0f && Mathf.Abs(rot2.y) < 100000.0f && Mathf.Abs(rot2.z) < 100000.0f && Mathf.Abs(rot2.w) < 100000.0f) {
								pilotObject.transform.rotation = rot2;
							}
							
							// Velocities get the same z mirror as the pose, so they stay in the same
							// frame as pilotObject: the linear velocity negates z as positions do, the
							// angular velocity negates x and y as rotations do.
							var linVel = new Vector3(modelData.linearVelocity.x,modelData.linearVelocity.y,-modelData.linearVelocity.z);
							var angVel = new Vector3(-modelData.angularVelocity.x,-modelData.angularVelocity.y,modelData.angularVelocity.z);
							this.modelController.linearVelocity = linVel;
							this.modelController.angularVelocity = angVel;
						}
					}
				}
			}
			catch (System.Exception ex)
			{	
				// An exception stops the rest of this frame's update; it is logged, and the next
				// frame tries again.
				UnityEngine.Debug.LogException(ex);
			}
		}

		/// <summary>
		/// Applies the model pose and visibility read through separate plugin getters. The raw
		/// plugin vectors go to setPosition and setRotation with no z mirror here, and visibility
		/// always comes from model index 0.
		/// </summary>
		private void UpdateModel()
		{
			if (this.m_EnableDLL)
			{
				WeldetroVec pos = this.pluginManager.GetModelPosition();
				WeldetroVec rot = this.pluginManager.GetModelOrientation();
				var modelEntityController = this.m_ModelController;
				if (modelEntityController)
				{
					modelEntityController.setPosition(pos);
					modelEntityController.setRotation(rot);
					{
						WeldetroModelData modelData = this.pluginManager.GetModelData(0);
						modelEntityController.SetVisible(modelData.isVisible == 1);
					}
				}
			}
		}
		
		/// <summary>
		/// Stamps the time of the latest input and raises isUserInteracting; nothing here lowers
		/// the flag again.
		/// </summary>
		public void TriggerUserInteractionEvent()
		{
			lastUserInteractionTime = Time.time;
			isUserInteracting = true;
		}
		
		/// <summary>
		/// Edge detection: a press or release is sent only when a button's state differs from the
		/// stored one, so holding a button sends one press. Coordinates come from the mousePosition
		/// stored by UpdateMousePosition.
		/// </summary>
		private void UpdateMouseButtonInput()
		{
			if ((this.pluginManager.isLoaded && this.m_EnableDLLInput) && this.m_EnableMouseInput)
			{
				bool leftMouseButtonStatus = Input.GetMouseButton(0);   // mouse button 0, left
		
				// y is sent as Screen.height - y, which turns Unity's bottom-left origin into a
				// top-left one. Example: a height of 1080 and y = 100 sends 980.
				if (leftMouseButtonStatus != this.isLeftMouseButtonPressed)
				{
					TriggerUserInteractionEvent();
					
					// there is a change in mouse status since last update handler
					if (leftMouseButtonStatus)
					{
						// its now button pressed
						this.pluginManager.MousePressed(this.mousePosition.x, Screen.height - this.mousePosition.y, 0);
					}
					else
					{
						// released
						this.pluginManager.MouseReleased(this.mousePosition.x, Screen.height - this.mousePosition.y, 0);
					}
					// The new state is stored only after the event is sent, so the next call
					// compares against what the plugin was last told.
					this.isLeftMouseButtonPressed = leftMouseButtonStatus;
				}
				
				bool rightMouseButtonStatus = Input.GetMouseButton(1); // mouse button 1, right
				if (rightMouseButtonStatus != this.isRightMouseButtonPressed)
				{
					TriggerUserInteractionEvent();
					// there is a change in mouse status since last update handler
					if (rightMouseButtonStatus)
					{
						// its now button pressed
						this.pluginManager.MousePressed(this.mousePosition.x, Screen.height - this.mousePosition.y, 1);
					}
					else
					{
						// released
						this.pluginManager.MouseReleased(this.mousePosition.x, Screen.height - this.mousePosition.y, 1);
					}
					this.isRightMouseButtonPressed = rightMouseButtonStatus;
				}
			}
		}

		/// <summary>
		/// Sends a move event only when the integer-truncated position has changed. The movement
		/// still counts as user interaction when m_EnableDLL is off.
		/// </summary>
		public void UpdateMousePosition()
		{
			try
			{
				if (this.m_EnableDLLInput && this.m_EnableMouseInput)
				{
					var mousePosition = new Vector2I((int)Input.mousePosition.x, (int)Input.mousePosition.y);
					if (this.mousePosition.x != mousePosition.x || this.mousePosition.y != mousePosition.y)
					{
						bool leftMouseButtonState = Input.GetMouseButton(0);
						bool rightMouseButtonState = Input.GetMouseButton(1);
						bool middleMouseButtonState = Input.GetMouseButton(2);

						// The delta y is negated to match the flipped y axis. Example: moving from
						// (100, 200) to (110, 190) gives a delta of (10, -10), which is sent as
						// (10, 10).
						var deltaMousePosition = new Vector2I((mousePosition.x - this.mousePosition.x),(mousePosition.y - this.mousePosition.y));
						if (this.m_EnableDLL)
						{
							this.pluginManager.MouseMoved(mousePosition.x, Screen.height - mousePosition.y, 
														deltaMousePosition.x, -deltaMousePosition.y,
														leftMouseButtonState, rightMouseButtonState, middleMouseButtonState);
						}
						TriggerUserInteractionEvent();
						this.lastMouseMoveTime = Time.time;
					}

					// Runs on every call, even without movement, so after a still frame
					// prevMousePosition equals mousePosition.
					this.prevMousePosition = this.mousePosition;
					this.mousePosition = mousePosition;

				}
			}
			catch (System.Exception ex)
			{
                UnityEngine.Debug.LogException(ex);
			}
		}

		/// <summary>
		/// Pushes each transform the plugin reports for model 0 into the model controller, in index
		/// order.
		/// </summary>
		private void UpdateModelComponents()
		{
			if (this.m_EnableDLL)
			{
				int modelID = 0;
				int numTransforms = this.pluginManager.GetNumModelTransforms(modelID);
				for (int i = 0; i < numTransforms; i++)
				{
					WeldetroObjectTransform t = this.pluginManager.GetModelTransform(modelID, i);
					this.m_ModelController.SetComponentTransform(t);
				}
			}
		}

		/// <summary>
		/// Unity can call OnGUI several times per frame with different event types; only KeyDown,
		/// KeyUp and ScrollWheel act here.
		/// </summary>
		private void OnGUI()
		{
			Event current = Event.current;
			if (this.m_EnableDLL)
			{
				switch (current.type)
				{
					case EventType.Repaint:
					
					break;
					case EventType.Layout:
					break;

					case EventType.KeyDown:
					{
						if (this.m_EnableDLLInput && this.m_EnableKeyboardInput)
						{
							// A non-zero keyboardLockInputRefCount blocks both the shortcuts and
							// forwarding to the plugin.
							if (this.keyboardLockInputRefCount == 0)
							{
								// Most shortcuts below are separate if statements, so one key
								// event can fire several of them. Shift+3 toggles the component
								// selector and also selects RPM3, and Shift+2 spawns the logo and
								// also selects RPM2. No shortcut consumes its key, which is still
								// passed to KeyPressed at the end.
								if (current.control && current.shift && current.keyCode == KeyCode.D)
								{
									GLDebug.instance.displayLines = !GLDebug.instance.displayLines;
									m_IsDebugLineEnabled = !m_IsDebugLineEnabled;
								}
								
								if (current.control && current.shift && current.keyCode == KeyCode.F)
								{
									UIManager ui = UIManager.instance;
									if (!ui.fixedWingDialog.dialog.visible)
									{
										ui.fixedWingDialog.dialog.Show();
									}
								}
								
								// Shift+M is matched whether or not Ctrl is held, so Ctrl+Shift+M
								// opens the model editor and also sends toggleFactoryDebug below.
								if (current.shift && current.keyCode == KeyCode.M)
								{
									UIManager ui = UIManager.instance;
									if (!ui.modelEditor.dialog.visible)
									{
										//click on airframe editor button
										ui.modelEditor.dialog.Show();
									}
								}

								// handle flight recorder button pressed when reviewing a flight
								if( current.shift && current.keyCode == KeyCode.F1 )
								{
									UIManager ui = UIManager.instance;
									if (ui)
									{
									    if (ui.flightRecorder)
									    {
										ui.flightRecorder.OnOpen ();
										ui.flightRecorder.dialog.Show ();
									    }

									    UIStateManager uism = UIStateManager.instance;
									    if (uism)
									    {
										uism.isRecorderVisible = true;
									    }
									}
									
								}

								// Ctrl+M, Ctrl+Right and Ctrl+Left form an else-if chain, so at
								// most one factory debug event is sent per key.
								if (current.control && current.keyCode == KeyCode.M)
								{
									var pe = new PluginEvent();
									SendPluginEvent("toggleFactoryDebug",pe);
								}	
								else if (current.control && current.keyCode == KeyCode.RightArrow)
								{
									var pe = new PluginEvent();
									SendPluginEvent("factoryDebugNext",pe);
								}
								else if (current.control && current.keyCode == KeyCode.LeftArrow)
								{
									var pe = new PluginEvent();
									SendPluginEvent("factoryDebugPrev",pe);
								}
								
								if (current.shift && current.keyCode == KeyCode.F3)
								{
									UIManager ui = UIManager.instance;
									
									if (!ui.airFoilPanel.dialog.visible)
									{
										ui.airFoilPanel.dialog.Show();
									}
								}

								if (current.shift && current.keyCode == KeyCode.Alpha3)
								{
									UIManager ui = UIManager.instance;

									if (!ui.componentSelector.dialog.visible)
									{
										ui.componentSelector.dialog.Show();
									}
									else
									{
										ui.componentSelector.dialog.Hide();
									}

								}

								if (current.shift && current.keyCode == KeyCode.Alpha2)
								{
									var modelStart = FindObjectOfType<ModelStart>();
									var logo = FindObjectOfType<RotorHeadLogo>();
									// The logo is spawned only if none exists in the scene, so
									// repeated presses don't add copies.
									if (!logo)
									{
										var prefab = Resources.Load<GameObject>("prefabs/RotorHeadsLogo");
										if (prefab)
										{
											var go = Instantiate<GameObject>(prefab);
											if (go)
											{
												if (!modelStart)
												{
													// With no ModelStart in the scene, the logo is
													// placed 900 units down +z from the origin.
													// Otherwise it goes 30 units ahead of the start
													// point along the start orientation.
													go.transform.position = Vector3.forward * 900.0f;
												}
												else
												{
													go.transform.position = modelStart.transform.position + modelStart.transform.rotation * Vector3.forward * 30.0f;
													go.transform.rotation = modelStart.transform.rotation;
												}
											}
										}
									}
								}
								
								// Each RPM key leaves exactly one of RPM1 to RPM3 active and
								// releases ThrottleHold.
								if (current.keyCode == KeyCode.Alpha1)
								{
									var t = Transmitter.instance;
									var fnRpm1 = t.GetTransmitterFunction("RPM1");
									var fnRpm2 = t.GetTransmitterFunction("RPM2");
									var fnRpm3 = t.GetTransmitterFunction("RPM3");
									fnRpm1.SetKeyActive(true);
									fnRpm2.SetKeyActive(false);
									fnRpm3.SetKeyActive(false);
									var fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(false);
								}
								else if (current.keyCode == KeyCode.Alpha2)
								{
									var t = Transmitter.instance;
									var fnRpm1 = t.GetTransmitterFunction("RPM1");
									var fnRpm2 = t.GetTransmitterFunction("RPM2");
									var fnRpm3 = t.GetTransmitterFunction("RPM3");
									fnRpm1.SetKeyActive(false);
									fnRpm2.SetKeyActive(true);
									fnRpm3.SetKeyActive(false);
									var fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(false);
								}
								else if (current.keyCode == KeyCode.Alpha3)
								{
									var t = Transmitter.instance;
									var fnRpm1 = t.GetTransmitterFunction("RPM1");
									var fnRpm2 = t.GetTransmitterFunction("RPM2");
									var fnRpm3 = t.GetTransmitterFunction("RPM3");
									fnRpm1.SetKeyActive(false);
									fnRpm2.SetKeyActive(false);
									fnRpm3.SetKeyActive(true);
									var fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(false);
								}
								
								if (current.keyCode == KeyCode.H)
								{
									var t = Transmitter.instance;
									var fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(!fn.IsKeyActive());
								}
								else if (current.keyCode == KeyCode.I)
								{
									var t = Transmitter.instance;
									var fn = t.GetTransmitterFunction("IdleUp");
									fn.SetKeyActive(true);
									fn = t.GetTransmitterFunction("Normal");
									fn.SetKeyActive(false);
									
									fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(false);
								}
								else if (current.keyCode == KeyCode.N)
								{
									var t = Transmitter.instance;
									var fn = t.GetTransmitterFunction("Normal");
									fn.SetKeyActive(true);
									fn = t.GetTransmitterFunction("IdleUp");
									fn.SetKeyActive(false);
									
									fn = t.GetTransmitterFunction("ThrottleHold");
									fn.SetKeyActive(false);
								}

								if (current.keyCode == KeyCode.W)
								{
									// Each keyboard layout has its own key for switching between
									// flight and workbench: W for "qwerty" and Z for "azerty".
									// When the setting is missing it reads as empty, so neither
									// key fires, and neither key acts in any other application
									// state.
									bool isQwertyLayout = DatabaseManager.instance.GetSetting("keyboard",string.Empty) == "qwerty";
									if (isQwertyLayout)
									{
										if (this.applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
										{
											this.ClickStartMenuWorkshop();
										}
										else if (this.applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH)
										{
											this.ClickStartMenuCurrentScene();
										}
									}
								}
								
								if (current.keyCode == KeyCode.Z)
								{
									bool isAzertyLayout = DatabaseManager.instance.GetSetting("keyboard",string.Empty) == "azerty";
									if (isAzertyLayout)
									{
										if (this.applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_FLIGHT)
										{
											this.ClickStartMenuWorkshop();
										}
										else if (this.applicationState == WeldetroTypes.ApplicationState.WELDETRO_STATE_WORK_BENCH)
										{
											this.ClickStartMenuCurrentScene();
										}
									}
								}
							
								// toggle radio screen
								if (current.keyCode == KeyCode.Q)
								{
									UIManager ui = UIManager.instance;
									if (ui && ui.hud)
									{
										if (ui.hud.dialog.visible)
									    	{
										   ui.hud.dialog.Hide();
									    	}
									    	else
									    	{
										   ui.hud.dialog.Show();
									    	}
									}
									
								}
								
								// virtual transmitter popcorn mode
								if (current.keyCode == KeyCode.V)
								{
									UIManager ui = UIManager.instance;
									if (ui && ui.virtualTransmitter)
									{
										if (ui.virtualTransmitter.dialog.visible)
									    	{
										   ui.virtualTransmitter.dialog.Hide();
									    	}
									    	else
									    	{
										   ui.virtualTransmitter.dialog.Show();
									    	}
									}
									
								}

							
								if (current.keyCode == KeyCode.Space)
								{
									this.ResetModel();
								}
								
								if (current.keyCode == KeyCode.KeypadPlus)
								{
									// Cycles executionMode through the values 0 to 3 and wraps.
									// Example: 3 becomes 4, which resets to 0.
									int temp = (int)this.executionMode;
								    temp++;
									if(temp >= 4)
									{
										temp = 0;
									}
								    this.executionMode = (ExecutionMode)temp;
								}
							
							
								this.TriggerUserInteractionEvent();
								// The shift flag comes from the live key state, not from the
								// event's modifiers.
								this.pluginManager.KeyPressed((int)current.keyCode, current.character, (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)));
								
							}		
						}
						
					}
					break;
					
					case EventType.KeyUp:
					{
						// Key releases skip all shortcuts and are forwarded only, under the same
						// input flags and lock count as presses.
						if (this.m_EnableDLLInput && this.m_EnableKeyboardInput)
						{
							
							if (this.keyboardLockInputRefCount == 0)
							{
								this.TriggerUserInteractionEvent();
								this.pluginManager.KeyReleased((int)current.keyCode, current.character, (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)));
							}
						}
						
					}
					break;
					
					case EventType.ScrollWheel:
					{	
						
						/* there was an issue with mouse over ui, having 2 mouse signal in wheel 
						 that has caused glitch with camera */
						if (this.m_EnableDLLInput && !UIManager.instance.isMouseOver)
						{
							if (this.m_EnableMouseInput)
							{
								this.TriggerUserInteractionEvent();
								this.pluginManager.MouseWheel(current.delta.x, current.delta.y);	
							}
						}
						
					}
					break;
				}
			}
		}

		/// <summary>
		/// Acts only when the screen differs from the cached screenSize. The cache is updated
		/// first, so if a later step throws, the remaining steps aren't retried on the next call.
		/// </summary>
		public void UpdateScreenSize()
		{
			try
			{
				Vector2I newScreenSize = screenSize;
				if (newScreenSize.x != Screen.width || newScreenSize.y != Screen.height )
				{
					screenSize = new Vector2I(Screen.width, Screen.height);
					// After the resolution is reapplied, reflection probes are re-rendered,
					// realtime reflections are flagged for reset and the camera view is marked
					// dirty twice, with 0.5 and then 1.
					Screen.SetResolution(Screen.width, Screen.height, Screen.fullScreen);
					
					{
						// re render all probes again since its now larger ?
						var probes = FindObjectsOfType<ReflectionProbe>();
						foreach(var p in probes)
						{
							p.RenderProbe();
						}
						
						var reflections = FindObjectsOfType<RealtimeReflection>();
						foreach (var p in reflections)
						{
							p.isResetNeeded = true;
						}
						
						var cm = CameraManager.instance;
						if(cm)
						{
							cm.MakeViewDirty(0.5f);
							cm.MakeViewDirty(1f);
						}
					}

					var htmlDialogs = FindObjectsOfType<HtmlDialog>();
					foreach(var o in htmlDialogs)
					{
						o.Reset();
					}

					// rescale this to fit new display resolution
					var uism = FindObjectOfType<UIStateManager>();
					if(uism)
					{
						uism.UpdateScreenSize();
					}

					// The plugin receives the new size as strings. Example: 1920x1080 sends arg1
					// "1920" and arg2 "1080".
					var pe = new PluginEvent();
					pe.arg1 = screenSize.x.ToString();
					pe.arg2 = screenSize.y.ToString();
					SendPluginEvent("setResolution",pe);
				}
			}
			catch (System.Exception ex)
			{
                // Unlike the other handlers, this one logs the message and stack trace as a plain
                // log entry.
                UnityEngine.Debug.Log(ex.Message + " trace: " + ex.StackTrace);
			}
		}
		
		private void OnPreCull()
		{
		}
		
		private void OnPreCull(Camera cam)
		{
		}
		
		private void UpdatePluginRender()
		{
		}

		#region OnRenderEvents

		/// <summary>
		/// Once started, the loop never exits by itself; it runs UpdatePluginRender after each
		/// frame's rendering until Unity stops the coroutine.
		/// </summary>
		private IEnumerator CallPluginAtEndOfFrames()
		{
			while (true)
			{
				// Wait until all frame rendering is done
				yield return new WaitForEndOfFrame();

				UpdatePluginRender();
			}
		}
		public void OnPreRender()
		{
		}

		public void OnPreRender(Camera cam)
		{
		}

		public void OnPostRender()
		{
		}

		public void OnPostRender(Camera cam)
		{
		}

		#endregion // OnRenderEvents

		/// <summary>
		/// Turns on auto-connect if the component exists and activates the children of Race_Panel.
		/// JoinFreeFlight does the same without the panel.
		/// </summary>
		public void JoinRace()
		{
			ConnectAndJoinRandom component = this.GetComponent<ConnectAndJoinRandom>();
			if (component)
			{
				component.AutoConnect = true;
			}
			Util.SetGameObjectChildrenActive("Race_Panel", true);
		}

		public void JoinFreeFlight()
		{	
			ConnectAndJoinRandom component = this.GetComponent<ConnectAndJoinRandom>();
			if (component)
			{
				component.AutoConnect = true;
			}
		}

		/// <summary>
		/// isNetworkUIVisible flips only when an object named NetworkUI is found, so the flag can't
		/// change while that object is absent.
		/// </summary>
		public void ToggleNetworkUI()
		{
			GameObject networkUI = GameObject.Find("NetworkUI");
			if (networkUI)
			{
				if(isNetworkUIVisible)
				{
					Util.DeactiveAllChildren(networkUI);
					isNetworkUIVisible = false;
				}
				else
				{
					Util.ActiveAllChildren(networkUI);
					isNetworkUIVisible = true;
				}
			}
		}

		/// <summary>
		/// The Unity position is passed to the plugin without the z mirror applied to the poses
		/// read back from it.
		/// </summary>
		public void SetModelStartPosition(Vector3 position)
		{
			try
			{
				if (this.m_EnableDLL)
				{
					this.pluginManager.SetModelStartPosition(position);
				}
			}
			catch (System.Exception ex)
			{
                UnityEngine.Debug.LogException(ex);
			}
		}

		public void SetModelStartOrientation(Quaternion orientation)
		{
			try
			{
				if (this.m_EnableDLL)
				{
					this.pluginManager.SetModelStartOrientation(orientation);
				}
			}
			catch (System.Exception ex)
			{
                UnityEngine.Debug.LogException(ex);
			}
		}

		/// <summary>
		/// Resets in one of two ways. A PLANE_CSHARP model is placed 5 units above
		/// modelStartPosition with identity rotation and its Rigidbody's motion zeroed. Any other
		/// model is reset by the plugin when it is enabled and initialised.
		/// </summary>
		public void ResetModel()
		{
		    try
		    {
			var mc = this.modelController;
			if (mc)
			{
			    var modelAvatar = mc.modelAvatar;
				if (modelAvatar)
				{
					if (modelAvatar.referenceModelSetupData.physicsType == Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLANE_CSHARP)
					{
						mc.transform.position = modelStartPosition + Vector3.up * 5.0f;
						mc.transform.rotation = Quaternion.identity;
						
						var rb = mc.GetComponent<Rigidbody>();
						if (rb)
						{
							rb.velocity = Vector3.zero;
							rb.angularVelocity = Vector3.zero;
						}
					}
					else
					{
						if (this.m_EnableDLL && this.m_IsInitialised)
						{
							this.pluginManager.ResetModel();
						}
					}
				}
			}
			
			// The camera notification and the zm call run even when there is no model controller
			// or avatar.
			var cm = CameraManager.instance;
			if(cm)
			{
				cm.OnModelReset(false);
			}
			
			if ( zm != null)
			{
				zm(0);
			}
		    }
		    catch (System.Exception ex)
		    {
			UnityEngine.Debug.LogException(ex);
		    }
		}
		/// <summary>
		/// Starts ResetModelCoroutine with the given delay and returns at once; only an exception
		/// thrown while starting it is caught here.
		/// </summary>
		public void ResetModel(float delay)
		{
		    try
		    {
			base.StartCoroutine (this.ResetModelCoroutine (delay));
		    }
		    catch (System.Exception ex)
		    {
			UnityEngine.Debug.LogException(ex);
		    }

		}
		/// <summary>
		/// Returns a default struct when the plugin is disabled or uninitialised, or when the call
		/// throws, so callers can't tell these cases from real zeroed data.
		/// </summary>
		public WeldetroActorData GetActorData(int iActorId)
		{
			try
			{
				if (this.m_EnableDLL && this.m_IsInitialised)
				{
					return pluginManager.GetActorData(iActorId);
				}
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogException(ex);
			}

			return default(WeldetroActorData);
		}

		/// <summary>
		/// Sends one record per contact point. positionA is the model controller's position,
		/// positionB is the other collider's transform position, and the impulse is the whole
		/// collision's impulse, repeated on every record.
		/// </summary>
		public void AddWeldetroCollision(Collision col)
		{
			try
			{
				var contacts = col.contacts;
				foreach(ContactPoint cp in contacts)
				{
					// Fields are zeroed first so none carries stale data; separation always stays
					// 0. Values stay in Unity's frame, with no z mirror.
					WeldetroCollision weldetroCollision = default(WeldetroCollision);
					weldetroCollision.positionA = WeldetroVec.zero;
					weldetroCollision.positionB = WeldetroVec.zero;
					weldetroCollision.contactPoint = WeldetroVec.zero;
					weldetroCollision.normal = WeldetroVec.zero;
					weldetroCollision.impulse = WeldetroVec.zero;
					weldetroCollision.separation = 0.0f;
					var p = this.m_ModelController.transform.position;
					var ip = cp.otherCollider.transform.position;
					var n = cp.normal;
					var i = col.impulse;
					weldetroCollision.positionA.x = p.x;
					weldetroCollision.positionA.y = p.y;
					weldetroCollision.positionA.z = p.z;
					
					weldetroCollision.positionB.x = ip.x;
					weldetroCollision.positionB.y = ip.y;
					weldetroCollision.positionB.z = ip.z;
					
					weldetroCollision.contactPoint.x = cp.point.x;
					weldetroCollision.contactPoint.y = cp.point.y;
					weldetroCollision.contactPoint.z = cp.point.z;
					
					weldetroCollision.normal.x = n.x;
					weldetroCollision.normal.y = n.y;
					weldetroCollision.normal.z = n.z;
					
					weldetroCollision.impulse.x = i.x;
					weldetroCollision.impulse.y = i.y;
					weldetroCollision.impulse.z = i.z;

					// Collision.gameObject is the other object, so the id is a hash of its name,
					// and objects with the same name share an id.
					weldetroCollision.id = Util.hashInt(col.gameObject.name);
					
					this.pluginManager.AddWeldetroCollision(weldetroCollision);							
				}
				
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogException(ex);
			}
		
		}
		
		/// <summary>
		/// Builds records identical to AddWeldetroCollision's so the plugin can match and remove
		/// them. Keep both builders in step.
		/// </summary>
		public void RemoveWeldetroCollision(Collision col)
		{
			try
			{
				var contacts = col.contacts;
				foreach(ContactPoint cp in contacts)
				{
					WeldetroCollision weldetroCollision = default(WeldetroCollision);
					weldetroCollision.positionA = WeldetroVec.zero;
					weldetroCollision.positionB = WeldetroVec.zero;
					weldetroCollision.contactPoint = WeldetroVec.zero;
					weldetroCollision.normal = WeldetroVec.zero;
					weldetroCollision.impulse = WeldetroVec.zero;
					weldetroCollision.separation = 0.0f;
					var p = this.m_ModelController.transform.position;
					var ip = cp.otherCollider.transform.position;
					var n = cp.normal;
					var i = col.impulse;
					weldetroCollision.positionA.x = p.x;
					weldetroCollision.positionA.y = p.y;
					weldetroCollision.positionA.z = p.z;
					
					weldetroCollision.positionB.x = ip.x;
					weldetroCollision.positionB.y = ip.y;
					weldetroCollision.positionB.z = ip.z;
					
					weldetroCollision.contactPoint.x = cp.point.x;
					weldetroCollision.contactPoint.y = cp.point.y;
					weldetroCollision.contactPoint.z = cp.point.z;
					
					weldetroCollision.normal.x = n.x;
					weldetroCollision.normal.y = n.y;
					weldetroCollision.normal.z = n.z;
					
					weldetroCollision.impulse.x = i.x;
					weldetroCollision.impulse.y = i.y;
					weldetroCollision.impulse.z = i.z;
				
					// Must hash the same name as the add path, or the plugin won't find the record
					// it stored.
					weldetroCollision.id = Util.hashInt(col.gameObject.name);
					
					this.pluginManager.RemoveWeldetroCollision(weldetroCollision);							
				}
			}
			catch (System.Exception ex)
			{	
				UnityEngine.Debug.LogException(ex);
			}
					
		}
		
		public void AddWeldetroCollision(Collider col)
		{
		}
		
		/// <summary>
		/// Swaps to the "Empty" scene and back to reload the current scenery after a one-second
		/// wait. isResizingByLoadingDummy is cleared as soon as the load calls return.
		/// </summary>
		private IEnumerator ReloadLevelAfterResize()
		{
			isResizingByLoadingDummy = true;
			yield return new WaitForSeconds(1f);
			string sceneryName = Application.loadedLevelName;
			Application.LoadLevel("Empty");
			Application.LoadLevel(sceneryName);
			isResizingByLoadingDummy = false;
		}
		
		/// <summary>
		/// Goes straight to m_PluginManager, with no enable check and no exception handling.
		/// </summary>
		public void SetKinematicTransform(int id, Vector3 pos, Quaternion rot)
		{
			m_PluginManager.SetKinematicTransform(id,pos,rot);
		}
		
		/// <summary>
		/// Looks up the cached rigidBodyData; an unknown id gives a default struct instead of
		/// throwing.
		/// </summary>
		public WeldetroRigidBodyData GetRigidBodyData(int id)
		{
			WeldetroRigidBodyData data;
			if(rigidBodyData.TryGetValue(id,out data))
			{
				return data;
			}
			return default(WeldetroRigidBodyData);
		}

		/// <summary>
		/// Drops each CEF window's texture data and sets isGuiTextureDataDirty for rebuild.
		/// </summary>
		public void InvalidateGuiTextureData()
		{
			var htmlObj = FindObjectsOfType<HtmlWindowCEF>();
			foreach(var hwc in htmlObj)
			{
				hwc.MakeTextureDataNull();
			}

			this.isGuiTextureDataDirty = true;
		}

		public void SetSystemSetting(string name,string value)
		{
			this.pluginManager.SetSystemSetting(name,value);
		}

		/// <summary>
		/// The camera manager sees every setting; multirotor_airmode is also forwarded to the
		/// plugin as an event carrying the value in arg1.
		/// </summary>
		public void HandleSetting(string name, string value)
		{
			try
			{
				CameraManager cm = CameraManager.instance;
				if(cm)
				{
					cm.HandleSetting(name,value);
				}
				if (name == "multirotor_airmode")
				{
                                       var pe = new PluginEvent();
                                       pe.arg1 = value;
                                       SendPluginEvent("multirotor_airmode",pe);					
				}
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogException(ex);
			}
		}

		public void PackageClick()
		{
			var pe = new PluginEvent();
			SendPluginEvent("packageData",pe);
		}

		/// <summary>
		/// The JSON queries and RayCast below pass straight through to the plugin, with no enable
		/// check or exception handling; RayCast's vectors aren't mirrored.
		/// </summary>
		public string GetModelComponentByIdJSON(string id)
		{
			return this.pluginManager.GetModelComponentByIdJSON(id);
		}

		public string GetModelComponentByTypeJSON(string type)
		{
			return this.pluginManager.GetModelComponentByTypeJSON(type);
		}

		public WeldetroRaycastResult RayCast(Vector3 origin,Vector3 direction)
		{
			return this.pluginManager.RayCast(origin,direction);
		}

		/// <summary>
		/// Deactivates the spectator UI only when it exists and is active. Unlike this method,
		/// ShowSpectatorUI doesn't check UIManager.instance and catches nothing.
		/// </summary>
		public void HideSpectatorUI()
		{
			try
			{
				UIManager ui = UIManager.instance;
				if(ui && ui.spectatorUI && ui.spectatorUI.activeInHierarchy)
				{
					ui.spectatorUI.SetActive(false);
				}
			}
			catch (System.Exception ex)
			{
				UnityEngine.Debug.LogException(ex);			
			}
		}

		public void ShowSpectatorUI()
		{
			UIManager ui = UIManager.instance;
			if(ui.spectatorUI && !ui.spectatorUI.activeInHierarchy)
			{
				ui.spectatorUI.SetActive(true);
			}
		}
		
		
		/// <summary>
		/// Odin Inspector draws a medium-sized button for this method in the inspector.
		/// </summary>
		[Button(ButtonSizes.Medium)]
		public void BuildModelData()
		{
		}

		/// <summary>
		/// Hides the pause menu, shows the loading dialog, waits one second, then calls
		/// SetupPlugin(false, -1) and sends goToWorkbench through the ApplicationManager singleton
		/// instead of this instance.
		/// </summary>
		private IEnumerator GoToWorkbench()
		{
			UIManager ui = UIManager.instance;
			UIStateManager uiStateManager = UIStateManager.instance;
			uiStateManager.HidePauseMenu();
			uiStateManager.ShowLoadingDialog();
			yield return new WaitForSeconds(1f);
			SetupPlugin (false, -1);
			ApplicationManager appMgr = ApplicationManager.instance;
			PluginEvent pe = new PluginEvent ();
			if (appMgr)
			{
				appMgr.SendPluginEvent ("goToWorkbench", pe);
			}
		}


	}

}
