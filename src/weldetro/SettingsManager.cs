using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Sound settings read by the sound sources: the ambient volume (0 to 1).
	/// </summary>
	public class SettingsManager : MonoBehaviour
	{
		private static SettingsManager _instance;
		public static SettingsManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<SettingsManager>();
				}
				return _instance;
			}
		}

		[SerializeField] private float m_AmbientVolume = 1.0f;

		public float ambientVolume
		{
			get { return m_AmbientVolume; }
		}
	}
}
