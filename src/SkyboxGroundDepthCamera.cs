/*
 * Swaps the attached camera's shaders for EffectShader, matched per object by its RenderType tag.
 */
using UnityEngine;

public class SkyboxGroundDepthCamera : MonoBehaviour 
{
	public Shader EffectShader;

	void Start()
	{
		Camera cam = gameObject.GetComponent<Camera>();

		if(cam)
		{														
			cam.SetReplacementShader(this.EffectShader, "RenderType");
		}
	}

	void Update()
	{

	}
}
