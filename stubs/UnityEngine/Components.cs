// Stand-in for Unity's renderer, physics and device parts: each holds the values set on it; nothing is drawn or simulated.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Camera : Behaviour
	{
		public int cullingMask = -1;
		public float fieldOfView = 60f;
		public Color backgroundColor = Color.black;

		public Shader replacementShader { get; private set; }
		public string replacementTag { get; private set; }

		public void SetReplacementShader(Shader shader, string replacementTag)
		{
			replacementShader = shader;
			this.replacementTag = replacementTag;
		}
	}

	public class Shader : Object
	{
		public static int globalMaximumLOD { get; set; } = int.MaxValue;

		public static Shader Find(string name)
		{
			// Any name gives a new shader and never null, unlike Unity, which returns null for a
			// shader it cannot find.
			return new Shader { name = name };
		}
	}

	public class Texture : Object
	{
	}

	public class Texture2D : Texture
	{
	}

	public class ReflectionProbe : Behaviour
	{
		private static int s_RenderId;

		public int renderCount { get; private set; }

		public int RenderProbe()
		{
			// Nothing is rendered here; only the count and a rising ID change.
			renderCount++;
			return ++s_RenderId;
		}
	}

	public class Terrain : Behaviour
	{
		public bool collectDetailPatches = true;

		public static Terrain activeTerrain { get { return Object.FindObjectOfType<Terrain>(); } }
	}

	public class Rigidbody : Component
	{
		public Vector3 velocity { get; set; }
		public Vector3 angularVelocity { get; set; }
	}

	public class Collider : Component
	{
	}

	public struct ContactPoint
	{
		/// <summary>Stand-in constructor: a test builds the contacts of a Collision.</summary>
		public ContactPoint(Vector3 point, Vector3 normal, Collider otherCollider)
		{
			this.point = point;
			this.normal = normal;
			this.otherCollider = otherCollider;
		}

		public Vector3 point { get; }
		public Vector3 normal { get; }
		public Collider otherCollider { get; }
	}

	public class Collision
	{
		/// <summary>Stand-in constructor: a test builds what the physics engine would report.</summary>
		public Collision(GameObject gameObject, Vector3 impulse, params ContactPoint[] contacts)
		{
			this.gameObject = gameObject;
			this.impulse = impulse;
			this.contacts = contacts;
		}

		public GameObject gameObject { get; }
		public Vector3 impulse { get; }
		public ContactPoint[] contacts { get; }
	}

	public class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
	}

	public struct LayerMask
	{
		private static readonly string[] s_Names = new string[32];
		private int m_Mask;

		static LayerMask()
		{
			s_Names[0] = "Default";
			s_Names[1] = "TransparentFX";
			s_Names[2] = "Ignore Raycast";
			s_Names[4] = "Water";
			s_Names[5] = "UI";
		}

		public int value { get { return m_Mask; } set { m_Mask = value; } }

		public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
		public static implicit operator LayerMask(int intVal) { return new LayerMask { m_Mask = intVal }; }

		/// <summary>Stand-in setter: names a layer, as the project's tag manager does.</summary>
		public static void SetLayerName(int layer, string layerName)
		{
			s_Names[layer] = layerName;
		}

		public static int NameToLayer(string layerName)
		{
			return Array.IndexOf(s_Names, layerName);
		}

		public static string LayerToName(int layer)
		{
			return layer >= 0 && layer < 32 ? s_Names[layer] ?? string.Empty : string.Empty;
		}
	}

	public static class Physics
	{
		private static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();

		public static bool GetIgnoreLayerCollision(int layer1, int layer2)
		{
			if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
			{
				throw new ArgumentException("Layer numbers must be between 0 and 31");
			}
			return s_Ignored.Contains((Math.Min(layer1, layer2), Math.Max(layer1, layer2)));
		}

		public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
		{
			// Layer numbers are not range-checked here, unlike Unity, which rejects numbers
			// outside 0 to 31 as GetIgnoreLayerCollision does above.
			var key = (Math.Min(layer1, layer2), Math.Max(layer1, layer2));
			if (ignore) s_Ignored.Add(key); else s_Ignored.Remove(key);
		}
	}
}
