// Stand-in for the PhotonChatUI.Chat panel of PUN's chat demo: the live chat object, which can be told to disconnect.
using UnityEngine;

namespace PhotonChatUI
{
	public class Chat : MonoBehaviour
	{
		private static Chat _instance;

		static Chat()
		{
			EngineLoop.onReset += () => _instance = null;
		}

		/// <summary>The live chat (set in Awake, cleared when it is destroyed), or null.</summary>
		public static Chat Instance
		{
			get
			{
				return _instance;
			}
		}

		/// <summary>True once Disconnect has been called.</summary>
		public bool isDisconnected { get; private set; }

		private void Awake()
		{
			_instance = this;
		}

		private void OnDestroy()
		{
			if (_instance == this)
			{
				_instance = null;
			}
		}

		public void Disconnect()
		{
			isDisconnected = true;
		}
	}
}
