using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// The in-game chat of the current room: the channel it has joined, left with the room.
	/// </summary>
	public class ChatHandler : MonoBehaviour
	{
		private static ChatHandler _instance;
		public static ChatHandler Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<ChatHandler>();
				}
				return _instance;
			}
		}

		private string m_ChannelName;

		/// <summary>The chat channel joined (the room's name); null when not in a chat.</summary>
		public string channelName
		{
			get { return m_ChannelName; }
		}

		public bool isConnected
		{
			get { return m_ChannelName != null; }
		}

		/// <summary>Joins the chat channel of that name.</summary>
		public void Connect(string channelName)
		{
			m_ChannelName = channelName;
		}

		/// <summary>Leaves the chat channel.</summary>
		public void Disconnect()
		{
			m_ChannelName = null;
		}
	}
}
