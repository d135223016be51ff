// Stand-in for the FMOD core (low-level) API: no sound reaches a device; files are read for length and tags with TagLibSharp and channels keep time with UnityEngine.Time.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;

namespace FMOD
{
	public enum RESULT
	{
		OK = 0,
		ERR_FILE_NOTFOUND,
		ERR_FORMAT,
		ERR_INVALID_HANDLE,
		ERR_INVALID_PARAM,
		ERR_INVALID_POSITION,
		ERR_TAGNOTFOUND
	}

	public static class Error
	{
		public static string String(RESULT errcode)
		{
			switch (errcode)
			{
				case RESULT.OK: return "No errors.";
				case RESULT.ERR_FILE_NOTFOUND: return "File not found.";
				case RESULT.ERR_FORMAT: return "Unsupported file or audio format.";
				case RESULT.ERR_INVALID_HANDLE: return "An invalid object handle was used.";
				case RESULT.ERR_INVALID_PARAM: return "An invalid parameter was passed to this function.";
				case RESULT.ERR_INVALID_POSITION: return "An invalid seek position was passed to this function.";
				case RESULT.ERR_TAGNOTFOUND: return "The specified tag could not be found or there are no tags.";
				default: return "Unknown error.";
			}
		}
	}

	[Flags]
	public enum MODE : uint
	{
		DEFAULT = 0x00000000,
		LOOP_OFF = 0x00000001,
		LOOP_NORMAL = 0x00000002
	}

	public enum TIMEUNIT
	{
		MS = 0x00000001
	}

	[Flags]
	public enum INITFLAGS : uint
	{
		NORMAL = 0x00000000
	}

	public enum TAGTYPE
	{
		UNKNOWN = 0,
		ID3V1,
		ID3V2,
		VORBISCOMMENT
	}

	public enum TAGDATATYPE
	{
		BINARY = 0,
		INT,
		FLOAT,
		STRING
	}

	public struct CHANNELCONTROL_DSP_INDEX
	{
		public const int HEAD = -1;
	}

	public struct StringWrapper
	{
		private string m_Text;

		internal StringWrapper(string text)
		{
			m_Text = text;
		}

		public override string ToString()
		{
			return m_Text ?? string.Empty;
		}
	}

	public struct TAG
	{
		public TAGTYPE type;
		public TAGDATATYPE datatype;
		public StringWrapper name;
		public IntPtr data;
	}

	/// <summary>Maps the non-zero handles the structs carry to the stand-in's objects; cleared by EngineLoop.Reset.</summary>
	internal static class Handles
	{
		private static readonly Dictionary<IntPtr, object> s_Objects = new Dictionary<IntPtr, object>();
		private static long s_Next = 1;

		static Handles()
		{
			EngineLoop.onReset += Clear;
		}

		internal static IntPtr Add(object obj)
		{
			IntPtr handle = new IntPtr(s_Next++);
			s_Objects[handle] = obj;
			return handle;
		}

		internal static T Get<T>(IntPtr handle) where T : class
		{
			object obj;
			if (handle != IntPtr.Zero && s_Objects.TryGetValue(handle, out obj))
			{
				return obj as T;
			}
			return null;
		}

		internal static void Remove(IntPtr handle)
		{
			s_Objects.Remove(handle);
		}

		private static void Clear()
		{
			foreach (object obj in s_Objects.Values)
			{
				SoundObject sound = obj as SoundObject;
				if (sound != null)
				{
					sound.FreeTags();
				}
			}
			s_Objects.Clear();
		}
	}

	internal class CoreSystemObject
	{
		internal IntPtr handle;
		internal IntPtr masterGroup;
		internal IntPtr headDsp;
		internal readonly List<SoundObject> sounds = new List<SoundObject>();
		internal readonly List<ChannelObject> channels = new List<ChannelObject>();

		internal void Release()
		{
			foreach (ChannelObject channel in channels)
			{
				Handles.Remove(channel.handle);
			}
			channels.Clear();
			foreach (SoundObject sound in sounds)
			{
				sound.FreeTags();
				Handles.Remove(sound.handle);
			}
			sounds.Clear();
			Handles.Remove(headDsp);
			Handles.Remove(masterGroup);
			Handles.Remove(handle);
		}
	}

	internal class ChannelGroupObject
	{
		internal IntPtr headDsp;
	}

	internal class DSPObject
	{
		internal bool inputMetering;
		internal bool outputMetering;
	}

	internal class SoundObject
	{
		internal IntPtr handle;
		internal CoreSystemObject system;
		internal uint lengthMs;
		internal MODE mode;
		internal TAGTYPE tagType;
		internal readonly List<(string name, TAGDATATYPE datatype, IntPtr data)> tags = new List<(string name, TAGDATATYPE datatype, IntPtr data)>();

		internal void AddTag(string name, string value)
		{
			if (!string.IsNullOrEmpty(value))
			{
				tags.Add((name, TAGDATATYPE.STRING, Marshal.StringToHGlobalAnsi(value)));
			}
		}

		internal void AddTag(string name, int value)
		{
			IntPtr data = Marshal.AllocHGlobal(sizeof(int));
			Marshal.WriteInt32(data, value);
			tags.Add((name, TAGDATATYPE.INT, data));
		}

		internal void FreeTags()
		{
			foreach (var tag in tags)
			{
				Marshal.FreeHGlobal(tag.data);
			}
			tags.Clear();
		}
	}

	/// <summary>A playing channel; its position is brought up to Time.time whenever it is asked.</summary>
	internal class ChannelObject
	{
		internal IntPtr handle;
		internal SoundObject sound;
		internal double positionMs;
		internal float lastTime;
		internal bool paused;
		internal bool loop;
		internal int loopCount = -1;
		internal float volume = 1f;

		/// <summary>Advances the position; returns false (and frees the handle) once the sound has ended.</summary>
		internal bool Advance()
		{
			// Time.time is Unity's scaled game time, so in this stub a channel stands still while
			// Time.timeScale is 0 and speeds up or slows with it. Its position also moves only
			// when a call on the channel asks for it, whereas FMOD plays on its own mixer clock.
			float now = Time.time;
			if (!paused && now > lastTime)
			{
				positionMs += (now - lastTime) * 1000.0;
			}
			lastTime = now;
			double length = sound.lengthMs;
			while (positionMs >= length)
			{
				if (!loop || loopCount == 0 || length <= 0)
				{
					Stop();
					return false;
				}
				positionMs -= length;
				if (loopCount > 0)
				{
					loopCount--;
				}
			}
			return true;
		}

		internal void Stop()
		{
			sound.system.channels.Remove(this);
			Handles.Remove(handle);
		}
	}

	public struct System
	{
		public IntPtr handle;

		public System(IntPtr ptr)
		{
			handle = ptr;
		}

		internal static System CreateCore()
		{
			CoreSystemObject core = new CoreSystemObject();
			DSPObject dsp = new DSPObject();
			core.headDsp = Handles.Add(dsp);
			ChannelGroupObject group = new ChannelGroupObject();
			group.headDsp = core.headDsp;
			core.masterGroup = Handles.Add(group);
			core.handle = Handles.Add(core);
			return new System(core.handle);
		}

		public RESULT getMasterChannelGroup(out ChannelGroup channelgroup)
		{
			CoreSystemObject core = Handles.Get<CoreSystemObject>(handle);
			if (core == null)
			{
				channelgroup = new ChannelGroup();
				return RESULT.ERR_INVALID_HANDLE;
			}
			channelgroup = new ChannelGroup(core.masterGroup);
			return RESULT.OK;
		}

		/// <summary>Opens the file and reads its length and title/track tags; nothing is decoded.</summary>
		public RESULT createSound(string name, MODE mode, out Sound sound)
		{
			sound = new Sound();
			CoreSystemObject core = Handles.Get<CoreSystemObject>(handle);
			if (core == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			if (string.IsNullOrEmpty(name))
			{
				return RESULT.ERR_INVALID_PARAM;
			}
			if (!File.Exists(name))
			{
				return RESULT.ERR_FILE_NOTFOUND;
			}
			SoundObject obj = new SoundObject();
			obj.system = core;
			obj.mode = mode;
			try
			{
				using (TagLib.File file = TagLib.File.Create(name))
				{
					if (file.Properties != null)
					{
						obj.lengthMs = (uint)file.Properties.Duration.TotalMilliseconds;
					}
					TagLib.TagTypes onDisk = file.TagTypesOnDisk;
					if ((onDisk & TagLib.TagTypes.Id3v2) != 0)
					{
						obj.tagType = TAGTYPE.ID3V2;
					}
					else if ((onDisk & TagLib.TagTypes.Xiph) != 0)
					{
						obj.tagType = TAGTYPE.VORBISCOMMENT;
					}
					else if ((onDisk & TagLib.TagTypes.Id3v1) != 0)
					{
						obj.tagType = TAGTYPE.ID3V1;
					}
					else
					{
						obj.tagType = name.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase) ? TAGTYPE.ID3V2 : TAGTYPE.VORBISCOMMENT;
					}
					// Named as FMOD names them: ID3v2 frames TIT2/TRCK (frame text as stored), Vorbis comments
					// TITLE/TRACKNUMBER, ID3v1 TITLE and TRACK as an integer.
					TagLib.Id3v2.Tag id3 = file.GetTag(TagLib.TagTypes.Id3v2) as TagLib.Id3v2.Tag;
					TagLib.Ogg.XiphComment xiph = file.GetTag(TagLib.TagTypes.Xiph) as TagLib.Ogg.XiphComment;
					obj.AddTag(obj.tagType == TAGTYPE.ID3V2 ? "TIT2" : "TITLE", file.Tag.Title);
					if (obj.tagType == TAGTYPE.ID3V2 && id3 != null)
					{
						obj.AddTag("TRCK", id3.GetTextAsString("TRCK"));
					}
					else if (obj.tagType == TAGTYPE.VORBISCOMMENT && xiph != null)
					{
						obj.AddTag("TRACKNUMBER", xiph.GetFirstField("TRACKNUMBER"));
					}
					else if (obj.tagType == TAGTYPE.ID3V1 && file.Tag.Track != 0)
					{
						obj.AddTag("TRACK", (int)file.Tag.Track);
					}
				}
			}
			catch (Exception)
			{
				obj.FreeTags();
				return RESULT.ERR_FORMAT;
			}
			obj.handle = Handles.Add(obj);
			core.sounds.Add(obj);
			sound = new Sound(obj.handle);
			return RESULT.OK;
		}

		/// <summary>
		/// The channelgroup argument is ignored here and the channel belongs to no group, whereas
		/// FMOD routes the new channel into the given group, or into the master group when none is
		/// given.
		/// </summary>
		public RESULT playSound(Sound sound, ChannelGroup channelgroup, bool paused, out Channel channel)
		{
			channel = new Channel();
			CoreSystemObject core = Handles.Get<CoreSystemObject>(handle);
			if (core == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			SoundObject snd = Handles.Get<SoundObject>(sound.handle);
			if (snd == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			ChannelObject obj = new ChannelObject();
			obj.sound = snd;
			obj.paused = paused;
			obj.loop = (snd.mode & MODE.LOOP_NORMAL) != 0;
			obj.lastTime = Time.time;
			obj.handle = Handles.Add(obj);
			core.channels.Add(obj);
			channel = new Channel(obj.handle);
			return RESULT.OK;
		}
	}

	public struct Sound
	{
		public IntPtr handle;

		public Sound(IntPtr ptr)
		{
			handle = ptr;
		}

		/// <summary>Frees the sound and its tag strings and stops the channels playing it.</summary>
		public RESULT release()
		{
			SoundObject obj = Handles.Get<SoundObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			foreach (ChannelObject channel in obj.system.channels.ToArray())
			{
				if (channel.sound == obj)
				{
					channel.Stop();
				}
			}
			obj.FreeTags();
			obj.system.sounds.Remove(obj);
			Handles.Remove(handle);
			return RESULT.OK;
		}

		public void clearHandle()
		{
			handle = IntPtr.Zero;
		}

		public RESULT getLength(out uint length, TIMEUNIT lengthtype)
		{
			SoundObject obj = Handles.Get<SoundObject>(handle);
			if (obj == null)
			{
				length = 0;
				return RESULT.ERR_INVALID_HANDLE;
			}
			length = obj.lengthMs;
			return RESULT.OK;
		}

		/// <summary>
		/// The index-th tag called name, or the index-th tag of the sound when name is empty. Data is
		/// an ANSI string, or an int for an INT tag, kept until release.
		/// </summary>
		public RESULT getTag(string name, int index, out TAG tag)
		{
			tag = new TAG();
			SoundObject obj = Handles.Get<SoundObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			int found = 0;
			foreach (var entry in obj.tags)
			{
				if (!string.IsNullOrEmpty(name) && entry.name != name)
				{
					continue;
				}
				if (found++ == index)
				{
					tag.type = obj.tagType;
					tag.datatype = entry.datatype;
					tag.name = new StringWrapper(entry.name);
					tag.data = entry.data;
					return RESULT.OK;
				}
			}
			return RESULT.ERR_TAGNOTFOUND;
		}
	}

	public struct Channel
	{
		public IntPtr handle;

		public Channel(IntPtr ptr)
		{
			handle = ptr;
		}

		private ChannelObject Live()
		{
			ChannelObject obj = Handles.Get<ChannelObject>(handle);
			if (obj != null && obj.Advance())
			{
				return obj;
			}
			return null;
		}

		public RESULT setMode(MODE mode)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			if ((mode & MODE.LOOP_NORMAL) != 0)
			{
				obj.loop = true;
			}
			else if ((mode & MODE.LOOP_OFF) != 0)
			{
				obj.loop = false;
			}
			return RESULT.OK;
		}

		public RESULT setLoopCount(int loopcount)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			obj.loopCount = loopcount;
			return RESULT.OK;
		}

		/// <summary>
		/// The postype argument is ignored and the position is always in milliseconds, whereas FMOD
		/// converts by the unit given; the same holds for getPosition and Sound.getLength.
		/// </summary>
		public RESULT setPosition(uint position, TIMEUNIT postype)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			if (position > obj.sound.lengthMs)
			{
				return RESULT.ERR_INVALID_POSITION;
			}
			obj.positionMs = position;
			return RESULT.OK;
		}

		public RESULT getPosition(out uint position, TIMEUNIT postype)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				position = 0;
				return RESULT.ERR_INVALID_HANDLE;
			}
			position = (uint)obj.positionMs;
			return RESULT.OK;
		}

		public RESULT setPaused(bool paused)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			obj.paused = paused;
			return RESULT.OK;
		}

		public RESULT stop()
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			obj.Stop();
			return RESULT.OK;
		}

		public RESULT setVolume(float volume)
		{
			ChannelObject obj = Live();
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			// The volume is only stored and nothing in the stub reads it, whereas FMOD scales the
			// channel's output by it.
			obj.volume = volume;
			return RESULT.OK;
		}
	}

	public struct ChannelGroup
	{
		public IntPtr handle;

		public ChannelGroup(IntPtr ptr)
		{
			handle = ptr;
		}

		public RESULT getDSP(int index, out DSP dsp)
		{
			dsp = new DSP();
			ChannelGroupObject obj = Handles.Get<ChannelGroupObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			// Only the head index is accepted, unlike FMOD, which also takes the tail and fader
			// indices and positions from 0 up to the DSP count.
			if (index != CHANNELCONTROL_DSP_INDEX.HEAD)
			{
				return RESULT.ERR_INVALID_PARAM;
			}
			dsp = new DSP(obj.headDsp);
			return RESULT.OK;
		}
	}

	public struct DSP
	{
		public IntPtr handle;

		public DSP(IntPtr ptr)
		{
			handle = ptr;
		}

		public RESULT setMeteringEnabled(bool inputEnabled, bool outputEnabled)
		{
			DSPObject obj = Handles.Get<DSPObject>(handle);
			if (obj == null)
			{
				return RESULT.ERR_INVALID_HANDLE;
			}
			obj.inputMetering = inputEnabled;
			obj.outputMetering = outputEnabled;
			return RESULT.OK;
		}
	}
}
