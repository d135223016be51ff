using System;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Base of the game's dialogs. Show and Hide do nothing here and leave the visible state to the
	/// derived dialog (UnityDialog sets m_IsVisible itself, then calls UpdateVisiblity).
	/// </summary>
	public class Dialog : MonoBehaviour
	{
		[SerializeField] protected bool m_IsVisible = false;
		[SerializeField] protected string m_DialogName = string.Empty;
		[SerializeField] protected string m_DialogReference = string.Empty;
		[SerializeField] private bool m_IsFullscreen = false;
		[SerializeField] private bool m_FadeOnShow = false;
		[SerializeField] private float m_FadeSpeed = 2.0f;
		protected float m_MaxFadeAlpha = 0.8f;

		private bool m_IsMouseOver = false;
		private bool m_IsShowing = false;
		private bool m_IsHiding = false;

		// Visible state seen by the last UpdateVisiblity, and the time it last changed.
		private bool m_LastVisible = false;
		private float m_VisibilityChangeTime = 0.0f;
		private bool m_HasVisibilityRecord = false;

		public bool visible
		{
			get { return m_IsVisible; }
		}
		public string dialogName
		{
			get { return m_DialogName; }
		}
		public bool isFullscreen
		{
			get { return m_IsFullscreen; }
		}
		public bool fadeOnShow
		{
			get { return m_FadeOnShow; }
		}
		public float fadeSpeed
		{
			get { return m_FadeSpeed; }
		}
		public bool isMouseOver
		{
			get { return m_IsMouseOver; }
			set { m_IsMouseOver = value; }
		}
		public bool isShowing
		{
			get { return m_IsShowing; }
			set { m_IsShowing = value; }
		}
		public bool isHiding
		{
			get { return m_IsHiding; }
			set { m_IsHiding = value; }
		}

		/// <summary>
		/// Seconds since the dialog was last shown; 0 while hidden.
		/// </summary>
		public float showTime
		{
			get { return m_LastVisible ? Time.time - m_VisibilityChangeTime : 0.0f; }
		}

		/// <summary>
		/// Seconds since the dialog was last hidden (or since it woke, if never shown); 0 while visible.
		/// </summary>
		public float timeSinceHide
		{
			get { return m_LastVisible ? 0.0f : Time.time - m_VisibilityChangeTime; }
		}

		private void Awake()
		{
			try
			{
				// A dialog shown before it woke keeps the time recorded by that Show.
				if (!m_HasVisibilityRecord)
				{
					m_HasVisibilityRecord = true;
					m_LastVisible = m_IsVisible;
					m_VisibilityChangeTime = Time.time;
				}
				Initialise();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		public virtual void Initialise()
		{
		}

		public virtual void Update()
		{
			UpdateMouseOver();
		}

		public virtual void Reset()
		{
		}

		public virtual void Show()
		{
		}

		public virtual void Hide()
		{
		}

		public virtual void OnMouseOver()
		{
			isMouseOver = true;
		}

		public virtual void OnMouseNotOver()
		{
			isMouseOver = false;
		}

		/// <summary>
		/// Polls whether the mouse lies inside the dialog's RectTransform (position as centre,
		/// sizeDelta as size; max edges excluded as Rect.Contains does, so a zero-size dialog is never
		/// under the mouse) and calls OnMouseOver or OnMouseNotOver.
		/// </summary>
		protected void UpdateMouseOver()
		{
			bool over = false;
			RectTransform rectTransform = GetComponent<RectTransform>();
			if (rectTransform)
			{
				Vector3 centre = rectTransform.position;
				Vector2 halfSize = rectTransform.sizeDelta * 0.5f;
				Vector3 mouse = Input.mousePosition;
				over = mouse.x >= centre.x - halfSize.x && mouse.x < centre.x + halfSize.x
					&& mouse.y >= centre.y - halfSize.y && mouse.y < centre.y + halfSize.y;
			}
			if (over)
			{
				OnMouseOver();
			}
			else
			{
				OnMouseNotOver();
			}
		}

		/// <summary>
		/// Records the time of a change of the visible state, from which showTime and timeSinceHide
		/// are counted. Calls that find the state unchanged keep the earlier time.
		/// </summary>
		protected void UpdateVisiblity()
		{
			if (!m_HasVisibilityRecord || m_IsVisible != m_LastVisible)
			{
				m_HasVisibilityRecord = true;
				m_LastVisible = m_IsVisible;
				m_VisibilityChangeTime = Time.time;
			}
		}
	}
}
