using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// A dialog the core asks for (createDialog): its name, page path, relative position, pixel size,
	/// alignment, stacking order and pixel position.
	/// </summary>
	public class HtmlDialog : MonoBehaviour
	{
		[SerializeField] private string m_DialogName = string.Empty;
		[SerializeField] private string m_Path = string.Empty;
		[SerializeField] private Vector2 m_FSize = Vector2.zero;
		[SerializeField] private Vector2 m_Size = Vector2.zero;
		[SerializeField] private string m_Align = string.Empty;
		[SerializeField] private int m_Zorder = 0;
		[SerializeField] private Vector2 m_PixelPosition = Vector2.zero;

		public string dialogName
		{
			get { return m_DialogName; }
			set { m_DialogName = value; }
		}
		public string path
		{
			get { return m_Path; }
			set { m_Path = value; }
		}
		public Vector2 fsize
		{
			get { return m_FSize; }
			set { m_FSize = value; }
		}
		public Vector2 size
		{
			get { return m_Size; }
			set { m_Size = value; }
		}
		public string align
		{
			get { return m_Align; }
			set { m_Align = value; }
		}
		public int Zorder
		{
			get { return m_Zorder; }
			set { m_Zorder = value; }
		}
		public Vector2 pixelPosition
		{
			get { return m_PixelPosition; }
		}

		/// <summary>
		/// Stores the position and moves the dialog there.
		/// </summary>
		public void SetPixelPosition(Vector2 pos)
		{
			m_PixelPosition = pos;
			ApplyPosition();
		}

		/// <summary>
		/// Lays the dialog out again for the current screen size: its centre goes where its alignment
		/// puts a dialog of its size against the screen edges ("left"/"right", "top"/"bottom",
		/// otherwise centred on that axis).
		/// </summary>
		public void Reset()
		{
			string alignment = m_Align == null ? string.Empty : m_Align.ToLowerInvariant();
			float x = Screen.width * 0.5f;
			float y = Screen.height * 0.5f;
			if (alignment.Contains("left"))
			{
				x = m_Size.x * 0.5f;
			}
			else if (alignment.Contains("right"))
			{
				x = Screen.width - m_Size.x * 0.5f;
			}
			if (alignment.Contains("bottom"))
			{
				y = m_Size.y * 0.5f;
			}
			else if (alignment.Contains("top"))
			{
				y = Screen.height - m_Size.y * 0.5f;
			}
			m_PixelPosition = new Vector2(x, y);
			ApplyPosition();
		}

		private void ApplyPosition()
		{
			RectTransform rectTransform = GetComponent<RectTransform>();
			if (rectTransform)
			{
				rectTransform.position = m_PixelPosition;
				rectTransform.sizeDelta = m_Size;
			}
			else
			{
				transform.position = m_PixelPosition;
			}
		}
	}
}
