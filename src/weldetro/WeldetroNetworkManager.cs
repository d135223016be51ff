using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Network services beside the Photon room: joining the room's chat.
	/// </summary>
	public class WeldetroNetworkManager : MonoBehaviour
	{
		private static WeldetroNetworkManager _instance;
		public static WeldetroNetworkManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<WeldetroNetworkManager>();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Joins the chat of the current room: the active ChatHandler connects to the channel named
		/// after the room. Nothing happens outside a room or without an active ChatHandler.
		/// </summary>
		public void JoinChat()
		{
			try
			{
				Room room = PhotonNetwork.room;
				if (room == null)
				{
					return;
				}

				ChatHandler chat = ChatHandler.Instance;
				if (chat)
				{
					chat.Connect(room.Name);
				}
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
