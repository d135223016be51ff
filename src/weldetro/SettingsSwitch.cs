using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace weldetro
{
	/// <summary>
	/// An on/off settings row. data names the attribs title the switch edits and settingName the
	/// application setting bound to it. A click flips it and raises valueChanged with eventData;
	/// setting isOn or SetValueAsString from code does not.
	/// </summary>
	public class SettingsSwitch : MonoBehaviour, IPointerClickHandler
	{
		[SerializeField]
		private bool m_IsOn = false;

		[SerializeField]
		private string m_Data = string.Empty;

		[SerializeField]
		private string m_SettingName = string.Empty;

		[SerializeField]
		private int m_EventData;

		/// <summary>
		/// Whether the attribs text last loaded was "true"/"false" rather than "1"/"0", so
		/// GetValueAsString writes the value back in the form the database holds.
		/// </summary>
		[SerializeField]
		private bool m_IsWordValue = false;

		public event UnityAction<int> valueChanged;

		public int eventData
		{
			get { return m_EventData; }
			set { m_EventData = value; }
		}

		public string data
		{
			get { return m_Data; }
		}

		public string settingName
		{
			get { return m_SettingName; }
		}

		public bool isOn
		{
			get { return m_IsOn; }
			set { m_IsOn = value; }
		}

		/// <summary>
		/// A user click: flips the switch and raises valueChanged.
		/// </summary>
		public void OnPointerClick(PointerEventData pointerEventData)
		{
			try
			{
				m_IsOn = !m_IsOn;

				if (valueChanged != null)
				{
					valueChanged(eventData);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Reads attribs text: "1" or "true" (any case) is on, anything else off. The form is kept
		/// for GetValueAsString.
		/// </summary>
		public void SetValueAsString(string value)
		{
			string text = (value == null) ? string.Empty : value.Trim();

			m_IsWordValue = string.Equals(text, "true", StringComparison.OrdinalIgnoreCase) || string.Equals(text, "false", StringComparison.OrdinalIgnoreCase);
			m_IsOn = text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// "1"/"0", or "true"/"false" when the value was loaded in that form.
		/// </summary>
		public string GetValueAsString()
		{
			if (m_IsWordValue)
			{
				return m_IsOn ? "true" : "false";
			}

			return m_IsOn ? "1" : "0";
		}
	}
}
