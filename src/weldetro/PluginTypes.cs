using System;

namespace weldetro
{
	/// <summary>Called by the native core with an event name and the event as PluginEvent JSON.</summary>
	public delegate void PluginCallbackDelegate(string eventName, string pluginEventJson);

	/// <summary>Called by the native core when it needs a value back from the managed side.</summary>
	public delegate string PluginCallbackRetDelegate(string name, string argument);

	/// <summary>How the core is driven; EXTERNAL is started with Run().</summary>
	public enum ExecutionMode
	{
		EXECUTION_MODE_INTERNAL = 0,
		EXECUTION_MODE_EXTERNAL = 1,
		EXECUTION_MODE_THREADED = 2,
		EXECUTION_MODE_STEPPED = 3
	}

	public enum ESpeedUnits
	{
		E_SPEED_UNITS_MPH = 0,
		E_SPEED_UNITS_KPH = 1
	}

	/// <summary>Argument bag of an event sent to or received from the core.</summary>
	[Serializable]
	public class PluginEvent
	{
		public string type;
		public string arg1;
		public string arg2;
		public string arg3;
	}

	[Serializable]
	public class FSMData
	{
		public string eventName;
		public int currentState;
	}

	/// <summary>Governor settings of an ESC; mode 1 is normal, 0 governor.</summary>
	[Serializable]
	public class ESCData
	{
		public int mode;
		public float rpm1;
		public float rpm2;
		public float rpm3;
	}
}
