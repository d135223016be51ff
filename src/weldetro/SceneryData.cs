using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Data of one scenery that outlives its scene: whether it is a race track.
	/// </summary>
	public class SceneryData : ScriptableObject
	{
		[SerializeField] private bool m_IsRaceTrack;

		public bool isRaceTrack
		{
			get { return m_IsRaceTrack; }
		}
	}
}
