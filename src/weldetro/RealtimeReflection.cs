using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// A reflection that is re-rendered on request: setting isResetNeeded renders the
	/// ReflectionProbe on this object again on the next Update.
	/// </summary>
	public class RealtimeReflection : MonoBehaviour
	{
		public bool isResetNeeded;

		void Update()
		{
			if (!isResetNeeded)
			{
				return;
			}

			isResetNeeded = false;
			ReflectionProbe probe = GetComponent<ReflectionProbe>();
			if (probe)
			{
				probe.RenderProbe();
			}
		}
	}
}
