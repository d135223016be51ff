using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Carries one pilot's model: the model object the avatar is parented to, the model state the
	/// core reports, and the pose and velocities applied from it.
	/// </summary>
	public class ModelController : MonoBehaviour
	{
		private static readonly List<ModelController> s_ModelControllers = new List<ModelController>();

		[SerializeField] private GameObject m_ModelGameObject;
		[SerializeField] private string m_ModelPrefabName = string.Empty;

		public bool isNetworkPlayer;
		public bool isLoading;
		public int playerId;

		private Model m_ModelAvatar;
		private Model.ModelStates m_ModelState = Model.ModelStates.MODEL_STATE_NONE;
		private Model.ModelFlightStates m_ModelFlightState = Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL;
		private Model.ModelWorkbenchStates m_ModelWorkbenchState = Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL;
		private Vector3 m_LinearVelocity = Vector3.zero;
		private Vector3 m_AngularVelocity = Vector3.zero;
		private float m_LastResetTime;
		private readonly Dictionary<int, WeldetroObjectTransform> m_ComponentTransforms = new Dictionary<int, WeldetroObjectTransform>();
		private WeldetroTypes.EShadows m_ShadowQuality = WeldetroTypes.EShadows.E_SHADOWS_OFF;

		/// <summary>Every live controller, in the order they woke. Destroyed ones leave in OnDestroy.</summary>
		public static List<ModelController> modelControllers
		{
			get { return s_ModelControllers; }
		}

		public Model modelAvatar
		{
			get { return m_ModelAvatar; }
			set { m_ModelAvatar = value; }
		}

		/// <summary>The child the avatar is parented to.</summary>
		public GameObject modelGameObject
		{
			get { return m_ModelGameObject; }
		}

		public string modelPrefabName
		{
			get { return m_ModelPrefabName; }
			set { m_ModelPrefabName = value; }
		}

		/// <summary>Seconds since ApplicationManager last reset the model (or since the controller woke).</summary>
		public float timeSinceReset
		{
			get { return Time.time - m_LastResetTime; }
		}

		public Model.ModelStates modelState
		{
			get { return m_ModelState; }
			set { m_ModelState = value; }
		}

		public Model.ModelFlightStates modelFlightState
		{
			get { return m_ModelFlightState; }
			set { m_ModelFlightState = value; }
		}

		public Model.ModelWorkbenchStates modelWorkbenchState
		{
			get { return m_ModelWorkbenchState; }
			set { m_ModelWorkbenchState = value; }
		}

		public Vector3 linearVelocity
		{
			get { return m_LinearVelocity; }
			set { m_LinearVelocity = value; }
		}

		public Vector3 angularVelocity
		{
			get { return m_AngularVelocity; }
			set { m_AngularVelocity = value; }
		}

		/// <summary>The shadow quality SetupQuality last applied.</summary>
		public WeldetroTypes.EShadows shadowQuality
		{
			get { return m_ShadowQuality; }
		}

		void Awake()
		{
			if (!m_ModelGameObject)
			{
				m_ModelGameObject = new GameObject("Model");
				m_ModelGameObject.transform.SetParent(transform, false);
			}

			// The pilot lives across scene loads, as the avatar parented to it does.
			DontDestroyOnLoad(gameObject);
			m_LastResetTime = Time.time;
			s_ModelControllers.Add(this);
			ApplicationManager am = ApplicationManager.instance;
			if (am)
			{
				am.zm += OnModelReset;
			}
		}

		void OnDestroy()
		{
			s_ModelControllers.Remove(this);
			ApplicationManager am = ApplicationManager.instance;
			if (am)
			{
				am.zm -= OnModelReset;
			}
		}

		/// <summary>ApplicationManager calls this (through zm) after every model reset.</summary>
		private void OnModelReset(int val)
		{
			m_LastResetTime = Time.time;
		}

		/// <summary>
		/// True once an avatar is attached and the model is settled in flight or on the workbench
		/// (state FLIGHT or WORKBENCH with that state's sub-state NORMAL).
		/// </summary>
		public bool IsReady()
		{
			if (!m_ModelAvatar)
			{
				return false;
			}

			if (m_ModelState == Model.ModelStates.MODEL_STATE_FLIGHT)
			{
				return m_ModelFlightState == Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL;
			}
			if (m_ModelState == Model.ModelStates.MODEL_STATE_WORKBENCH)
			{
				return m_ModelWorkbenchState == Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL;
			}
			return false;
		}

		/// <summary>
		/// True while the sub-state of the current state is not NORMAL: in flight the flight
		/// sub-state, on the workbench the workbench sub-state. Other states never reset.
		/// </summary>
		public bool IsResetting()
		{
			if (m_ModelState == Model.ModelStates.MODEL_STATE_FLIGHT)
			{
				return m_ModelFlightState != Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL;
			}
			if (m_ModelState == Model.ModelStates.MODEL_STATE_WORKBENCH)
			{
				return m_ModelWorkbenchState != Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL;
			}
			return false;
		}

		public void SetVisible(bool visible)
		{
			if (m_ModelGameObject && m_ModelGameObject.activeSelf != visible)
			{
				m_ModelGameObject.SetActive(visible);
			}
		}

		/// <summary>Applies a core position: z is negated into Unity's frame, (x, y, z) becomes (x, y, -z).</summary>
		public void setPosition(WeldetroVec v)
		{
			transform.position = new Vector3(v.x, v.y, -v.z);
		}

		/// <summary>Applies a core orientation: the z mirror negates x and y and keeps z and w.</summary>
		public void setRotation(WeldetroVec v)
		{
			transform.rotation = new Quaternion(-v.x, -v.y, v.z, v.w);
		}

		/// <summary>Keeps the latest pose of each part.</summary>
		public void SetComponentTransform(WeldetroObjectTransform t)
		{
			m_ComponentTransforms[t.id] = t;
		}

		public void FixedUpdateModelController()
		{
		}

		public void UpdateModelController()
		{
		}

		/// <summary>Applies ApplicationManager's shadow quality to this model.</summary>
		public void SetupQuality()
		{
			ApplicationManager am = ApplicationManager.instance;
			if (am)
			{
				m_ShadowQuality = am.getShadows();
			}
		}
	}
}
