// Stand-in for PUN's ConnectAndJoinRandom helper: once AutoConnect is set it connects, then joins a random room or creates one.
using UnityEngine;

public class ConnectAndJoinRandom : Photon.MonoBehaviour
{
	/// <summary>False until a caller sets it (the game sets it to start connecting).</summary>
	public bool AutoConnect;

	private bool m_ConnectRequested;
	private bool m_JoinRequested;

	private void Update()
	{
		if (!AutoConnect)
		{
			return;
		}
		if (!m_ConnectRequested && PhotonNetwork.connectionState == ConnectionState.Disconnected)
		{
			m_ConnectRequested = true;
			PhotonNetwork.ConnectUsingSettings(Application.version);
		}
		else if (PhotonNetwork.connected)
		{
			// Already connected by someone else: join without waiting for a callback.
			JoinRandom();
		}
	}

	private void OnConnectedToMaster()
	{
		JoinRandom();
	}

	private void OnJoinedLobby()
	{
		JoinRandom();
	}

	private void OnDisconnectedFromPhoton()
	{
		m_JoinRequested = false;
	}

	private void JoinRandom()
	{
		if (!AutoConnect || m_JoinRequested || PhotonNetwork.inRoom)
		{
			return;
		}
		m_JoinRequested = PhotonNetwork.JoinRandomOrCreateRoom();
	}
}
