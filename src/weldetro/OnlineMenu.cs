using System;
using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Online session list: one OnlineMenuSessionItem row per session of the room list, the session
	/// picked by those rows, and joining or hosting it.
	/// </summary>
	public class OnlineMenu : UIDialog
	{
		[SerializeField] private string m_SelectedSessionId = string.Empty;
		[SerializeField] private string m_SelectedSceneId = string.Empty;
		[SerializeField] private weldetro.json.session m_SelectedSession = null;
		[SerializeField] private OnlineMenuSessionItem m_SessionItemTemplate = null;

		private readonly List<OnlineMenuSessionItem> m_SessionItems = new List<OnlineMenuSessionItem>();

		public string selectedSessionId
		{
			get { return m_SelectedSessionId; }
			set { m_SelectedSessionId = value; }
		}
		public string selectedSceneId
		{
			get { return m_SelectedSceneId; }
			set { m_SelectedSceneId = value; }
		}
		public weldetro.json.session selectedSession
		{
			get { return m_SelectedSession; }
			set { m_SelectedSession = value; }
		}

		/// <summary>While the menu is shown the room list is refreshed (ApplicationManager throttles it).</summary>
		public override void Update()
		{
			ApplicationManager applicationManager = ApplicationManager.instance;
			if (applicationManager)
			{
				applicationManager.UpdateRoomList();
			}
		}

		/// <summary>Replaces the rows of the last refresh with one copy of the row template per session.</summary>
		public void UpdateSessionList(weldetro.json.multiplayer multiplayer)
		{
			foreach (var item in m_SessionItems)
			{
				if (item)
				{
					Destroy(item.gameObject);
				}
			}
			m_SessionItems.Clear();

			foreach (var session in multiplayer.session)
			{
				var item = Instantiate(m_SessionItemTemplate);
				item.transform.SetParent(m_SessionItemTemplate.transform.parent, false);
				item.owner = this;
				item.session = session;
				item.sessionId = session.id;
				item.sceneId = session.sceneryId.ToString();
				item.type = session.type;
				item.SetName(session.name);
				item.SetScenery(session.scenery);
				item.SetPlayers(session.numCurrentPlayers + "/" + session.numMaxPlayers);
				item.SetLatency(session.latency.ToString());
				item.gameObject.SetActive(true);
				m_SessionItems.Add(item);
			}
		}

		/// <summary>
		/// Makes the selected session current and flies its scenery as the start menu does (the load
		/// that raises sceneReady); the MultiplayerConnector joins the room 10 s after that scene is
		/// ready (joinRoomOnLevelLoad).
		/// </summary>
		public void ClickJoinSession()
		{
			FlySelectedSession(session => ApplicationManager.instance.joinRoomOnLevelLoad = true);
		}

		/// <summary>
		/// Hosts the selected session under a new room id where it has none: its scenery is flown as
		/// for a join, and the room is created once that scenery has loaded and the client is
		/// connected (createRoomOnLevelLoad).
		/// </summary>
		public void ClickCreateSession()
		{
			FlySelectedSession(session =>
			{
				if (string.IsNullOrEmpty(session.id))
				{
					session.id = Guid.NewGuid().ToString("N");
				}
				m_SelectedSessionId = session.id;
				ApplicationManager.instance.createRoomOnLevelLoad = true;
			});
		}

		private void FlySelectedSession(Action<weldetro.json.session> prepare)
		{
			try
			{
				ApplicationManager applicationManager = ApplicationManager.instance;
				if (applicationManager && m_SelectedSession != null)
				{
					prepare(m_SelectedSession);
					applicationManager.currentSession = m_SelectedSession;
					applicationManager.sessionId = m_SelectedSessionId;
					DatabaseManager.instance.SetCurrentSceneId(m_SelectedSession.sceneryId);
					applicationManager.ClickStartMenuCurrentScene();
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
