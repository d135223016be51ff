using System;
using System.Collections.Generic;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Owns the game's FMOD Studio system and hands out its buses by path (e.g. "bus:/", the
	/// master bus).
	/// </summary>
	public class WeldetroRuntimeManager : MonoBehaviour
	{
		private static WeldetroRuntimeManager _instance;
		public static WeldetroRuntimeManager Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<WeldetroRuntimeManager>();
				}
				return _instance;
			}
		}

		private FMOD.Studio.System m_StudioSystem;
		private readonly Dictionary<string, FMOD.Studio.Bus> m_Buses = new Dictionary<string, FMOD.Studio.Bus>();

		/// <summary>The Studio system, made on first use.</summary>
		private FMOD.Studio.System GetStudioSystem()
		{
			if (!m_StudioSystem.isValid())
			{
				FMOD.Studio.System system;
				FMOD.RESULT result = FMOD.Studio.System.create(out system);
				if (result == FMOD.RESULT.OK)
				{
					result = system.initialize(256, FMOD.Studio.INITFLAGS.NORMAL, FMOD.INITFLAGS.NORMAL, IntPtr.Zero);
				}
				if (result != FMOD.RESULT.OK)
				{
					Debug.LogError("FMOD Studio: " + result + " " + FMOD.Error.String(result));
				}
				m_StudioSystem = system;
			}
			return m_StudioSystem;
		}

		/// <summary>
		/// The bus at path; one bus per path, kept while the runtime manager lives. Without a
		/// runtime manager the bus is an empty handle, whose calls return an error and do nothing.
		/// </summary>
		public static FMOD.Studio.Bus GetBus(string path)
		{
			WeldetroRuntimeManager rm = Instance;
			if (!rm || path == null)
			{
				return new FMOD.Studio.Bus();
			}

			FMOD.Studio.Bus bus;
			if (!rm.m_Buses.TryGetValue(path, out bus))
			{
				FMOD.RESULT result = rm.GetStudioSystem().getBus(path, out bus);
				if (result != FMOD.RESULT.OK)
				{
					Debug.LogError("FMOD Studio: bus " + path + ": " + result + " " + FMOD.Error.String(result));
					return bus;
				}
				rm.m_Buses[path] = bus;
			}
			return bus;
		}

		void OnDestroy()
		{
			m_Buses.Clear();
			if (m_StudioSystem.isValid())
			{
				m_StudioSystem.release();
				m_StudioSystem.clearHandle();
			}
		}
	}
}
