// Stand-in for Unity's UI (UnityEngine.UI) and EventSystems: widgets hold their values and raise their change events; nothing is drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine.UI
{
	public class Graphic : MonoBehaviour
	{
		[SerializeField] private Color m_Color = Color.white;

		public virtual Color color { get { return m_Color; } set { m_Color = value; } }
	}

	public class Text : Graphic
	{
		[SerializeField] private string m_Text = string.Empty;

		/// <summary>
		/// A null text stays null here; Unity's Text stores an empty string instead.
		/// </summary>
		public string text { get { return m_Text; } set { m_Text = value; } }
	}

	public class Image : Graphic
	{
		[SerializeField] private float m_FillAmount = 1f;

		public float fillAmount { get { return m_FillAmount; } set { m_FillAmount = Mathf.Clamp01(value); } }
	}

	[Serializable]
	public struct ColorBlock
	{
		public Color normalColor { get; set; }
		public Color highlightedColor { get; set; }
		public Color pressedColor { get; set; }
		public Color disabledColor { get; set; }
	}

	public class Selectable : MonoBehaviour
	{
		[SerializeField] private bool m_Interactable = true;
		/// <summary>
		/// Only normalColor is set and the other colours stay all zero; Unity starts a Selectable
		/// from ColorBlock.defaultColorBlock, with light greys for the other states.
		/// </summary>
		[SerializeField] private ColorBlock m_Colors = new ColorBlock { normalColor = Color.white };

		public bool interactable { get { return m_Interactable; } set { m_Interactable = value; } }
		public ColorBlock colors { get { return m_Colors; } set { m_Colors = value; } }
	}

	public class Button : Selectable
	{
		public class ButtonClickedEvent : UnityEvent
		{
		}

		public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
	}

	public class Slider : Selectable
	{
		public class SliderEvent : UnityEvent<float>
		{
		}

		[SerializeField] private float m_MinValue;
		[SerializeField] private float m_MaxValue = 1f;
		[SerializeField] private bool m_WholeNumbers;
		[SerializeField] private float m_Value;

		public SliderEvent onValueChanged { get; } = new SliderEvent();
		public float minValue { get { return m_MinValue; } set { m_MinValue = value; Set(m_Value, true); } }
		public float maxValue { get { return m_MaxValue; } set { m_MaxValue = value; Set(m_Value, true); } }
		public bool wholeNumbers { get { return m_WholeNumbers; } set { m_WholeNumbers = value; Set(m_Value, true); } }
		public float value { get { return m_Value; } set { Set(value, true); } }

		public void SetValueWithoutNotify(float input)
		{
			Set(input, false);
		}

		private void Set(float input, bool notify)
		{
			float v = Mathf.Clamp(input, m_MinValue, m_MaxValue);
			if (m_WholeNumbers)
			{
				v = Mathf.Round(v);
			}
			if (v == m_Value)
			{
				return;
			}
			m_Value = v;
			if (notify)
			{
				onValueChanged.Invoke(v);
			}
		}
	}

	public class Dropdown : Selectable
	{
		[Serializable]
		public class OptionData
		{
			[SerializeField] private string m_Text;

			public OptionData()
			{
			}

			public OptionData(string text)
			{
				m_Text = text;
			}

			public string text { get { return m_Text; } set { m_Text = value; } }
		}

		public class DropdownEvent : UnityEvent<int>
		{
		}

		[SerializeField] private Text m_CaptionText;
		[SerializeField] private List<OptionData> m_Options = new List<OptionData>();
		[SerializeField] private int m_Value;

		public DropdownEvent onValueChanged { get; } = new DropdownEvent();
		public List<OptionData> options { get { return m_Options; } set { m_Options = value; RefreshShownValue(); } }

		/// <summary>The caption's Text; made on a child object when the scene gave none.</summary>
		public Text captionText
		{
			// Unity's getter returns null when no caption was assigned; here, reading it adds a
			// child named Label with a Text.
			get
			{
				if (m_CaptionText == null)
				{
					var label = new GameObject("Label");
					label.transform.SetParent(transform, false);
					m_CaptionText = label.AddComponent<Text>();
				}
				return m_CaptionText;
			}
			set { m_CaptionText = value; }
		}

		/// <summary>Clamped to the options; raises onValueChanged when it changes.</summary>
		public int value
		{
			get { return m_Value; }
			set
			{
				// Unity returns without any change or event when options is empty; this stub has
				// no such check.
				int v = Mathf.Clamp(value, 0, m_Options.Count - 1);
				if (v == m_Value)
				{
					return;
				}
				m_Value = v;
				RefreshShownValue();
				onValueChanged.Invoke(v);
			}
		}

		public void AddOptions(List<string> labels)
		{
			foreach (var l in labels)
			{
				m_Options.Add(new OptionData(l));
			}
			RefreshShownValue();
		}

		public void RefreshShownValue()
		{
			captionText.text = m_Value >= 0 && m_Value < m_Options.Count ? m_Options[m_Value].text : string.Empty;
		}
	}
}

namespace UnityEngine.EventSystems
{
	public class EventSystem : MonoBehaviour
	{
		public static EventSystem current { get; set; }
	}

	public class BaseEventData
	{
		public BaseEventData(EventSystem eventSystem)
		{
		}
	}

	public class PointerEventData : BaseEventData
	{
		public PointerEventData(EventSystem eventSystem) : base(eventSystem)
		{
		}

		public Vector2 position { get; set; }
	}

	public interface IEventSystemHandler
	{
	}

	public interface IPointerEnterHandler : IEventSystemHandler
	{
		void OnPointerEnter(PointerEventData eventData);
	}

	public interface IPointerExitHandler : IEventSystemHandler
	{
		void OnPointerExit(PointerEventData eventData);
	}

	public interface IPointerClickHandler : IEventSystemHandler
	{
		void OnPointerClick(PointerEventData eventData);
	}
}
