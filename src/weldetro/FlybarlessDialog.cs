using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Flybarless dialog component. QuickFlybarless only keeps a serialised reference to it; no
	/// member is used.
	/// </summary>
	public class FlybarlessDialog : MonoBehaviour
	{
	}
}
