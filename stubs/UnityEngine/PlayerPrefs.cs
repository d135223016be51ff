// Stand-in for Unity's PlayerPrefs (kept in PlayerPrefs.json in the working folder) and JsonUtility (public and [SerializeField] fields through System.Text.Json).
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;

namespace UnityEngine
{
	public static class PlayerPrefs
	{
		private const string FileName = "PlayerPrefs.json";

		private sealed class Store
		{
			public Dictionary<string, int> ints { get; set; } = new Dictionary<string, int>();
			public Dictionary<string, float> floats { get; set; } = new Dictionary<string, float>();
			public Dictionary<string, string> strings { get; set; } = new Dictionary<string, string>();
		}

		private static Store s_Store;

		private static Store store
		{
			get
			{
				if (s_Store == null)
				{
					s_Store = File.Exists(FileName) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(FileName)) : new Store();
				}
				return s_Store;
			}
		}

		public static bool HasKey(string key)
		{
			return store.ints.ContainsKey(key) || store.floats.ContainsKey(key) || store.strings.ContainsKey(key);
		}

		public static void DeleteKey(string key)
		{
			store.ints.Remove(key);
			store.floats.Remove(key);
			store.strings.Remove(key);
		}

		public static string GetString(string key, string defaultValue = "")
		{
			return store.strings.TryGetValue(key, out var v) ? v : defaultValue;
		}

		public static void SetString(string key, string value)
		{
			DeleteKey(key);
			store.strings[key] = value;
		}

		public static int GetInt(string key, int defaultValue = 0)
		{
			return store.ints.TryGetValue(key, out var v) ? v : defaultValue;
		}

		public static void SetInt(string key, int value)
		{
			DeleteKey(key);
			store.ints[key] = value;
		}

		public static float GetFloat(string key, float defaultValue = 0f)
		{
			return store.floats.TryGetValue(key, out var v) ? v : defaultValue;
		}

		public static void SetFloat(string key, float value)
		{
			DeleteKey(key);
			store.floats[key] = value;
		}

		/// <summary>
		/// Only this call writes the file; Unity also writes its preferences on application quit.
		/// </summary>
		public static void Save()
		{
			File.WriteAllText(FileName, JsonSerializer.Serialize(store));
		}

		/// <summary>Forgets what is in memory; the next read loads PlayerPrefs.json again.</summary>
		internal static void Reset()
		{
			s_Store = null;
		}
	}

	public static class JsonUtility
	{
		private static readonly JsonSerializerOptions s_Options = new JsonSerializerOptions
		{
			IncludeFields = true,
			NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
			TypeInfoResolver = new DefaultJsonTypeInfoResolver { Modifiers = { FieldsOnly } }
		};

		/// <summary>Unity serialises public fields and [SerializeField] private ones, never properties.</summary>
		private static void FieldsOnly(JsonTypeInfo info)
		{
			if (info.Kind != JsonTypeInfoKind.Object)
			{
				return;
			}
			for (int i = info.Properties.Count - 1; i >= 0; i--)
			{
				var member = info.Properties[i].AttributeProvider as MemberInfo;
				if (!(member is FieldInfo field) || field.IsDefined(typeof(NonSerializedAttribute)))
				{
					info.Properties.RemoveAt(i);
				}
			}
			foreach (var field in info.Type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic))
			{
				if (field.IsDefined(typeof(SerializeField)))
				{
					var property = info.CreateJsonPropertyInfo(field.FieldType, field.Name);
					property.Get = field.GetValue;
					property.Set = field.SetValue;
					info.Properties.Add(property);
				}
			}
		}

		public static string ToJson(object obj)
		{
			if (obj == null)
			{
				return string.Empty;
			}
			return JsonSerializer.Serialize(obj, obj.GetType(), s_Options);
		}

		/// <summary>Null for empty text.</summary>
		public static T FromJson<T>(string json)
		{
			if (string.IsNullOrEmpty(json))
			{
				return default(T);
			}
			return JsonSerializer.Deserialize<T>(json, s_Options);
		}
	}
}
