// Stand-in for the FMOD Studio API: a Studio system that owns a stand-in core system, and buses that hold their volume.
using System;
using System.Collections.Generic;

namespace FMOD.Studio
{
	[Flags]
	public enum INITFLAGS : uint
	{
		NORMAL = 0x00000000,
		ALLOW_MISSING_PLUGINS = 0x00000002,
		SYNCHRONOUS_UPDATE = 0x00000004
	}

	internal class StudioSystemObject
	{
		internal IntPtr core;
		internal int maxChannels;
		internal INITFLAGS studioFlags;
		internal FMOD.INITFLAGS flags;
		internal readonly Dictionary<string, IntPtr> buses = new Dictionary<string, IntPtr>();
	}

	internal class BusObject
	{
		internal float volume = 1f;
	}

	public struct System
	{
		public IntPtr handle;

		public System(IntPtr ptr)
		{
			handle = ptr;
		}

		public static RESULT create(out System studiosystem)
		{
			StudioSystemObject obj = new StudioSystemObject();
			obj.core = FMOD.System.CreateCore().handle;
			studiosystem = new System(Handles.Add(obj));
			return RESULT.OK;
		}

		public RESULT getLowLevelSystem(out FMOD.System system)
		{
			StudioSystemObject obj = Handles.Get<StudioSystemObject>(handle);
			if (obj == null)
			{
				system = new FMOD.System();
				return RESULT.ERR_INVALID_HANDLE;
			}
			system = new FMOD.System(obj.core);
			return RESULT.OK;
		}

		public RESULT initialize(int maxchannels, INITFLAGS studioflags, FMOD.INITFLAGS flags, IntPtr extradriverdata)
		{
			StudioSystemObject obj = Handles.Get<StudioSystemObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			// The settings are only stored here; no output or channels are set up, unlike FMOD
			// Studio's initialize.
			obj.maxChannels = maxchannels;
			obj.studioFlags = studioflags;
			obj.flags = flags;
			return RESULT.OK;
		}

		/// <summary>True while the handle names a system that has not been released.</summary>
		public bool isValid()
		{
			return Handles.Get<StudioSystemObject>(handle) != null;
		}

		public RESULT update()
		{
			// This stub only checks the handle, while FMOD Studio's update does the system's
			// processing.
			return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
		}

		/// <summary>The bus at path (e.g. "bus:/"); the same path gives the same bus while the system lives.</summary>
		public RESULT getBus(string path, out Bus bus)
		{
			bus = new Bus();
			StudioSystemObject obj = Handles.Get<StudioSystemObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			if (string.IsNullOrEmpty(path))
			{
				return RESULT.ERR_INVALID_PARAM;
			}
			IntPtr busHandle;
			// Any non-empty path gets a bus here, made on its first request; FMOD Studio instead
			// fails for a path that no loaded bank defines.
			if (!obj.buses.TryGetValue(path, out busHandle))
			{
				busHandle = Handles.Add(new BusObject());
				obj.buses[path] = busHandle;
			}
			bus = new Bus(busHandle);
			return RESULT.OK;
		}

		/// <summary>Frees the system, its core system with every sound and channel, and its buses.</summary>
		public RESULT release()
		{
			StudioSystemObject obj = Handles.Get<StudioSystemObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			CoreSystemObject core = Handles.Get<CoreSystemObject>(obj.core);
			if (core != null)
			{
				core.Release();
			}
			foreach (IntPtr busHandle in obj.buses.Values)
			{
				Handles.Remove(busHandle);
			}
			obj.buses.Clear();
			Handles.Remove(handle);
			return RESULT.OK;
		}

		public void clearHandle()
		{
			handle = IntPtr.Zero;
		}
	}

	public struct Bus
	{
		public IntPtr handle;

		public Bus(IntPtr ptr)
		{
			handle = ptr;
		}

		public RESULT setVolume(float volume)
		{
			BusObject obj = Handles.Get<BusObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			obj.volume = volume;
			return RESULT.OK;
		}

		public RESULT getVolume(out float volume)
		{
			BusObject obj = Handles.Get<BusObject>(handle);
			if (obj == null)
			{
				volume = 0f;
				return RESULT.ERR_INVALID_HANDLE;
			}
			volume = obj.volume;
			return RESULT.OK;
		}
	}
}
