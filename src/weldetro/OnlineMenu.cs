using System;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Online session list: holds the session picked by its OnlineMenuSessionItem rows and joins it.
	/// </summary>
	public class OnlineMenu : UIDialog
	{
		[SerializeField] private string m_SelectedSessionId = string.Empty;
		[SerializeField] private string m_SelectedSceneId = string.Empty;
		[SerializeField] private weldetro.json.session m_SelectedSession = null;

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

		/// <summary>
		/// Makes the selected session current and flies its scenery as the start menu does (the load
		/// that raises sceneReady); the MultiplayerConnector joins the room 10 s after that scene is
		/// ready (joinRoomOnLevelLoad).
		/// </summary>
		public void ClickJoinSession()
		{
			try
			{
				ApplicationManager applicationManager = ApplicationManager.instance;
				if (applicationManager && m_SelectedSession != null)
				{
					applicationManager.currentSession = m_SelectedSession;
					applicationManager.sessionId = m_SelectedSessionId;
					applicationManager.joinRoomOnLevelLoad = true;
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
