using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Button bar of the component configuration dialog: either a Close panel or an Apply/Cancel panel.
	/// </summary>
	public class ComponentConfigButtons : MonoBehaviour
	{
		[SerializeField] private GameObject m_ClosePanel = null;
		[SerializeField] private GameObject m_ApplyCancelPanel = null;

		public void ShowClosePanel()
		{
			if (m_ClosePanel)
			{
				m_ClosePanel.SetActive(true);
			}
			if (m_ApplyCancelPanel)
			{
				m_ApplyCancelPanel.SetActive(false);
			}
		}

		public void ShowApplyCancelPanel()
		{
			if (m_ClosePanel)
			{
				m_ClosePanel.SetActive(false);
			}
			if (m_ApplyCancelPanel)
			{
				m_ApplyCancelPanel.SetActive(true);
			}
		}
	}
}
