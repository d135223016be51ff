// Stand-in for Odin Inspector's attributes: inspector markers with no effect outside the editor.
using System;

namespace Sirenix.OdinInspector
{
	public enum ButtonSizes
	{
		Small = 0,
		Medium = 22,
		Large = 31,
		Gigantic = 62
	}

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class ButtonAttribute : Attribute
	{
		public ButtonAttribute()
		{
		}

		public ButtonAttribute(ButtonSizes size)
		{
		}
	}
}
