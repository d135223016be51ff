using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Owns the active camera: its pose and field of view, skybox or clear colour, when the view
	/// must be redrawn, and the camera settings it has been told.
	/// </summary>
	public class CameraManager : MonoBehaviour
	{
		private static CameraManager _instance;
		public static CameraManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<CameraManager>();
				}
				return _instance;
			}
		}

		[SerializeField] private Camera m_CurrentCamera;

		private bool m_ShowSkybox = true;
		private Color m_ClearColour = Color.black;
		private float m_ViewDirtyTime = -1.0f;
		private float m_ModelResetTime = -1.0f;
		private bool m_ModelResetFlag;
		private readonly Dictionary<string, string> m_Settings = new Dictionary<string, string>();

		/// <summary>The serialised camera, else the first Camera on this object or its children.</summary>
		public Camera currentCamera
		{
			get
			{
				if (!m_CurrentCamera)
				{
					m_CurrentCamera = GetComponentInChildren<Camera>();
				}
				return m_CurrentCamera;
			}
		}

		/// <summary>Vertical field of view of the current camera in degrees (0 without a camera).</summary>
		public float fieldOfView
		{
			get
			{
				Camera cam = currentCamera;
				return cam ? cam.fieldOfView : 0.0f;
			}
			set
			{
				Camera cam = currentCamera;
				if (cam)
				{
					cam.fieldOfView = value;
				}
			}
		}

		public bool showSkybox
		{
			get { return m_ShowSkybox; }
		}

		public Color clearColour
		{
			get { return m_ClearColour; }
		}

		/// <summary>Time (Time.time) the next redraw is due; -1 before any request.</summary>
		public float viewDirtyTime
		{
			get { return m_ViewDirtyTime; }
		}

		/// <summary>Time of the last OnModelReset; -1 before any.</summary>
		public float modelResetTime
		{
			get { return m_ModelResetTime; }
		}

		/// <summary>The flag of the last OnModelReset.</summary>
		public bool modelResetFlag
		{
			get { return m_ModelResetFlag; }
		}

		/// <summary>Camera settings told through HandleSetting, by name.</summary>
		public IReadOnlyDictionary<string, string> settings
		{
			get { return m_Settings; }
		}

		/// <summary>The CameraController on the current camera, else one on this object.</summary>
		public CameraController GetCameraController()
		{
			Camera cam = currentCamera;
			if (cam)
			{
				CameraController controller = cam.GetComponent<CameraController>();
				if (controller)
				{
					return controller;
				}
			}
			return GetComponent<CameraController>();
		}

		/// <summary>
		/// Asks for a redraw after delay seconds. While one is pending, the later due time is kept,
		/// so the view is redrawn once everything asked for has settled.
		/// </summary>
		public void MakeViewDirty(float delay)
		{
			float due = Time.time + delay;
			if (due > m_ViewDirtyTime)
			{
				m_ViewDirtyTime = due;
			}
		}

		public void SetPosition(Vector3 position)
		{
			Camera cam = currentCamera;
			if (cam)
			{
				cam.transform.position = position;
			}
		}

		public void SetRotation(Quaternion rotation)
		{
			Camera cam = currentCamera;
			if (cam)
			{
				cam.transform.rotation = rotation;
			}
		}

		/// <summary>Keeps both; without the skybox the camera clears to clearColour.</summary>
		public void SetSkyboxEnable(bool show, Color clearColour)
		{
			m_ShowSkybox = show;
			m_ClearColour = clearColour;
			if (!show)
			{
				Camera cam = currentCamera;
				if (cam)
				{
					cam.backgroundColor = clearColour;
				}
			}
		}

		public void OnModelReset(bool flag)
		{
			m_ModelResetTime = Time.time;
			m_ModelResetFlag = flag;
		}

		public void HandleSetting(string name, string value)
		{
			try
			{
				if (name != null)
				{
					m_Settings[name] = value;
				}
			}
			catch (System.Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
