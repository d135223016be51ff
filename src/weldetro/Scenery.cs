using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// The root settings of a loaded scenery: 3D or flat, skybox or clear colour, and its data.
	/// </summary>
	public class Scenery : MonoBehaviour
	{
		[SerializeField] private bool m_Is3d = true;
		[SerializeField] private bool m_ShowSkybox = true;
		[SerializeField] private Color m_ClearColour = Color.black;
		[SerializeField] private SceneryData m_Data;

		private WeldetroTypes.EShadows m_ShadowQuality = WeldetroTypes.EShadows.E_SHADOWS_OFF;

		public bool is3d
		{
			get { return m_Is3d; }
		}

		public bool showSkybox
		{
			get { return m_ShowSkybox; }
		}

		public Color clearColour
		{
			get { return m_ClearColour; }
		}

		public SceneryData data
		{
			get { return m_Data; }
		}

		/// <summary>The shadow quality SetupQuality last applied.</summary>
		public WeldetroTypes.EShadows shadowQuality
		{
			get { return m_ShadowQuality; }
		}

		/// <summary>Applies ApplicationManager's shadow quality to the scenery.</summary>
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
