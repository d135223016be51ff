using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Holds the sound parts ApplicationManager tears down: the MP3 player and the bank loader.
	/// </summary>
	public class WeldetroSoundManager : MonoBehaviour
	{
		private static WeldetroSoundManager _instance;
		public static WeldetroSoundManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<WeldetroSoundManager>();
				}
				return _instance;
			}
		}

		public MP3Player mp3Player;
		public MonoBehaviour bankLoader;
	}
}
