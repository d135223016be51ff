using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Screen-level UI state: pause menu, loading dialog, recorder flag and the UI scale.
	/// </summary>
	public class UIStateManager : MonoBehaviour
	{
		private const float ReferenceHeight = 1080.0f;

		[SerializeField] private GameObject m_PauseMenu = null;
		[SerializeField] private GameObject m_LoadingDialog = null;
		[SerializeField] private bool m_IsRecorderVisible = false;
		[SerializeField] private float m_UiScale = 1.0f;

		private static UIStateManager _instance;
		public static UIStateManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<UIStateManager>();
				}
				return _instance;
			}
		}

		public float uiScale
		{
			get { return m_UiScale; }
		}

		public bool isRecorderVisible
		{
			get { return m_IsRecorderVisible; }
			set { m_IsRecorderVisible = value; }
		}

		/// <summary>
		/// Recomputes the UI scale for the current screen height against a 1080-pixel reference.
		/// </summary>
		public void UpdateScreenSize()
		{
			m_UiScale = Screen.height / ReferenceHeight;
		}

		public void HidePauseMenu()
		{
			if (m_PauseMenu)
			{
				m_PauseMenu.SetActive(false);
			}
		}

		public void ShowLoadingDialog()
		{
			if (m_LoadingDialog)
			{
				m_LoadingDialog.SetActive(true);
			}
		}
	}
}
