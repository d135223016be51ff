// Stand-in for PUN classic's room types (RoomInfo, Room, RoomOptions, TypedLobby, PhotonPlayer) as the in-process server keeps them.
using System.Collections.Generic;
using Hashtable = ExitGames.Client.Photon.Hashtable;

public enum LobbyType
{
	Default
}

public class TypedLobby
{
	public string Name;
	public LobbyType Type;

	public TypedLobby(string name, LobbyType type)
	{
		Name = name;
		Type = type;
	}
}

public class RoomOptions
{
	/// <summary>0 means no limit.</summary>
	public byte MaxPlayers;
	public bool IsVisible = true;
	public bool IsOpen = true;
	public Hashtable CustomRoomProperties;
	/// <summary>The keys of CustomRoomProperties that the lobby's room list shows.</summary>
	public string[] CustomRoomPropertiesForLobby = new string[0];
}

/// <summary>
/// A room as the lobby lists it. GetRoomList gives copies that carry only the properties named in
/// the room's CustomRoomPropertiesForLobby.
/// </summary>
public class RoomInfo
{
	internal string m_Name;
	internal Hashtable m_CustomProperties = new Hashtable();
	internal int m_PlayerCount;
	internal byte m_MaxPlayers;

	internal RoomInfo(string name)
	{
		m_Name = name;
	}

	public string Name
	{
		get { return m_Name; }
	}

	public Hashtable CustomProperties
	{
		get { return m_CustomProperties; }
	}

	public int PlayerCount
	{
		get { return m_PlayerCount; }
	}

	public byte MaxPlayers
	{
		get { return m_MaxPlayers; }
	}
}

/// <summary>A room on the in-process server. It stays in the server's list after its players leave.</summary>
public class Room : RoomInfo
{
	internal bool m_IsOpen;
	internal bool m_IsVisible;
	internal string[] m_PropertiesListedInLobby;
	internal string m_LobbyName;
	internal int m_NextActorNumber = 1;
	/// <summary>The actor number of the player who created the room.</summary>
	internal int m_MasterClientId;

	internal Room(string name, RoomOptions options, string lobbyName) : base(name)
	{
		if (options == null)
		{
			options = new RoomOptions();
		}
		m_MaxPlayers = options.MaxPlayers;
		m_IsOpen = options.IsOpen;
		m_IsVisible = options.IsVisible;
		m_PropertiesListedInLobby = options.CustomRoomPropertiesForLobby ?? new string[0];
		m_LobbyName = lobbyName;
		if (options.CustomRoomProperties != null)
		{
			SetCustomProperties(options.CustomRoomProperties);
		}
	}

	public string name
	{
		get { return Name; }
	}

	public new int MaxPlayers
	{
		get { return m_MaxPlayers; }
	}

	/// <summary>Merges the given properties into the room's; a null value removes its key.</summary>
	public bool SetCustomProperties(Hashtable propertiesToSet)
	{
		if (propertiesToSet == null)
		{
			return false;
		}
		foreach (KeyValuePair<object, object> pair in propertiesToSet)
		{
			if (pair.Value == null)
			{
				m_CustomProperties.Remove(pair.Key);
			}
			else
			{
				m_CustomProperties[pair.Key] = pair.Value;
			}
		}
		return true;
	}

	internal RoomInfo ToLobbyInfo()
	{
		var info = new RoomInfo(m_Name);
		info.m_PlayerCount = m_PlayerCount;
		info.m_MaxPlayers = m_MaxPlayers;
		foreach (string key in m_PropertiesListedInLobby)
		{
			if (m_CustomProperties.ContainsKey(key))
			{
				info.m_CustomProperties[key] = m_CustomProperties[key];
			}
		}
		return info;
	}
}

public class PhotonPlayer
{
	internal int m_ID;
	private readonly bool m_IsLocal;
	private readonly string m_NickName;

	public PhotonPlayer(bool isLocal, int actorID, string name)
	{
		m_IsLocal = isLocal;
		m_ID = actorID;
		m_NickName = name;
	}

	/// <summary>The actor number in the current room; -1 outside a room.</summary>
	public int ID
	{
		get { return m_ID; }
	}

	/// <summary>The local player's name is PhotonNetwork.playerName.</summary>
	public string NickName
	{
		get { return m_IsLocal ? PhotonNetwork.playerName : m_NickName; }
	}
}
