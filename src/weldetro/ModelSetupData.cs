using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Reference setup of a model: its id in the reference database and how its physics run.
	/// </summary>
	public class ModelSetupData : ScriptableObject
	{
		[SerializeField] private int m_ReferenceId;
		[SerializeField] private Model.ModelPhysicsType m_PhysicsType = Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLUGIN;

		public int referenceId
		{
			get { return m_ReferenceId; }
		}

		public Model.ModelPhysicsType physicsType
		{
			get { return m_PhysicsType; }
		}
	}
}
