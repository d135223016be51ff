using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using System.Collections;

namespace weldetro {
	/// <summary>
	/// Row in the online session list; a single click selects its session on the owner menu, a
	/// second click within the two second countdown joins it.
	/// </summary>
	public class OnlineMenuSessionItem : MonoBehaviour, IPointerClickHandler {
		//below fields will have the same value as the session object
		public string m_SessionId = string.Empty;
		public string m_SceneId = string.Empty;
		public string m_Type = string.Empty;
		public OnlineMenu m_Owner;
		public Text m_NameText;
		public Text m_SceneryText;
		public Text m_PlayersText;
		public Text m_LatencyText;
		public Text m_TypeText;
		public Button m_Button;
		private int tap;
		private float interval = 2f;
		private bool readyForDoubleTap= false;
		public Color m_NormalColor = new Color(34f / 255f, 34f / 255f, 34f / 255f, 1f);
		public Color m_HighlightedColor = new Color(77f / 255f, 131f / 255f, 37f / 255f, 1f);

		public OnlineMenuSessionItem() {
		}

		//reference to the session of this item
		public weldetro.json.session m_Session = new weldetro.json.session();
		public string sessionId {
			get { return m_SessionId; }
			set { m_SessionId = value; }
		}
		public string sceneId {
			get { return m_SceneId; }
			set { m_SceneId = value; }
		}
		public string type {
			get { return m_Type; }
			set { m_Type = value; }
		}
		public weldetro.json.session session {
			get { return m_Session; }
			set { m_Session = value; }
		}

		public OnlineMenu owner {
			get { return m_Owner; }
			set { m_Owner = value; }
		}


		public void OnPointerClick(PointerEventData eventData)
		{
			// A second click while the two second countdown runs joins the session; once it has
			// run, the next click starts a fresh countdown.
			tap++;
			if (tap == 1)
			{
				//first tap - start countdown
				StartCoroutine(DoubleTapInterval());
			}
			else if (tap > 1 && readyForDoubleTap)
			{
				ClickJoinSession();
				// Resetting both fields lets the next click start a fresh countdown.
				tap = 0;
                readyForDoubleTap = false;
            }

		}
		private IEnumerator DoubleTapInterval()
        {
			readyForDoubleTap = true;
			yield return new WaitForSeconds(interval);
			readyForDoubleTap = false;
			tap = 0;
        }
		public void SetName(string val) {
			m_NameText.text = val;
		}
		public void SetScenery(string val) {
			m_SceneryText.text = val;
		}
		public void SetPlayers(string val) {
			m_PlayersText.text = val;
		}
		public void SetLatency(string val) {
			m_LatencyText.text = val;
		}

		public void ClickSession() {
			if (owner) {
				owner.selectedSessionId = m_SessionId;
				owner.selectedSceneId = m_SceneId;
				owner.selectedSession = session;
			}
		}

		/// <summary>
		/// Unlike ClickSession, this leaves the owner's selected scene id unchanged.
		/// </summary>
		public void ClickJoinSession() {
			if (owner) {
				owner.selectedSessionId = m_SessionId;
				owner.selectedSession = session;
				owner.ClickJoinSession();
			}
		}

		/// <summary>
		/// Rewrites the button's normal color every frame so the highlight follows whichever
		/// session id the owner currently holds.
		/// </summary>
		void Update() {
			if (owner) {
				if (owner.selectedSessionId == m_SessionId) {
					//for items with session, Id same as selected
					if (m_Button) {
						var colors = m_Button.colors;
						colors.normalColor = m_HighlightedColor;
						m_Button.colors = colors;
					}
				} else {
					//for items with session, Id not the same as selected
					if (m_Button) {
						var colors = m_Button.colors;
						colors.normalColor = m_NormalColor;
						m_Button.colors = colors;
					}
				}
			}
		}
	}
}
