using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// The virtual transmitter: its named functions (switches) in a fixed order, whose key states
	/// the hotkeys set and WeldetroInputManager passes to the core.
	/// </summary>
	public class Transmitter : MonoBehaviour
	{
		/// <summary>The functions the hotkeys switch, in the order their states are sent.</summary>
		private static readonly string[] s_FunctionNames = { "RPM1", "RPM2", "RPM3", "ThrottleHold", "IdleUp", "Normal" };

		private static Transmitter _instance;
		public static Transmitter instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<Transmitter>();
				}
				return _instance;
			}
		}

		private readonly List<TransmitterFunction> m_Functions = new List<TransmitterFunction>();

		/// <summary>The functions in their fixed order.</summary>
		public IReadOnlyList<TransmitterFunction> functions
		{
			get
			{
				CreateFunctions();
				return m_Functions;
			}
		}

		/// <summary>
		/// Reads the transmitter data. The database holds no table of transmitter functions, so this
		/// sets up the fixed function set, each key inactive.
		/// </summary>
		public void ReadDatabase()
		{
			m_Functions.Clear();
			CreateFunctions();
		}

		/// <summary>Loads the user's transmitter: the function set, made if not there yet; key states are kept.</summary>
		public void LoadUserTx()
		{
			CreateFunctions();
		}

		/// <summary>The function of that name; never null for the fixed names, null for others.</summary>
		public TransmitterFunction GetTransmitterFunction(string name)
		{
			CreateFunctions();
			foreach (TransmitterFunction fn in m_Functions)
			{
				if (fn.name == name)
				{
					return fn;
				}
			}
			return null;
		}

		private void CreateFunctions()
		{
			if (m_Functions.Count > 0)
			{
				return;
			}
			foreach (string functionName in s_FunctionNames)
			{
				m_Functions.Add(new TransmitterFunction(functionName));
			}
		}
	}
}
