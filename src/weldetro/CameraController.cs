using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Sits on a camera and reports its pose and field of view to the core.
	/// </summary>
	public class CameraController : MonoBehaviour
	{
		/// <summary>
		/// The camera's pose in the core's frame (z negated; quaternion x and y negated), its axes
		/// likewise, and the vertical field of view in radians (from the Camera on this object,
		/// else 0).
		/// </summary>
		public WeldetroCameraData GetData()
		{
			var data = new WeldetroCameraData();
			Transform t = transform;

			data.transform.position = ToCoreVector(t.position);
			Quaternion rot = t.rotation;
			data.transform.orientation.x = -rot.x;
			data.transform.orientation.y = -rot.y;
			data.transform.orientation.z = rot.z;
			data.transform.orientation.w = rot.w;

			data.up = ToCoreVector(t.up);
			data.forward = ToCoreVector(t.forward);
			data.right = ToCoreVector(t.right);

			Camera cam = GetComponent<Camera>();
			if (cam)
			{
				data.yFOV = cam.fieldOfView * Mathf.Deg2Rad;
			}
			return data;
		}

		private static WeldetroVec ToCoreVector(Vector3 v)
		{
			var w = WeldetroVec.zero;
			w.x = v.x;
			w.y = v.y;
			w.z = -v.z;
			return w;
		}
	}
}
