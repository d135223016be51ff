// Stand-in for PUN classic's PhotonNetwork and the game's Photon server: an in-process server whose rooms live in a static list.
using System;
using System.Collections.Generic;
using UnityEngine;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public enum ConnectionState
{
	Disconnected,
	Connecting,
	Connected,
	Disconnecting,
	InitializingApplication
}

/// <summary>PUN's region order: eu is 0.</summary>
public enum CloudRegionCode
{
	eu,
	us,
	asia,
	jp,
	au,
	usw,
	sa,
	cae,
	kr,
	@in,
	ru,
	rue,
	none
}

public enum DisconnectCause
{
	ExceptionOnConnect,
	Exception,
	DisconnectByServerTimeout,
	DisconnectByClientTimeout,
	InvalidRegion,
	MaxCcuReached
}

public class ServerSettings
{
	public CloudRegionCode PreferredRegion;
}

public class NetworkingPeer
{
	public bool loadingLevelAndPausedNetwork;

	/// <summary>The in-process server answers at once.</summary>
	public int RoundTripTime
	{
		get { return 0; }
	}

	/// <summary>
	/// With automaticallySyncScene on, the master client stores the level in the room's "level"
	/// property so the other players load it too.
	/// </summary>
	public void SetLevelInPropsIfSynced(object levelId, bool initiatingCall, bool asyncLoading)
	{
		Room room = PhotonNetwork.room;
		if (!PhotonNetwork.automaticallySyncScene || !PhotonNetwork.isMasterClient || room == null || levelId == null)
		{
			return;
		}
		var props = new Hashtable();
		props["level"] = levelId;
		room.SetCustomProperties(props);
	}
}

/// <summary>Sent with RaiseEvent; the stand-in delivers every event to the sender itself.</summary>
public class RaiseEventOptions
{
}

/// <summary>
/// The client and the server in one. Operations change the state at once where PUN does, and
/// complete on a later frame, when the hidden "PhotonMono" handler runs them; their callbacks go
/// to every active MonoBehaviour as messages. While isMessageQueueRunning is false (online only)
/// the results wait.
/// </summary>
public static class PhotonNetwork
{
	public delegate void EventCallback(byte eventCode, object content, int senderId);

	public static EventCallback OnEventCall;

	private static readonly List<Room> s_Rooms = new List<Room>();
	private static readonly Queue<(int frame, Action action)> s_Queue = new Queue<(int, Action)>();
	private static PhotonHandler s_Handler;
	private static ConnectionState s_State;
	private static bool s_OfflineMode;
	private static bool s_InsideLobby;
	private static bool s_WasInLobby;
	private static TypedLobby s_Lobby;
	private static Room s_Room;
	private static PhotonPlayer s_Player;
	private static int s_LastViewId;
	private static NetworkingPeer s_NetworkingPeer;
	private static ServerSettings s_ServerSettings;

	static PhotonNetwork()
	{
		ResetState();
		EngineLoop.onReset += ResetState;
	}

	private static void ResetState()
	{
		OnEventCall = null;
		s_Rooms.Clear();
		s_Queue.Clear();
		s_Handler = null;
		s_State = ConnectionState.Disconnected;
		s_OfflineMode = false;
		s_InsideLobby = false;
		s_WasInLobby = false;
		s_Lobby = null;
		s_Room = null;
		s_Player = new PhotonPlayer(true, -1, string.Empty);
		s_LastViewId = 0;
		s_NetworkingPeer = new NetworkingPeer();
		s_ServerSettings = new ServerSettings();
		playerName = string.Empty;
		isMessageQueueRunning = true;
		BackgroundTimeout = 60.0f;
		automaticallySyncScene = false;
		autoCleanUpPlayerObjects = true;
		autoJoinLobby = true;
		sendRate = 20;
		sendRateOnSerialize = 10;
	}

	public static string playerName { get; set; }
	public static bool isMessageQueueRunning { get; set; }
	public static float BackgroundTimeout { get; set; }
	public static bool automaticallySyncScene { get; set; }
	public static bool autoCleanUpPlayerObjects { get; set; }
	/// <summary>When true, connecting joins the lobby (OnJoinedLobby instead of OnConnectedToMaster).</summary>
	public static bool autoJoinLobby { get; set; }
	public static int sendRate { get; set; }
	public static int sendRateOnSerialize { get; set; }

	public static NetworkingPeer networkingPeer
	{
		get { return s_NetworkingPeer; }
	}

	public static ServerSettings PhotonServerSettings
	{
		get { return s_ServerSettings; }
	}

	public static ConnectionState connectionState
	{
		get { return s_State; }
	}

	public static bool connected
	{
		get { return s_State == ConnectionState.Connected; }
	}

	public static bool insideLobby
	{
		get { return s_InsideLobby; }
	}

	public static bool inRoom
	{
		get { return s_Room != null; }
	}

	/// <summary>The current room, null outside a room.</summary>
	public static Room room
	{
		get { return s_Room; }
	}

	public static PhotonPlayer player
	{
		get { return s_Player; }
	}

	/// <summary>
	/// True offline, and in a room that this client created (its master client stays the creator);
	/// a client that joins a room made earlier is a guest there.
	/// </summary>
	public static bool isMasterClient
	{
		get { return s_OfflineMode || (s_Room != null && s_Room.m_MasterClientId == s_Player.ID); }
	}

	/// <summary>
	/// True connects at once without a server (OnConnectedToMaster follows on the next frame);
	/// false drops the offline connection and its room.
	/// </summary>
	public static bool offlineMode
	{
		get
		{
			return s_OfflineMode;
		}
		set
		{
			if (value == s_OfflineMode)
			{
				return;
			}
			if (value && s_State != ConnectionState.Disconnected)
			{
				Debug.LogError("PhotonNetwork: offline mode can't start while connected.");
				return;
			}
			s_OfflineMode = value;
			if (value)
			{
				s_State = ConnectionState.Connected;
				Enqueue(() =>
				{
					if (s_OfflineMode)
					{
						EngineLoop.Broadcast("OnConnectedToMaster");
					}
				});
			}
			else
			{
				s_Room = null;
				s_InsideLobby = false;
				s_Player.m_ID = -1;
				s_State = ConnectionState.Disconnected;
			}
		}
	}

	public static bool ConnectUsingSettings(string gameVersion)
	{
		if (s_State != ConnectionState.Disconnected)
		{
			Debug.LogWarning("PhotonNetwork.ConnectUsingSettings: can connect only while disconnected; the state is " + s_State + ".");
			return false;
		}
		s_State = ConnectionState.Connecting;
		Enqueue(() =>
		{
			if (s_State != ConnectionState.Connecting)
			{
				return;
			}
			s_State = ConnectionState.Connected;
			EngineLoop.Broadcast("OnConnectedToPhoton");
			if (autoJoinLobby)
			{
				JoinLobby(null);
			}
			else
			{
				EngineLoop.Broadcast("OnConnectedToMaster");
			}
		});
		return true;
	}

	/// <summary>Leaves the room (OnLeftRoom) and the lobby, then OnDisconnectedFromPhoton.</summary>
	public static void Disconnect()
	{
		if (s_State == ConnectionState.Disconnected || s_State == ConnectionState.Disconnecting)
		{
			return;
		}
		Room left = s_Room;
		s_Room = null;
		if (s_OfflineMode)
		{
			// Offline there is no server to wait for.
			s_OfflineMode = false;
			s_InsideLobby = false;
			s_State = ConnectionState.Disconnected;
		}
		else
		{
			s_State = ConnectionState.Disconnecting;
		}
		Enqueue(() =>
		{
			if (left != null)
			{
				ExitRoom(left);
				EngineLoop.Broadcast("OnLeftRoom");
			}
			if (s_State == ConnectionState.Disconnecting)
			{
				s_InsideLobby = false;
				s_State = ConnectionState.Disconnected;
			}
			EngineLoop.Broadcast("OnDisconnectedFromPhoton");
		});
	}

	public static bool JoinLobby(TypedLobby typedLobby)
	{
		if (!IsReadyForOperations("JoinLobby"))
		{
			return false;
		}
		Enqueue(() =>
		{
			if (!IsStillReady("JoinLobby"))
			{
				return;
			}
			s_Lobby = typedLobby;
			s_InsideLobby = true;
			EngineLoop.Broadcast("OnJoinedLobby");
		});
		return true;
	}

	/// <summary>
	/// Creates the room (a new name if roomName is null) in typedLobby, or else in the lobby the
	/// client is in; then OnCreatedRoom and OnJoinedRoom, or OnPhotonCreateRoomFailed when the
	/// name is taken.
	/// </summary>
	public static bool CreateRoom(string roomName, RoomOptions roomOptions, TypedLobby typedLobby)
	{
		if (!IsReadyForOperations("CreateRoom"))
		{
			return false;
		}
		string lobbyName = LobbyName(typedLobby ?? (s_InsideLobby ? s_Lobby : null));
		Enqueue(() =>
		{
			if (IsStillReady("CreateRoom"))
			{
				CreateRoomNow(roomName, roomOptions, lobbyName);
			}
		});
		return true;
	}

	/// <summary>OnJoinedRoom, or OnPhotonJoinRoomFailed(object[] { short code, string message }) for an unknown or closed room.</summary>
	public static bool JoinRoom(string roomName)
	{
		if (!IsReadyForOperations("JoinRoom"))
		{
			return false;
		}
		if (string.IsNullOrEmpty(roomName))
		{
			Debug.LogError("PhotonNetwork.JoinRoom: a room name is needed.");
			return false;
		}
		Enqueue(() =>
		{
			if (!IsStillReady("JoinRoom"))
			{
				return;
			}
			if (s_OfflineMode)
			{
				EnterRoom(new Room(roomName, null, string.Empty));
				EngineLoop.Broadcast("OnJoinedRoom");
				return;
			}
			Room found = FindRoom(roomName);
			if (found == null)
			{
				EngineLoop.Broadcast("OnPhotonJoinRoomFailed", (object)new object[] { (short)32758, "Game does not exist" });
				return;
			}
			if (!found.m_IsOpen)
			{
				EngineLoop.Broadcast("OnPhotonJoinRoomFailed", (object)new object[] { (short)32764, "Game closed" });
				return;
			}
			EnterRoom(found);
			EngineLoop.Broadcast("OnJoinedRoom");
		});
		return true;
	}

	/// <summary>
	/// Out of the room at once; OnLeftRoom follows, and then OnJoinedLobby when autoJoinLobby is
	/// set or the client was in the lobby before it joined the room.
	/// </summary>
	public static bool LeaveRoom(bool becomeInactive = true)
	{
		if (s_Room == null)
		{
			Debug.LogWarning("PhotonNetwork.LeaveRoom: not in a room.");
			return false;
		}
		Room left = s_Room;
		s_Room = null;
		Enqueue(() =>
		{
			ExitRoom(left);
			EngineLoop.Broadcast("OnLeftRoom");
			if (!s_OfflineMode && s_State == ConnectionState.Connected && s_Room == null && (autoJoinLobby || s_WasInLobby))
			{
				s_InsideLobby = true;
				EngineLoop.Broadcast("OnJoinedLobby");
			}
		});
		return true;
	}

	/// <summary>The visible rooms of the lobby the client is in, each with only its lobby-listed properties.</summary>
	public static RoomInfo[] GetRoomList()
	{
		var list = new List<RoomInfo>();
		if (!s_InsideLobby || s_OfflineMode)
		{
			return list.ToArray();
		}
		string lobbyName = LobbyName(s_Lobby);
		foreach (Room r in s_Rooms)
		{
			if (r.m_IsVisible && r.m_LobbyName == lobbyName)
			{
				list.Add(r.ToLobbyInfo());
			}
		}
		return list.ToArray();
	}

	/// <summary>Nothing waits to be sent to the in-process server.</summary>
	public static bool SendOutgoingCommands()
	{
		return true;
	}

	/// <summary>In a room, OnEventCall gets the event on the next frame, with the local player as sender.</summary>
	public static bool RaiseEvent(byte eventCode, object eventContent, bool sendReliable, RaiseEventOptions options)
	{
		if (s_Room == null)
		{
			Debug.LogWarning("PhotonNetwork.RaiseEvent: not in a room.");
			return false;
		}
		int senderId = s_Player.ID;
		Enqueue(() =>
		{
			if (OnEventCall != null)
			{
				OnEventCall(eventCode, eventContent, senderId);
			}
		});
		return true;
	}

	/// <summary>
	/// Copies Resources/&lt;prefabName&gt; at the given pose with a PhotonView owned by the local
	/// player and carrying data; null (and an error) when the prefab is missing. The copy's Awake
	/// already sees the view and the pose.
	/// </summary>
	public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group, object[] data = null)
	{
		var prefab = Resources.Load<GameObject>(prefabName);
		if (prefab == null)
		{
			Debug.LogError("PhotonNetwork.Instantiate: no prefab \"" + prefabName + "\" in Resources.");
			return null;
		}
		int viewId = ++s_LastViewId;
		int ownerId = s_Player.ID;
		GameObject go;
		PhotonView view = prefab.GetComponent<PhotonView>();
		if (view != null)
		{
			// The copy takes the prefab's field values, so the view and the pose are set on the
			// prefab for the copy and put back afterwards.
			var saved = view.Saved();
			Vector3 savedPosition = prefab.transform.localPosition;
			Quaternion savedRotation = prefab.transform.localRotation;
			try
			{
				view.Set(viewId, ownerId, data);
				prefab.transform.localPosition = position;
				prefab.transform.localRotation = rotation;
				go = UnityEngine.Object.Instantiate(prefab);
			}
			finally
			{
				view.Set(saved.viewId, saved.ownerId, saved.data);
				prefab.transform.localPosition = savedPosition;
				prefab.transform.localRotation = savedRotation;
			}
		}
		else
		{
			go = UnityEngine.Object.Instantiate(prefab);
			go.AddComponent<PhotonView>().Set(viewId, ownerId, data);
		}
		go.transform.position = position;
		go.transform.rotation = rotation;
		return go;
	}

	/// <summary>Joins a random open room of the current lobby, or creates one (for ConnectAndJoinRandom).</summary>
	internal static bool JoinRandomOrCreateRoom()
	{
		if (!IsReadyForOperations("JoinRandomRoom"))
		{
			return false;
		}
		string lobbyName = LobbyName(s_InsideLobby ? s_Lobby : null);
		Enqueue(() =>
		{
			if (!IsStillReady("JoinRandomRoom"))
			{
				return;
			}
			if (!s_OfflineMode)
			{
				foreach (Room r in s_Rooms)
				{
					if (r.m_IsOpen && r.m_IsVisible && r.m_LobbyName == lobbyName && (r.m_MaxPlayers == 0 || r.m_PlayerCount < r.m_MaxPlayers))
					{
						EnterRoom(r);
						EngineLoop.Broadcast("OnJoinedRoom");
						return;
					}
				}
			}
			CreateRoomNow(null, null, lobbyName);
		});
		return true;
	}

	/// <summary>Runs the operations queued before this frame (called by the handler's Update).</summary>
	internal static void RunQueue()
	{
		if (!isMessageQueueRunning && !s_OfflineMode)
		{
			return;
		}
		int frame = Time.frameCount;
		while (s_Queue.Count > 0 && s_Queue.Peek().frame < frame)
		{
			var op = s_Queue.Dequeue();
			try
			{
				op.action();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}

	private static void Enqueue(Action action)
	{
		s_Queue.Enqueue((Time.frameCount, action));
		if (s_Handler == null)
		{
			var go = new GameObject("PhotonMono");
			s_Handler = go.AddComponent<PhotonHandler>();
			UnityEngine.Object.DontDestroyOnLoad(go);
		}
	}

	private static bool IsReadyForOperations(string operation)
	{
		if (s_State != ConnectionState.Connected || s_Room != null)
		{
			Debug.LogError("PhotonNetwork." + operation + ": the client is not connected outside a room (state " + s_State + (s_Room != null ? ", in a room" : string.Empty) + ").");
			return false;
		}
		return true;
	}

	/// <summary>A lobby or room operation whose turn comes after an earlier one entered a room or disconnected is dropped.</summary>
	private static bool IsStillReady(string operation)
	{
		if (s_State != ConnectionState.Connected || s_Room != null)
		{
			Debug.LogWarning("PhotonNetwork." + operation + " dropped: the client is no longer connected outside a room.");
			return false;
		}
		return true;
	}

	private static string LobbyName(TypedLobby lobby)
	{
		return lobby == null || lobby.Name == null ? string.Empty : lobby.Name;
	}

	private static Room FindRoom(string roomName)
	{
		foreach (Room r in s_Rooms)
		{
			if (r.m_Name == roomName)
			{
				return r;
			}
		}
		return null;
	}

	private static void CreateRoomNow(string roomName, RoomOptions roomOptions, string lobbyName)
	{
		if (roomName == null)
		{
			roomName = Guid.NewGuid().ToString();
		}
		if (!s_OfflineMode && FindRoom(roomName) != null)
		{
			EngineLoop.Broadcast("OnPhotonCreateRoomFailed", (object)new object[] { (short)32766, "A game with the specified id already exists" });
			return;
		}
		var created = new Room(roomName, roomOptions, lobbyName);
		if (!s_OfflineMode)
		{
			s_Rooms.Add(created);
		}
		EnterRoom(created);
		created.m_MasterClientId = s_Player.ID;
		EngineLoop.Broadcast("OnCreatedRoom");
		EngineLoop.Broadcast("OnJoinedRoom");
	}

	private static void EnterRoom(Room target)
	{
		s_WasInLobby = s_InsideLobby;
		s_InsideLobby = false;
		s_Room = target;
		target.m_PlayerCount++;
		s_Player.m_ID = target.m_NextActorNumber++;
	}

	private static void ExitRoom(Room left)
	{
		left.m_PlayerCount--;
		if (s_Room == null)
		{
			s_Player.m_ID = -1;
		}
	}
}

/// <summary>The hidden object whose Update completes the queued Photon operations.</summary>
internal sealed class PhotonHandler : MonoBehaviour
{
	private void Update()
	{
		PhotonNetwork.RunQueue();
	}
}
