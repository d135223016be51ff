using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Base of OnlineModelsPanel; has no members of its own.
	/// </summary>
	public class ModelHangerPanel : MonoBehaviour
	{
		public ModelHangerPanel()
		{
		}
	}
}
