using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// A loaded model (avatar): its reference setup data, the per-component data the core reports,
	/// and the link back to the controller that carries it.
	/// </summary>
	public class Model : MonoBehaviour
	{
		/// <summary>Main model state, in the core's numbering.</summary>
		public enum ModelStates
		{
			MODEL_STATE_NONE = 0,
			MODEL_STATE_FLIGHT = 5,
			MODEL_STATE_WORKBENCH = 6
		}

		/// <summary>Sub-state while in flight; any value but NORMAL is a reset in progress.</summary>
		public enum ModelFlightStates
		{
			MODEL_FLIGHT_STATE_NORMAL = 0
		}

		/// <summary>Sub-state while on the workbench; any value but NORMAL is a reset in progress.</summary>
		public enum ModelWorkbenchStates
		{
			MODEL_WORKBENCH_STATE_NORMAL = 0
		}

		/// <summary>Who moves the model: the core (PLUGIN) or Unity's Rigidbody (PLANE_CSHARP).</summary>
		public enum ModelPhysicsType
		{
			E_MODEL_PHYSICS_TYPE_PLUGIN = 0,
			E_MODEL_PHYSICS_TYPE_PLANE_CSHARP = 1
		}

		[SerializeField] private ModelSetupData m_ReferenceModelSetupData;

		public ModelController modelController;
		public bool isNetworkAvatar;
		public int modelId;

		private readonly Dictionary<int, WeldetroModelComponentData> m_ComponentDataByClass = new Dictionary<int, WeldetroModelComponentData>();
		private bool m_IsInitialised;

		public ModelSetupData referenceModelSetupData
		{
			get { return m_ReferenceModelSetupData; }
		}

		/// <summary>The reference-database id of the model: its setup data's referenceId (0 without setup data).</summary>
		public int modelReferenceId
		{
			get { return m_ReferenceModelSetupData ? m_ReferenceModelSetupData.referenceId : 0; }
		}

		/// <summary>The component data last copied from the core, by component id.</summary>
		public Dictionary<int, WeldetroModelComponentData> componentDataByClass
		{
			get { return m_ComponentDataByClass; }
		}

		public bool isInitialised
		{
			get { return m_IsInitialised; }
		}

		void Awake()
		{
			// A placeholder prefab cannot carry serialised setup data; such a model gets a default
			// one (physics by the core, reference id 0) so the loading code can read it.
			if (!m_ReferenceModelSetupData)
			{
				m_ReferenceModelSetupData = ScriptableObject.CreateInstance<ModelSetupData>();
			}
		}

		/// <summary>Stores one component's data over what its id held.</summary>
		public void SetComponentDataById(ref WeldetroModelComponentData data)
		{
			m_ComponentDataByClass[data.id] = data;
		}

		/// <summary>
		/// Called once the model sits in its final place under the controller: applies the volume
		/// setting to its sound emitters.
		/// </summary>
		public void InitialiseModel()
		{
			SetupVolume();
			m_IsInitialised = true;
		}

		/// <summary>Gives every sound emitter of the model the ambient volume setting, as AmbientSound does.</summary>
		public void SetupVolume()
		{
			SettingsManager sm = SettingsManager.instance;
			if (!sm)
			{
				return;
			}

			foreach (WeldetroSoundEmitter sse in GetComponentsInChildren<WeldetroSoundEmitter>(true))
			{
				if (sse)
				{
					sse.volume = sm.ambientVolume;
				}
			}
		}
	}
}
