using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Fills the input state passed to the core from the player's controllers: the transmitter
	/// functions' key states.
	/// </summary>
	public class WeldetroInputManager : MonoBehaviour
	{
		private static WeldetroInputManager _instance;
		public static WeldetroInputManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<WeldetroInputManager>();
				}
				return _instance;
			}
		}

		private Transmitter m_Transmitter;

		/// <summary>Takes the scene's transmitter as the player's controller.</summary>
		public void SetupPlayerControllers()
		{
			m_Transmitter = Transmitter.instance;
		}

		/// <summary>
		/// Writes each transmitter function's key state (1 active, 0 not) into
		/// playerInputState.functions, one index per function in the transmitter's fixed order.
		/// Nothing is written while the array is not allocated yet.
		/// </summary>
		public void UpdateWeldetroInputState(ref WeldetroInputState state)
		{
			float[] functions = state.playerInputState.functions;
			if (functions == null)
			{
				return;
			}

			Transmitter tx = m_Transmitter ? m_Transmitter : Transmitter.instance;
			if (!tx)
			{
				return;
			}

			var txFunctions = tx.functions;
			for (int i = 0; i < txFunctions.Count && i < functions.Length; i++)
			{
				functions[i] = txFunctions[i].IsKeyActive() ? 1.0f : 0.0f;
			}
		}
	}
}
