using System;

namespace weldetro
{
	/// <summary>
	/// One named transmitter function (a switch such as RPM1 or ThrottleHold) and whether its key
	/// is active.
	/// </summary>
	[Serializable]
	public class TransmitterFunction
	{
		public string name;
		private bool m_IsKeyActive;

		public TransmitterFunction()
		{
		}

		public TransmitterFunction(string name)
		{
			this.name = name;
		}

		public void SetKeyActive(bool active)
		{
			m_IsKeyActive = active;
		}

		public bool IsKeyActive()
		{
			return m_IsKeyActive;
		}
	}
}
