using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// First-run setup wizard; ApplicationManager activates its object when no wizard data is stored.
	/// </summary>
	public class SetupWizard : MonoBehaviour
	{
	}
}
