using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Marks the rotor-head logo object placed in the scenery by the Shift+2 hotkey.
	/// </summary>
	public class RotorHeadLogo : MonoBehaviour
	{
	}
}
