using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// A sound source of a model or scenery, with its volume (0 to 1).
	/// </summary>
	public class WeldetroSoundEmitter : MonoBehaviour
	{
		[SerializeField] private float m_Volume = 1.0f;

		public float volume
		{
			get { return m_Volume; }
			set { m_Volume = value; }
		}
	}
}
