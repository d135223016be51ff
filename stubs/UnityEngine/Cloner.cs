// Stand-in for Unity's Instantiate: copies a GameObject hierarchy and the serialised fields of its components, then wakes the copy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static class Cloner
	{
		internal static GameObject Clone(GameObject original)
		{
			var map = new Dictionary<Object, Object>();
			var pairs = new List<(Component, Component)>();
			var copy = CopyTree(original, map, pairs, original.name + "(Clone)");
			foreach (var (from, to) in pairs)
			{
				CopyFields(from, to, map);
			}
			copy.transform.localPosition = original.transform.position;
			copy.transform.localRotation = original.transform.rotation;
			foreach (var (_, to) in pairs)
			{
				if (to is MonoBehaviour mb)
				{
					EngineLoop.s_Behaviours.Add(mb);
				}
			}
			foreach (var (_, to) in pairs)
			{
				if (to is MonoBehaviour mb && !mb.m_Destroyed && mb.gameObject.activeInHierarchy)
				{
					EngineLoop.Wake(mb);
				}
			}
			return copy;
		}

		private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map, List<(Component, Component)> pairs, string name)
		{
			var copy = new GameObject(name, true, original.transform is RectTransform);
			copy.m_ActiveSelf = original.m_ActiveSelf;
			copy.tag = original.tag;
			copy.layer = original.layer;
			map[original] = copy;
			map[original.transform] = copy.transform;
			copy.transform.localPosition = original.transform.localPosition;
			copy.transform.localRotation = original.transform.localRotation;
			copy.transform.localScale = original.transform.localScale;
			if (original.transform is RectTransform rect)
			{
				pairs.Add((rect, copy.transform));
			}
			foreach (var c in original.m_Components)
			{
				if (c is Transform || c.m_Destroyed)
				{
					continue;
				}
				var newComponent = (Component)Activator.CreateInstance(c.GetType(), true);
				newComponent.m_GameObject = copy;
				copy.m_Components.Add(newComponent);
				map[c] = newComponent;
				pairs.Add((c, newComponent));
			}
			foreach (var child in original.transform.m_Children)
			{
				var childCopy = CopyTree(child.gameObject, map, pairs, child.name);
				childCopy.transform.m_Parent = copy.transform;
				copy.transform.m_Children.Add(childCopy.transform);
			}
			return copy;
		}

		private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
		{
			const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
			for (var t = from.GetType(); t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
			{
				if (t == typeof(Transform))
				{
					break;
				}
				foreach (var f in t.GetFields(flags))
				{
					bool serialised = f.IsPublic || f.IsDefined(typeof(SerializeField), false) || t == typeof(Behaviour);
					if (!serialised || f.IsNotSerialized || f.IsInitOnly || !IsSerialisable(f.FieldType))
					{
						continue;
					}
					// A value of a plain class type is assigned by reference, so the clone and the
					// original share it, whereas Unity copies serialisable classes by value and
					// leaves out classes not marked serialisable.
					f.SetValue(to, Remap(f.GetValue(from), map));
				}
			}
		}

		private static bool IsSerialisable(Type type)
		{
			if (typeof(Delegate).IsAssignableFrom(type))
			{
				return false;
			}
			if (type.IsGenericType && type.GetGenericTypeDefinition() != typeof(List<>))
			{
				return false;
			}
			return true;
		}

		private static object Remap(object value, Dictionary<Object, Object> map)
		{
			switch (value)
			{
				case null:
					return null;
				case Object o:
					return map.TryGetValue(o, out var mapped) ? mapped : o;
				case Array array:
					var newArray = (Array)array.Clone();
					for (int i = 0; i < newArray.Length; i++)
					{
						newArray.SetValue(Remap(newArray.GetValue(i), map), i);
					}
					return newArray;
				case IList list when value.GetType().IsGenericType:
					var newList = (IList)Activator.CreateInstance(value.GetType());
					foreach (var item in list)
					{
						newList.Add(Remap(item, map));
					}
					return newList;
				default:
					return value;
			}
		}
	}
}
