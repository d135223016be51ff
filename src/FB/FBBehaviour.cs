using System;
using System.Collections.Generic;

namespace FB
{
	/// <summary>Base of the framework's behaviours; adds nothing to MonoBehaviour.</summary>
	public class FBBehaviour : UnityEngine.MonoBehaviour
	{
	}

	public static class FBCollectionUtil
	{
		private static readonly Random s_Random = new Random();

		/// <summary>Sets every element of the array to the value.</summary>
		public static void MemSet<T>(ref T[] array, T value)
		{
			for (int i = 0; i < array.Length; i++)
			{
				array[i] = value;
			}
		}

		/// <summary>Puts the list in a random order, in place.</summary>
		public static void Shuffle<T>(ref List<T> list)
		{
			for (int i = list.Count - 1; i > 0; i--)
			{
				int j = s_Random.Next(i + 1);
				T temp = list[i];
				list[i] = list[j];
				list[j] = temp;
			}
		}
	}
}
