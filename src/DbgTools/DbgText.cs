using UnityEngine;
using UnityEngine.UI;

namespace DbgTools
{
	/// <summary>Shows a line of debug text on the "DebugText" object.</summary>
	public class DbgText : MonoBehaviour
	{
		[SerializeField] private Text m_Text;

		public void setDbgText(string text)
		{
			if (m_Text == null)
			{
				m_Text = GetComponent<Text>();
			}
			if (m_Text)
			{
				m_Text.text = text;
			}
		}
	}
}
