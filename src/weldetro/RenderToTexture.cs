using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// On a camera: renders it into a texture while enabled (the workbench view).
	/// </summary>
	public class RenderToTexture : MonoBehaviour
	{
	}
}
