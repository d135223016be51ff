using UnityEngine;
using UnityEngine.SceneManagement;

namespace weldetro
{
	/// <summary>
	/// Loads sceneries by scene name and remembers which one is the game state's scenery (the one
	/// a hosted room advertises).
	/// </summary>
	public class SceneryManager : MonoBehaviour
	{
		private static SceneryManager _instance;
		public static SceneryManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<SceneryManager>();
				}
				return _instance;
			}
		}

		[SerializeField] private int m_SceneId;

		private string m_GameStateSceneName = string.Empty;
		private int m_GameStateSceneId;
		private string m_CollisionSceneName = string.Empty;

		/// <summary>Id of the current scenery.</summary>
		public int sceneId
		{
			get { return m_SceneId; }
			set { m_SceneId = value; }
		}

		/// <summary>Name of the scenery last asked for.</summary>
		public string gameStateSceneName
		{
			get { return m_GameStateSceneName; }
		}

		/// <summary>sceneId at the time the scenery was asked for.</summary>
		public int gameStateSceneId
		{
			get { return m_GameStateSceneId; }
		}

		/// <summary>The scene whose collision createCollision last built (empty before any).</summary>
		public string collisionSceneName
		{
			get { return m_CollisionSceneName; }
		}

		/// <summary>Starts loading the scene of that name; it replaces the current scene at the end of the frame.</summary>
		public void LoadSceneryByNameAsync(string sceneName)
		{
			m_GameStateSceneName = sceneName;
			m_GameStateSceneId = m_SceneId;
			SceneManager.LoadSceneAsync(sceneName);
		}

		/// <summary>Marks the collision of the loaded scene as built.</summary>
		public void createCollision()
		{
			m_CollisionSceneName = SceneManager.GetActiveScene().name;
		}
	}
}
