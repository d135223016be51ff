/*
 * Keeps one language code, either serialised with the object or set through setLanguage, and logs
 * each change.
 */
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Holds the UI language code.
	/// </summary>
	public class LanguageTextSetter : MonoBehaviour
	{
		[SerializeField] private string m_LanguageCode = string.Empty;

		public string languageCode
		{
			get { return m_LanguageCode; }
		}

		public void setLanguage(string languageCode)
		{
			// Stores any string as given, null or empty included; no check against known codes is
			// made.
			m_LanguageCode = languageCode;
			Debug.Log("Language set to " + languageCode);
		}
	}
}
