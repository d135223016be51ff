using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using weldetro;

/// <summary>
/// Helpers shared by the scripts: object hierarchy chores, query rows, bundle names and hashes.
/// </summary>
public static class Util
{
	public static void Destroy(GameObject go)
	{
		UnityEngine.Object.Destroy(go);
	}

	public static void DestroyAllChildren(GameObject parent)
	{
		foreach (var child in GetChildren(parent))
		{
			Destroy(child);
		}
	}

	public static List<GameObject> GetChildren(GameObject go)
	{
		var children = new List<GameObject>();
		foreach (Transform t in go.transform)
		{
			children.Add(t.gameObject);
		}
		return children;
	}

	public static List<GameObject> GetAllChildren(GameObject root)
	{
		var all = new List<GameObject>();
		foreach (var child in GetChildren(root))
		{
			all.Add(child);
			all.AddRange(GetAllChildren(child));
		}
		return all;
	}

	/// <summary>Shows or hides every child of the named object; nothing happens when it is not found.</summary>
	public static void SetGameObjectChildrenActive(string objectName, bool active)
	{
		var go = GameObject.Find(objectName);
		if (go)
		{
			foreach (var child in GetChildren(go))
			{
				child.SetActive(active);
			}
		}
	}

	public static void ActiveAllChildren(GameObject go)
	{
		foreach (var child in GetChildren(go))
		{
			child.SetActive(true);
		}
	}

	public static void DeactiveAllChildren(GameObject go)
	{
		foreach (var child in GetChildren(go))
		{
			child.SetActive(false);
		}
	}

	/// <summary>Extension of the asset bundle files, without the dot.</summary>
	public static string GetBundleExtension()
	{
		return "unity3d";
	}

	/// <summary>A hash of the text that is the same in every run, used as an event or collision id.</summary>
	public static int hashInt(string s)
	{
		int hash = 0;
		if (s != null)
		{
			foreach (char c in s)
			{
				hash = unchecked(hash * 31 + c);
			}
		}
		return hash;
	}

	public static Color ToColor(WeldetroVec colour)
	{
		return new Color(colour.x, colour.y, colour.z, colour.w);
	}

	/// <summary>
	/// The rotation at time t when q0 was seen at t0 and q1 at t1: the turn from q0 to q1 is
	/// scaled by (t - t0) / (t1 - t0), so times past t1 continue the turn.
	/// </summary>
	public static Quaternion extrapolate(float t0, Quaternion q0, float t1, Quaternion q1, float t)
	{
		if (t1 == t0)
		{
			return q1;
		}
		float angle;
		Vector3 axis;
		(Quaternion.Inverse(q0) * q1).ToAngleAxis(out angle, out axis);
		if (angle > 180f)
		{
			angle -= 360f;
		}
		return q0 * Quaternion.AngleAxis(angle * (t - t0) / (t1 - t0), axis);
	}

	/// <summary>The value of the named column in a query row; null when the row has no such column.</summary>
	public static string GetFieldValue(weldetro.json.rows row, string fieldName)
	{
		if (row != null)
		{
			foreach (var pair in row.fieldPairs)
			{
				if (pair.name == fieldName)
				{
					return pair.value;
				}
			}
		}
		return null;
	}

	public static float GetFieldValueAsFloat(weldetro.json.rows row, string fieldName)
	{
		float.TryParse(GetFieldValue(row, fieldName), NumberStyles.Float, CultureInfo.InvariantCulture, out float value);
		return value;
	}

	public static int GetFieldValueAsInt(weldetro.json.rows row, string fieldName)
	{
		string text = GetFieldValue(row, fieldName);
		if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int value))
		{
			value = (int)GetFieldValueAsFloat(row, fieldName);
		}
		return value;
	}

	public static bool GetFieldValueAsBool(weldetro.json.rows row, string fieldName)
	{
		string text = GetFieldValue(row, fieldName);
		return text == "1" || string.Equals(text, "true", StringComparison.OrdinalIgnoreCase);
	}
}

public struct Vector2I
{
	public int x;
	public int y;

	public Vector2I(int x, int y)
	{
		this.x = x;
		this.y = y;
	}
}

public enum Team
{
	Red = 0,
	Blue = 1
}
