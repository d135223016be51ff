using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace weldetro
{
	/// <summary>
	/// A settings row over a UI Slider. data names the attribs title the slider edits and
	/// settingName the application setting bound to it. A user change of the Slider raises
	/// valueChanged with eventData; values set from code (SetValue, maxValue) and changes while
	/// isInitialising do not.
	/// </summary>
	public class SettingsSlider : MonoBehaviour
	{
		[SerializeField]
		private Slider m_Slider;

		[SerializeField]
		private string m_Data = string.Empty;

		[SerializeField]
		private string m_SettingName = string.Empty;

		[SerializeField]
		private int m_EventData;

		[SerializeField]
		private bool m_IsInitialising = false;

		/// <summary>
		/// True while this component changes the Slider itself, so the Slider's own change event
		/// is not taken for a user change.
		/// </summary>
		private bool m_IsSettingFromCode = false;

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

		public bool isInitialising
		{
			get { return m_IsInitialising; }
			set { m_IsInitialising = value; }
		}

		/// <summary>
		/// The serialised Slider, else the one on this object or below it.
		/// </summary>
		public Slider slider
		{
			get
			{
				if (m_Slider == null)
				{
					m_Slider = GetComponent<Slider>();
				}

				if (m_Slider == null)
				{
					m_Slider = GetComponentInChildren<Slider>(true);
				}

				return m_Slider;
			}
		}

		public float maxValue
		{
			get { return slider.maxValue; }
			set
			{
				// A new maximum can clamp the value; that is not a user change.
				m_IsSettingFromCode = true;
				try
				{
					slider.maxValue = value;
				}
				finally
				{
					m_IsSettingFromCode = false;
				}
			}
		}

		void Awake()
		{
			try
			{
				Slider s = slider;
				if (s != null)
				{
					s.onValueChanged.AddListener(OnSliderValueChanged);
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private void OnSliderValueChanged(float value)
		{
			try
			{
				if (m_IsSettingFromCode || isInitialising)
				{
					return;
				}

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

		public float GetValueAsFloat()
		{
			return slider.value;
		}

		/// <summary>
		/// Shows the value (clamped to the Slider's range) without raising valueChanged.
		/// </summary>
		public void SetValue(float value)
		{
			m_IsSettingFromCode = true;
			try
			{
				slider.SetValueWithoutNotify(value);
			}
			finally
			{
				m_IsSettingFromCode = false;
			}
		}

		/// <summary>
		/// Text form of SetValue, read with the invariant culture ("0.5"). Text that is not a
		/// number leaves the value unchanged.
		/// </summary>
		public void SetValue(string value)
		{
			float parsed;
			if (float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsed))
			{
				SetValue(parsed);
			}
		}
	}
}
