using ExitGames.Client.Photon;

namespace weldetro
{
	/// <summary>
	/// Creates the Photon room of a session, with the properties other clients read back through
	/// MultiplayerConnector.getSessionInfo.
	/// </summary>
	public static class ServerOptions
	{
		/// <summary>
		/// Creates room roomId in the game's lobby for at most maxPlayers players. The session's id,
		/// type, name, scenery, sceneryId, canJoin, isNight and isRace become room properties, all
		/// shown in the lobby's room list.
		/// </summary>
		public static void CreateRoom(string roomId, json.session session, int maxPlayers)
		{
			var props = new Hashtable();
			props["id"] = session.id;
			props["type"] = session.type;
			props["name"] = session.name;
			props["scenery"] = session.scenery;
			props["sceneryId"] = session.sceneryId;
			props["canJoin"] = session.canJoin;
			props["isNight"] = session.isNight;
			props["isRace"] = session.isRace;

			var options = new RoomOptions();
			options.MaxPlayers = (byte)maxPlayers;
			options.CustomRoomProperties = props;
			options.CustomRoomPropertiesForLobby = new string[] { "id", "type", "name", "scenery", "sceneryId", "canJoin", "isNight", "isRace" };

			PhotonNetwork.CreateRoom(roomId, options, MultiplayerConnector.Lobby);
		}
	}
}
