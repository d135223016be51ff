using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Scenery settings that depend on the terrain; it is given the scene's terrains after a load.
	/// </summary>
	public class AdjustSettingsManager : MonoBehaviour
	{
		private Terrain[] m_MainTerrains = new Terrain[0];

		public Terrain[] mainTerrains
		{
			get { return m_MainTerrains; }
		}

		public void SetMainTerrain(Terrain[] terrains)
		{
			m_MainTerrains = terrains ?? new Terrain[0];
		}
	}
}
