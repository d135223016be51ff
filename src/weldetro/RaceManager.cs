using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Runs a race in a race-track scenery. It is ready once it has started; the race itself
	/// starts later.
	/// </summary>
	public class RaceManager : MonoBehaviour
	{
		private static RaceManager _instance;
		public static RaceManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<RaceManager>();
				}
				return _instance;
			}
		}

		private bool m_IsReady;
		private bool m_RaceStarted;

		/// <summary>True while a race is running.</summary>
		public bool raceStarted
		{
			get { return m_RaceStarted; }
		}

		void Start()
		{
			m_IsReady = true;
		}

		/// <summary>True once the race is set up (after Start).</summary>
		public bool IsReady()
		{
			return m_IsReady;
		}
	}
}
