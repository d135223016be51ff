using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Marks the spot of a scenery where the camera starts and the model is placed.
	/// </summary>
	public class ModelStart : MonoBehaviour
	{
	}
}
