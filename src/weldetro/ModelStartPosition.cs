using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// One place a model may start from. Offline the one flagged as main is used.
	/// </summary>
	public class ModelStartPosition : MonoBehaviour
	{
		public bool isMainStartPosition;
	}
}
