using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// The training mode's manager; ApplicationManager destroys it at teardown.
	/// </summary>
	public class TrainingManager : MonoBehaviour
	{
		private static TrainingManager _instance;
		public static TrainingManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<TrainingManager>();
				}
				return _instance;
			}
		}
	}
}
