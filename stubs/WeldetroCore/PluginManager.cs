// Stand-in for the native flight core's wrapper (weldetro.PluginManager): keeps what it is told and runs a small application/model state machine.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Plays the native flight core. Everything it is told is kept in readable properties and lists.
	/// Callbacks to the managed side go through the two function pointers it was given and are made
	/// from its own Update on the engine's next frame, never inside the call that caused them.
	/// Application states: NONE 0, START_MENU 1, WORK_BENCH 2, FLIGHT 3, PLAYBACK 4.
	/// Model states: NONE 0, FLIGHT 5, WORKBENCH 6; sub-state NORMAL 0.
	/// A model it takes is handed back as loadModel with the resource the managed side names for it.
	/// </summary>
	public class PluginManager : MonoBehaviour
	{
		public const int APP_STATE_NONE = 0;
		public const int APP_STATE_START_MENU = 1;
		public const int APP_STATE_WORK_BENCH = 2;
		public const int APP_STATE_FLIGHT = 3;
		public const int APP_STATE_PLAYBACK = 4;

		public const int MODEL_STATE_NONE = 0;
		public const int MODEL_STATE_FLIGHT = 5;
		public const int MODEL_STATE_WORKBENCH = 6;
		public const int MODEL_SUB_STATE_NORMAL = 0;

		/// <summary>Same shape as the game's PluginCallbackDelegate.</summary>
		public delegate void CoreCallbackDelegate(string eventName, string pluginEventJson);

		/// <summary>Same shape as the game's PluginCallbackRetDelegate.</summary>
		public delegate string CoreCallbackRetDelegate(string name, string argument);

		/// <summary>One event: posted to the core, or called back to the managed side.</summary>
		public class EventRecord
		{
			public string eventName;
			public string eventJson;
		}

		/// <summary>One KeyPressed/KeyReleased/Mouse* call; only the fields of that call are set.</summary>
		public class InputRecord
		{
			public string method;
			public int keyCode;
			public char character;
			public bool shift;
			public float x;
			public float y;
			public float dx;
			public float dy;
			public int button;
			public bool left;
			public bool right;
			public bool middle;
		}

		public struct KinematicTransform
		{
			public Vector3 position;
			public Quaternion rotation;
		}

		/// <summary>The event object the core sends back: JSON {"type", "arg1", "arg2", "arg3"}.</summary>
		[Serializable]
		private class CoreEvent
		{
			public string type = string.Empty;
			public string arg1 = string.Empty;
			public string arg2 = string.Empty;
			public string arg3 = string.Empty;
		}

		[Serializable]
		private class FsmChange
		{
			public string eventName;
			public int currentState;
		}

		[Serializable]
		private class SystemSettings
		{
			public bool isStartWorkbench;
		}

		private class PendingCallback
		{
			public string eventName;
			public string eventJson;
			public int frame;
		}

		private static PluginManager _instance;
		public static PluginManager instance
		{
			get
			{
				if (_instance == null)
					_instance = FindObjectOfType<PluginManager>();
				return _instance;
			}
		}

		static PluginManager()
		{
			EngineLoop.onReset += OnEngineReset;
		}

		private static void OnEngineReset()
		{
			_instance = null;
		}

		private bool m_IsLoaded;
		private int m_DestroyCount;
		private string m_SystemSettingsJson;

		private IntPtr m_PluginCallback;
		private IntPtr m_PluginCallbackRet;
		// A pointer made from a managed delegate gives back that delegate, whatever its type; a
		// native pointer gives one of the Core* types.
		private Delegate m_Callback;
		private Delegate m_CallbackRet;

		private string m_UserDataFolder;
		private string m_StreamingFolder;
		private string m_AvailableResolutionsJson;
		private string m_ModelCollisionMatrixJson;
		private bool m_EnableDebugDisplay;
		private readonly Dictionary<int, string> m_KeyCodes = new Dictionary<int, string>();
		private readonly Dictionary<string, string> m_SystemSettings = new Dictionary<string, string>();

		private Vector3 m_ModelStartPosition = Vector3.zero;
		private Quaternion m_ModelStartOrientation = Quaternion.identity;
		private WeldetroVec m_CameraPosition;
		private WeldetroNetworkState m_NetworkState;
		private readonly Dictionary<int, KinematicTransform> m_KinematicTransforms = new Dictionary<int, KinematicTransform>();
		private readonly List<WeldetroCollision> m_Collisions = new List<WeldetroCollision>();

		private int m_ApplicationState = APP_STATE_NONE;
		private bool m_HasModel;
		private string m_ModelResource;
		private WeldetroState m_State = NewState();

		private WeldetroDebugData m_DebugData;
		private readonly List<WeldetroRigidBodyData> m_RigidBodies = new List<WeldetroRigidBodyData>();
		private readonly List<WeldetroObjectTransform> m_ModelTransforms = new List<WeldetroObjectTransform>();

		private readonly List<EventRecord> m_PostedEvents = new List<EventRecord>();
		private readonly List<EventRecord> m_Callbacks = new List<EventRecord>();
		private readonly List<InputRecord> m_InputRecords = new List<InputRecord>();
		private readonly List<PendingCallback> m_PendingCallbacks = new List<PendingCallback>();

		public bool isLoaded { get { return m_IsLoaded; } }
		public int destroyCount { get { return m_DestroyCount; } }
		/// <summary>The system settings JSON of the last Initialise or Load.</summary>
		public string systemSettingsJson { get { return m_SystemSettingsJson; } }

		public IntPtr pluginCallback { get { return m_PluginCallback; } }
		public IntPtr pluginCallbackRet { get { return m_PluginCallbackRet; } }

		public string userDataFolder { get { return m_UserDataFolder; } }
		public string streamingFolder { get { return m_StreamingFolder; } }
		public string availableResolutionsJson { get { return m_AvailableResolutionsJson; } }
		public string modelCollisionMatrixJson { get { return m_ModelCollisionMatrixJson; } }
		public bool enableDebugDisplay { get { return m_EnableDebugDisplay; } }
		/// <summary>Key codes by number; the name is null for numbers without a KeyCode.</summary>
		public Dictionary<int, string> keyCodes { get { return m_KeyCodes; } }
		/// <summary>Settings forwarded with SetSystemSetting, last value per name.</summary>
		public Dictionary<string, string> systemSettings { get { return m_SystemSettings; } }

		/// <summary>The start pose as given (Unity frame).</summary>
		public Vector3 modelStartPosition { get { return m_ModelStartPosition; } }
		public WeldetroVec cameraPosition { get { return m_CameraPosition; } }
		public WeldetroNetworkState networkState { get { return m_NetworkState; } }
		public Dictionary<int, KinematicTransform> kinematicTransforms { get { return m_KinematicTransforms; } }
		/// <summary>Collisions added and not yet removed.</summary>
		public List<WeldetroCollision> collisions { get { return m_Collisions; } }

		public int applicationState { get { return m_ApplicationState; } }
		public int modelState { get { return m_State.modelData.modelState; } }
		public int modelSubState { get { return m_State.modelData.modelSubState; } }
		/// <summary>The state reported by GetCurrentState (a copy; set it back to change it).</summary>
		public WeldetroState weldetroState
		{
			get { return m_State; }
			set { m_State = value; }
		}

		/// <summary>What GetDebugData returns; lines are null until a test sets them.</summary>
		public WeldetroDebugData debugData
		{
			get { return m_DebugData; }
			set { m_DebugData = value; }
		}
		/// <summary>What GetWeldetroRigidBodiesData returns.</summary>
		public List<WeldetroRigidBodyData> rigidBodies { get { return m_RigidBodies; } }

		/// <summary>Every PostPluginEvent, in order.</summary>
		public List<EventRecord> postedEvents { get { return m_PostedEvents; } }
		/// <summary>Every callback made through the callback pointer, in order (eventJson is the PluginEvent JSON).</summary>
		public List<EventRecord> callbacks { get { return m_Callbacks; } }
		/// <summary>Every KeyPressed/KeyReleased/Mouse* call, in order.</summary>
		public List<InputRecord> inputRecords { get { return m_InputRecords; } }

		private static WeldetroState NewState()
		{
			var state = new WeldetroState();
			state.modelData.orientation.w = 1f;
			state.cameraData.transform.orientation.w = 1f;
			return state;
		}

		// ---- lifetime ----

		public void CreateApplicationManager()
		{
		}

		public void DestroyApplicationManager()
		{
		}

		public void Initialise(IntPtr handle, string systemSettingsJson)
		{
			m_SystemSettingsJson = systemSettingsJson;
			m_IsLoaded = true;
			SetApplicationState(APP_STATE_START_MENU);
		}

		public void Load(string systemSettingsJson)
		{
			m_SystemSettingsJson = systemSettingsJson;
			m_IsLoaded = true;
			bool isStartWorkbench = false;
			try
			{
				var settings = JsonUtility.FromJson<SystemSettings>(systemSettingsJson);
				if (settings != null)
					isStartWorkbench = settings.isStartWorkbench;
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			SetApplicationState(isStartWorkbench ? APP_STATE_WORK_BENCH : APP_STATE_FLIGHT);
		}

		/// <summary>Unloads the core: not loaded, the model dropped, back to the start menu.</summary>
		public void Unload()
		{
			m_IsLoaded = false;
			ClearModel();
			SetApplicationState(APP_STATE_START_MENU);
		}

		/// <summary>Tears the core instance down (not Object.Destroy): not loaded, no model, state NONE without callback.</summary>
		public void Destroy()
		{
			m_IsLoaded = false;
			m_DestroyCount++;
			ClearModel();
			m_ApplicationState = APP_STATE_NONE;
		}

		public void Run()
		{
		}

		public bool Step(bool flag, float deltaTime)
		{
			return m_IsLoaded;
		}

		// ---- callbacks ----

		public void SetPluginCallback(IntPtr fn)
		{
			m_PluginCallback = fn;
			m_Callback = fn == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(fn, typeof(CoreCallbackDelegate));
		}

		public void SetPluginCallbackRet(IntPtr fn)
		{
			m_PluginCallbackRet = fn;
			m_CallbackRet = fn == IntPtr.Zero ? null : Marshal.GetDelegateForFunctionPointer(fn, typeof(CoreCallbackRetDelegate));
		}

		/// <summary>Pulls a value from the managed side through the ret-callback pointer, as the core does; null without one.</summary>
		public string CallPluginCallbackRet(string name, string argument)
		{
			var ret = m_CallbackRet as CoreCallbackRetDelegate;
			if (ret != null)
				return ret(name, argument);
			if (m_CallbackRet == null)
				return null;
			return (string)Invoke(m_CallbackRet, name, argument);
		}

		/// <summary>Calls a managed delegate of another type with the same shape; its own exception is rethrown as is.</summary>
		private static object Invoke(Delegate d, string a, string b)
		{
			try
			{
				return d.DynamicInvoke(a, b);
			}
			catch (System.Reflection.TargetInvocationException e) when (e.InnerException != null)
			{
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
				throw;
			}
		}

		private void QueueCallback(string eventName, string arg1)
		{
			var coreEvent = new CoreEvent();
			coreEvent.type = eventName;
			coreEvent.arg1 = arg1;
			var pending = new PendingCallback();
			pending.eventName = eventName;
			pending.eventJson = JsonUtility.ToJson(coreEvent);
			pending.frame = Time.frameCount;
			m_PendingCallbacks.Add(pending);
		}

		/// <summary>Makes the callbacks queued in an earlier frame, in order.</summary>
		private void Update()
		{
			while (m_PendingCallbacks.Count > 0 && m_PendingCallbacks[0].frame < Time.frameCount)
			{
				var pending = m_PendingCallbacks[0];
				m_PendingCallbacks.RemoveAt(0);
				if (m_Callback == null)
					continue;
				var record = new EventRecord();
				record.eventName = pending.eventName;
				record.eventJson = pending.eventJson;
				m_Callbacks.Add(record);
				try
				{
					var callback = m_Callback as CoreCallbackDelegate;
					if (callback != null)
						callback(pending.eventName, pending.eventJson);
					else
						Invoke(m_Callback, pending.eventName, pending.eventJson);
				}
				catch (Exception e)
				{
					Debug.LogException(e);
				}
			}
		}

		// ---- state machine ----

		/// <summary>Only a change of state is called back.</summary>
		private void SetApplicationState(int state)
		{
			bool changed = m_ApplicationState != state;
			m_ApplicationState = state;
			if (m_HasModel)
			{
				if (state == APP_STATE_WORK_BENCH)
					SetModelState(MODEL_STATE_WORKBENCH);
				else if (state == APP_STATE_FLIGHT)
					SetModelState(MODEL_STATE_FLIGHT);
			}
			if (!changed)
			{
				return;
			}
			var change = new FsmChange();
			change.eventName = "changeComplete";
			change.currentState = state;
			QueueCallback("fsm", JsonUtility.ToJson(change));
		}

		private void SetModelState(int state)
		{
			m_State.modelData.modelState = state;
			m_State.modelData.modelSubState = MODEL_SUB_STATE_NORMAL;
		}

		private void ClearModel()
		{
			m_HasModel = false;
			m_ModelResource = null;
			m_State.modelData = NewState().modelData;
		}

		/// <summary>Puts the model at the start pose, turned into the core's frame (z negated; quaternion x, y negated).</summary>
		private void PlaceModelAtStart()
		{
			var position = WeldetroVec.zero;
			position.x = m_ModelStartPosition.x;
			position.y = m_ModelStartPosition.y;
			position.z = -m_ModelStartPosition.z;
			var orientation = WeldetroVec.zero;
			orientation.x = -m_ModelStartOrientation.x;
			orientation.y = -m_ModelStartOrientation.y;
			orientation.z = m_ModelStartOrientation.z;
			orientation.w = m_ModelStartOrientation.w;
			m_State.modelData.position = position;
			m_State.modelData.orientation = orientation;
			m_State.modelData.linearVelocity = WeldetroVec.zero;
			m_State.modelData.angularVelocity = WeldetroVec.zero;
		}

		public void PostPluginEvent(string eventName, string eventJson)
		{
			var record = new EventRecord();
			record.eventName = eventName;
			record.eventJson = eventJson;
			m_PostedEvents.Add(record);
			try
			{
				switch (eventName)
				{
					case "goToWorkbench":
						SetApplicationState(APP_STATE_WORK_BENCH);
						break;
					case "goToScene":
						SetApplicationState(APP_STATE_FLIGHT);
						break;
					case "createModel":
						if (m_ModelResource != null)
							QueueCallback("loadModel", m_ModelResource);
						else
							TakeModel("getModelResource", string.Empty);
						m_HasModel = true;
						m_State.modelData.isReady = 1;
						PlaceModelAtStart();
						if (m_ApplicationState == APP_STATE_FLIGHT)
							SetModelState(MODEL_STATE_FLIGHT);
						else if (m_ApplicationState == APP_STATE_WORK_BENCH)
							SetModelState(MODEL_STATE_WORKBENCH);
						QueueCallback("modelReady", "0");
						break;
					case "setModelState":
						var coreEvent = JsonUtility.FromJson<CoreEvent>(eventJson);
						SetModelState(int.Parse(coreEvent.arg1));
						break;
					case "showModel":
						m_State.modelData.isVisible = 1;
						break;
					case "selectModel":
						var selected = JsonUtility.FromJson<CoreEvent>(eventJson);
						TakeModel(selected.arg2 == "true" ? "getReferenceModelResource" : "getModelResource", selected.arg1);
						break;
					case "addModel":
					case "addModelFromRefDB":
						TakeModel("getReferenceModelResource", JsonUtility.FromJson<CoreEvent>(eventJson).arg1);
						break;
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>Takes the model whose resource the managed side answers and hands it back as loadModel; an empty answer sends nothing.</summary>
		private void TakeModel(string request, string id)
		{
			string resource = CallPluginCallbackRet(request, id);
			if (string.IsNullOrEmpty(resource))
				return;
			m_ModelResource = resource;
			QueueCallback("loadModel", resource);
		}

		public void GetCurrentState(ref WeldetroState state)
		{
			// The caller's input buffers (playerInputState) are left as they are.
			state.isModelLoading = m_State.isModelLoading;
			state.isSceneLoading = m_State.isSceneLoading;
			state.modelData = m_State.modelData;
			state.cameraData = m_State.cameraData;
		}

		public WeldetroModelData GetModelData(int modelId)
		{
			return m_State.modelData;
		}

		public WeldetroVec GetModelPosition()
		{
			return m_State.modelData.position;
		}

		public WeldetroVec GetModelOrientation()
		{
			return m_State.modelData.orientation;
		}

		public void ResetModel()
		{
			PlaceModelAtStart();
		}

		// ---- what it is told ----

		public void SetUseEditor(bool useEditor) { }
		public void SetInstallFolder(string path) { }
		public void SetAppDataFolder(string path) { }
		public void SetFlightEquationsFolder(string path) { }
		public void SetTempDataFolder(string path) { }
		public void SetUserDataFolder(string path) { m_UserDataFolder = path; }
		public void SetStreamingFolder(string path) { m_StreamingFolder = path; }
		public void SetAvailableResolutionsJSON(string json) { m_AvailableResolutionsJson = json; }
		public void SetModelCollisionMatrixJSON(string json) { m_ModelCollisionMatrixJson = json; }
		public void SetEnableKeyboard(bool enable) { }
		public void SetEnableMouse(bool enable) { }
		public void SetEnableDebugDisplay(bool enable) { m_EnableDebugDisplay = enable; }
		public void SetLoadComplete(bool complete) { }
		public void SetKeycode(string keyName, int keyCode) { m_KeyCodes[keyCode] = keyName; }

		public void SetSystemSetting(string name, string value)
		{
			if (name != null)
				m_SystemSettings[name] = value;
		}

		public void SetModelStartPosition(Vector3 position) { m_ModelStartPosition = position; }
		public void SetModelStartOrientation(Quaternion orientation) { m_ModelStartOrientation = orientation; }

		public void SetCameraPosition(WeldetroVec position)
		{
			m_CameraPosition = position;
			m_State.cameraData.transform.position = position;
		}

		public void SetWeldetroNetworkState(WeldetroNetworkState state) { m_NetworkState = state; }

		public void SetKinematicTransform(int id, Vector3 pos, Quaternion rot)
		{
			var t = new KinematicTransform();
			t.position = pos;
			t.rotation = rot;
			m_KinematicTransforms[id] = t;
		}

		public void AddWeldetroCollision(WeldetroCollision c)
		{
			m_Collisions.Add(c);
		}

		/// <summary>Removes the matching record (same fields, else the first with the same id).</summary>
		public void RemoveWeldetroCollision(WeldetroCollision c)
		{
			int index = m_Collisions.IndexOf(c);
			if (index < 0)
				index = m_Collisions.FindIndex(x => x.id == c.id);
			if (index >= 0)
				m_Collisions.RemoveAt(index);
		}

		// ---- data it hands back ----

		public int GetNumModelTransforms(int modelId)
		{
			return m_ModelTransforms.Count;
		}

		public WeldetroObjectTransform GetModelTransform(int modelId, int index)
		{
			return m_ModelTransforms[index];
		}

		public WeldetroModelComponentsData GetModelComponentsData()
		{
			var data = new WeldetroModelComponentsData();
			data.numComponents = 0;
			data.componentData = new WeldetroModelComponentData[0];
			return data;
		}

		public string GetModelComponentByIdJSON(string id)
		{
			return "{}";
		}

		public string GetModelComponentByTypeJSON(string type)
		{
			return "{}";
		}

		public WeldetroActorData GetActorData(int actorId)
		{
			return default(WeldetroActorData);
		}

		public WeldetroRaycastResult RayCast(Vector3 origin, Vector3 direction)
		{
			return default(WeldetroRaycastResult);
		}

		public WeldetroDebugData GetDebugData()
		{
			return m_DebugData;
		}

		public WeldetroRigidBodies GetWeldetroRigidBodiesData()
		{
			var data = new WeldetroRigidBodies();
			data.numRigidBodies = m_RigidBodies.Count;
			data.bodies = m_RigidBodies.ToArray();
			return data;
		}

		// ---- input ----

		public void KeyPressed(int keyCode, char character, bool shift)
		{
			m_InputRecords.Add(new InputRecord { method = "KeyPressed", keyCode = keyCode, character = character, shift = shift });
		}

		public void KeyReleased(int keyCode, char character, bool shift)
		{
			m_InputRecords.Add(new InputRecord { method = "KeyReleased", keyCode = keyCode, character = character, shift = shift });
		}

		public void MousePressed(float x, float y, int button)
		{
			m_InputRecords.Add(new InputRecord { method = "MousePressed", x = x, y = y, button = button });
		}

		public void MouseReleased(float x, float y, int button)
		{
			m_InputRecords.Add(new InputRecord { method = "MouseReleased", x = x, y = y, button = button });
		}

		public void MouseMoved(float x, float y, float dx, float dy, bool left, bool right, bool middle)
		{
			m_InputRecords.Add(new InputRecord { method = "MouseMoved", x = x, y = y, dx = dx, dy = dy, left = left, right = right, middle = middle });
		}

		public void MouseWheel(float dx, float dy)
		{
			m_InputRecords.Add(new InputRecord { method = "MouseWheel", dx = dx, dy = dy });
		}
	}
}
