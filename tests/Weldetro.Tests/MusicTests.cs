/*
 * Writes real audio files to disk and uses them to test the music features. The files are silent
 * MPEG frames and a minimal Ogg Vorbis stream, both tagged through TagLib. The tests cover
 * MP3Player playback, pausing, seeking, tag reading and crash restart, the Mp3PlayerListData
 * folder list with its PlayerPrefs persistence, and the ambient volume. Music puts each set of
 * files in its own GUID-named folder, so two sets under one parent do not collide. Time moves with
 * game.Run, so playback positions are checked within about ±50 ms.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using weldetro;
using Xunit;

namespace Weldetro.Tests
{
	public class MusicTests
	{
		/// <summary>An MPEG-1 Layer III stream of silent 128 kbps 44.1 kHz frames (417 bytes, 26.1 ms each), tagged with TagLibSharp.</summary>
		private static void Mp3(string path, int seconds, string title, uint track)
		{
			var frame = new byte[417];
			// Only the frame header is set; the rest of each frame stays zero.
			frame[0] = 0xFF; frame[1] = 0xFB; frame[2] = 0x90;
			using (var f = File.Create(path))
			{
				// The frame count is seconds × 44100 / 1152, using integer division. For 20 s that
				// is 765 frames, about 19.98 s, which is why the length is checked within
				// 19900–20000 ms.
				for (int i = 0; i < seconds * 44100 / 1152; i++) f.Write(frame, 0, frame.Length);
			}
			Tag(path, title, track);
		}

		/// <summary>An Ogg Vorbis stream: identification, comment and setup headers, then one audio page ending at the given second.</summary>
		private static void Ogg(string path, int seconds, string title, uint track)
		{
			var id = new byte[30];
			// In the Vorbis identification header, byte 0 is the packet type and bytes 1–6 are
			// "vorbis".
			id[0] = 1; Encoding.ASCII.GetBytes("vorbis").CopyTo(id, 1);
			// Byte 11 is the channel count, bytes 12–15 the sample rate and bytes 20–23 the
			// nominal bitrate, all little-endian as BitConverter writes them on a little-endian
			// machine.
			id[11] = 2; BitConverter.GetBytes(44100).CopyTo(id, 12); BitConverter.GetBytes(128000).CopyTo(id, 20);
			// Byte 29 is the framing bit that ends the header.
			id[28] = 0xB8; id[29] = 1;
			// The comment packet has a zero vendor length, zero comments and a framing bit of 1.
			var comment = Packet(3, Enumerable.Repeat((byte)0, 8).Concat(new byte[] { 1 }).ToArray());
			var setup = Packet(5, new byte[8]);
			using (var f = File.Create(path))
			{
				Page(f, 2, 0, 0, id);
				Page(f, 0, 0, 1, comment, setup);
				// Flag 2 marks the first page and flag 4 the last. The last page's granule is the
				// sample count, so 8 s gives 352800 samples, read back as exactly 8000 ms.
				Page(f, 4, (ulong)seconds * 44100, 2, new byte[100]);
			}
			Tag(path, title, track);
		}

		private static byte[] Packet(byte type, byte[] body)
		{
			// A packet is its type byte, then "vorbis", then the body.
			return new[] { type }.Concat(Encoding.ASCII.GetBytes("vorbis")).Concat(body).ToArray();
		}

		private static void Page(Stream s, byte flags, ulong granule, uint seq, params byte[][] packets)
		{
			// Ogg lacing: each packet becomes one 255-byte segment per full 255 bytes, plus one
			// final segment for the remainder. The 16-byte comment packet gives the single value
			// 16.
			var segments = packets.SelectMany(p => Enumerable.Repeat((byte)255, p.Length / 255).Concat(new[] { (byte)(p.Length % 255) })).ToArray();
			// The page header is "OggS", version 0, flags, an 8-byte granule, serial number 1, the
			// sequence number, a zeroed CRC field, the segment count and the segment table,
			// followed by the packet data.
			var page = Encoding.ASCII.GetBytes("OggS").Concat(new byte[] { 0, flags }).Concat(BitConverter.GetBytes(granule))
				.Concat(BitConverter.GetBytes(1u)).Concat(BitConverter.GetBytes(seq)).Concat(new byte[4])
				.Concat(new[] { (byte)segments.Length }).Concat(segments).Concat(packets.SelectMany(p => p)).ToArray();
			uint crc = 0;
			foreach (byte b in page)
			{
				crc ^= (uint)b << 24;
				// This is the Ogg CRC-32: MSB-first with polynomial 0x04C11DB7, starting from zero
				// with no final XOR, taken over the whole page while the CRC field is still zero.
				for (int k = 0; k < 8; k++) crc = (crc & 0x80000000) != 0 ? (crc << 1) ^ 0x04C11DB7 : crc << 1;
			}
			// The CRC is written into bytes 22–25 of the header after it is computed.
			BitConverter.GetBytes(crc).CopyTo(page, 22);
			s.Write(page, 0, page.Length);
		}

		private static void Tag(string path, string title, uint track)
		{
			// TagLib picks the format from the extension. For the MP3s, a later test removes the
			// ID3v2 tag and still reads an ID3v1 tag, so saving here writes both.
			using (var file = TagLib.File.Create(path))
			{
				file.Tag.Title = title;
				file.Tag.Track = track;
				file.Save();
			}
		}

		/// <summary>A folder of three tagged tracks (a 20 s mp3, track 3 "Intro"; an 8 s ogg, track 7 "Outro"; a 1 s upper-case LOUD.MP3, track 1 "Loud"), a text file and a non-audio .mp4.</summary>
		private static string Music(string parent)
		{
			string dir = Path.Combine(parent, "music-" + Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			Mp3(Path.Combine(dir, "intro.mp3"), 20, "Intro", 3);
			Ogg(Path.Combine(dir, "outro.ogg"), 8, "Outro", 7);
			Mp3(Path.Combine(dir, "LOUD.MP3"), 1, "Loud", 1);
			// The .txt and .mp4 files are not counted: the list reports three tracks per folder,
			// and that count includes the upper-case LOUD.MP3.
			File.WriteAllText(Path.Combine(dir, "notes.txt"), "not music");
			File.WriteAllText(Path.Combine(dir, "clip.mp4"), "not music");
			return dir;
		}

		private static MP3Player Playing(Game game, string dir)
		{
			var player = MP3Player.instance;
			// The caller must have stepped the game first, so that MP3Player.instance exists.
			player.Load(Path.Combine(dir, "intro.mp3"));
			player.play();
			return player;
		}

		[Fact]
		public void PlayerPlaysPausesAndReadsTags()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder);
				game.Step(3);
				var player = MP3Player.instance;
				Assert.Same(WeldetroSoundManager.instance.mp3Player, player);
				Assert.True(player.system.isValid());

				player.Load(Path.Combine(dir, "intro.mp3"));
				Assert.InRange(player.getTrackLength(), 19900, 20000);
				Assert.Equal("3 Intro", player.getIdTag());
				Assert.Equal("Intro", player.getTagValue("TITLE"));
				// The track text as the frame stores it.
				Assert.Equal("03", player.getTagValue("TRACK"));
				player.setVolume(0.5f);
				player.play();
				game.Run(2f);
				Assert.InRange(player.getPlaybackTime(), 1950, 2050);
				// 2000 ms of a 20000 ms track normalises to about 0.1.
				Assert.InRange(player.getNormalisedPlaybackTime(), 0.09, 0.11);
				player.pause();
				Assert.True(player.paused);
				game.Run(1f);
				Assert.InRange(player.getPlaybackTime(), 1950, 2050);
				// The first pause holds the time near 2 s; this second call resumes play, so 1 s
				// later it is near 3 s.
				player.pause();
				game.Run(1f);
				Assert.InRange(player.getPlaybackTime(), 2950, 3050);
				player.setPlaybackTime(10000);
				Assert.Equal(10000, player.getPlaybackTime());

				player.Load(Path.Combine(dir, "outro.ogg"));
				Assert.Equal(8000, player.getTrackLength());
				Assert.Equal("7 Outro", player.getIdTag());
				Assert.Equal("Outro", player.getTagValue("TITLE"));
				player.play();
				player.setRepeat(true);
				game.Run(9f);
				// With repeat on, 9 s of an 8 s track wraps around to about 1 s.
				Assert.InRange(player.getPlaybackTime(), 950, 1050);

				// A missing file: nothing plays, nothing throws, no error is logged.
				player.Load(Path.Combine(dir, "missing.mp3"));
				player.play();
				game.Run(1f);
				Assert.Equal(0, player.getPlaybackTime());
				// A missing file leaves track 0 and an empty title.
				Assert.Equal("0 ", player.getIdTag());
				Assert.DoesNotContain(game.log, l => l.Contains("Exception") || l.Contains("FMOD Studio: Encounterd Error"));

				UnityEngine.Object.Destroy(player.gameObject);
				// Destroying the player's object releases its FMOD system within one frame.
				game.Step(1);
				Assert.False(player.system.isValid());
			}
		}

		[Fact]
		public void TrackNumbersWithATotalOrStoredAsIntegersAreRead()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder), mp3 = Path.Combine(dir, "intro.mp3"), ogg = Path.Combine(dir, "outro.ogg");
				game.Step(3);
				var player = MP3Player.instance;
				// A track count turns the MP3 track into "3/12", and the Ogg TRACKNUMBER is set to
				// "7/9". Both are still read as 3 and 7.
				using (var f = TagLib.File.Create(mp3)) { f.Tag.TrackCount = 12; f.Save(); }
				using (var f = TagLib.File.Create(ogg)) { ((TagLib.Ogg.XiphComment)f.GetTag(TagLib.TagTypes.Xiph)).SetField("TRACKNUMBER", "7/9"); f.Save(); }
				player.Load(mp3);
				Assert.Equal("3 Intro", player.getIdTag());
				player.Load(ogg);
				Assert.Equal("7 Outro", player.getIdTag());

				// Only an ID3v1 tag, whose track is an integer.
				using (var f = TagLib.File.Create(mp3)) { f.RemoveTags(TagLib.TagTypes.Id3v2); f.Save(); }
				player.Load(mp3);
				Assert.Equal("3 Intro", player.getIdTag());
				// ID3v1 stores the track as an integer, so the text is "3" without the zero
				// padding.
				Assert.Equal("3", player.getTagValue("TRACK"));
			}
		}

		[Fact]
		public void RewindAndForwardSkipFiveSecondsWithinTheTrack()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder);
				game.Step(3);
				var player = Playing(game, dir);
				game.Run(3f);
				player.rewind();
				// Rewinding at 3 s clamps to the start instead of going negative.
				Assert.Equal(0, player.getPlaybackTime());
				player.setPlaybackTime(12000);
				player.rewind();
				Assert.Equal(7000, player.getPlaybackTime());
				player.forward();
				Assert.Equal(12000, player.getPlaybackTime());
				// Past the end, forward goes to the end: the track is over.
				player.setPlaybackTime(17000);
				player.forward();
				// From 17000 ms a 5 s skip passes the 20000 ms end, so the track ends and the time
				// reads 0.
				Assert.Equal(0, player.getPlaybackTime());
			}
		}

		[Fact]
		public void StopRewindsAndPauseThenPlaysFromTheStart()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder);
				game.Step(3);
				var player = Playing(game, dir);
				game.Run(3f);
				player.stop();
				game.Run(1f);
				Assert.Equal(0, player.getPlaybackTime());
				player.pause();
				// After stop, pause does not set paused. Play starts again from the start, about 1
				// s in after 1 s.
				Assert.False(player.paused);
				game.Run(1f);
				Assert.InRange(player.getPlaybackTime(), 950, 1050);
			}
		}

		[Fact]
		public void CrashRestartsTheTrackOnlyWhenBothFlagsAreSet()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder);
				game.Step(3);
				var player = Playing(game, dir);
				game.Run(3f);
				player.setModelCrashing(true);
				game.Step(1);
				// The crash flag alone leaves playback running.
				Assert.InRange(player.getPlaybackTime(), 2950, 3050);

				Game.Set(player, "m_crashRestart", true);
				game.Step(1);
				// With m_crashRestart also set, the next frame restarts the track near 0, clears
				// the crash flag, and playback then continues.
				Assert.InRange(player.getPlaybackTime(), 0, 20);
				Assert.False(player.getModelCrashing());
				game.Run(1f);
				Assert.InRange(player.getPlaybackTime(), 950, 1050);
			}
		}

		[Fact]
		public void ListRebuildsOnAddAndRemoveAndIsKeptAcrossARestart()
		{
			// The folder sits outside both Games' folders, so the second Game can read the same
			// path. The finally block deletes it and takes the counter off the static event.
			string parent = Path.Combine(Path.GetTempPath(), "weldetro-music-" + Guid.NewGuid().ToString("N"));
			int complete = 0;
			Action counter = () => complete++;
			try
			{
				string dir = Music(parent);
				byte[] prefs;
				using (var game = new Game())
				{
					Mp3PlayerListData.buildDataComplete += counter;
					game.Step(5);
					var list = Mp3PlayerListData.instance;
					Assert.Empty(list.data);

					list.AddPath(dir);
					Assert.Contains("Building Mp3 data.", game.log);
					// One second after AddPath the three tracks are listed and saved under
					// mp3player_list_data, but buildDataComplete has not fired yet.
					game.Run(1f);
					Assert.Equal(new[] { "01 Loud", "03 Intro", "07 Outro" }, list.data.Select(d => d.track + " " + d.title).OrderBy(t => t));
					Assert.Contains("outro.ogg", PlayerPrefs.GetString("mp3player_list_data"));
					Assert.Equal(0, complete);
					game.Run(3f);
					// The completion event fires only after the further 3 s.
					Assert.Equal(1, complete);

					// Removing the folder rebuilds the list. It becomes empty, a second completion
					// fires, and the saved data no longer names intro.mp3.
					list.RemovePath(dir);
					game.Run(4f);
					Assert.Empty(list.data);
					Assert.Equal(2, complete);
					Assert.DoesNotContain("intro.mp3", PlayerPrefs.GetString("mp3player_list_data"));

					list.AddPath(dir);
					game.Run(1f);
					// Unity saves PlayerPrefs when the game quits.
					PlayerPrefs.Save();
					prefs = File.ReadAllBytes(Path.Combine(game.folder, "PlayerPrefs.json"));
				}

				using (var game = new Game(false))
				{
					// The saved prefs are copied into the new Game's folder before the main scene
					// is built, so the list restores its folder and three tracks at start.
					File.WriteAllBytes(Path.Combine(game.folder, "PlayerPrefs.json"), prefs);
					Host.MainScene.Build();
					game.Step(5);
					var list = Mp3PlayerListData.instance;
					Assert.Equal(new[] { dir }, list.paths);
					Assert.Equal(3, list.data.Count);
				}
			}
			finally
			{
				Mp3PlayerListData.buildDataComplete -= counter;
				Directory.Delete(parent, true);
			}
		}

		[Fact]
		public void AddingAFolderDuringARebuildListsEachTrackOnce()
		{
			using (var game = new Game())
			{
				string first = Music(game.folder), second = Music(game.folder);
				game.Step(5);
				var list = Mp3PlayerListData.instance;
				list.AddPath(first);
				game.Step(2);
				// The second folder is added two frames into the first folder's rebuild. The list
				// still ends with six distinct files, none of them duplicated.
				list.AddPath(second);
				game.Run(5f);
				Assert.Equal(6, list.data.Select(d => d.filePath).Distinct().Count());
				Assert.Equal(6, list.data.Count);
				Assert.DoesNotContain(game.log, l => l.Contains("Exception"));
			}
		}

		[Fact]
		public void OldFolderListIsTakenOverAndSavedUnderTheNewKey()
		{
			using (var game = new Game())
			{
				string dir = Music(game.folder);
				// A folder list saved under the older mp3player_data key is read at start, and its
				// tracks are built and saved again under mp3player_list_data.
				PlayerPrefs.SetString("mp3player_data", JsonUtility.ToJson(new MP3Player.Mp3PlayerData { paths = { dir } }));
				game.Step(5);
				var list = Mp3PlayerListData.instance;
				Assert.Equal(new[] { dir }, list.paths);
				Assert.Equal(new[] { "Intro", "Loud", "Outro" }, list.data.Select(d => d.title).OrderBy(t => t));
				var saved = JsonUtility.FromJson<Mp3PlayerListData.Mp3ListData>(PlayerPrefs.GetString("mp3player_list_data"));
				Assert.Equal(new[] { dir }, saved.paths);
				Assert.Equal(3, saved.data.Count);
			}
		}

		[Fact]
		public void AmbientSoundTakesTheAmbientVolume()
		{
			using (var game = new Game())
			{
				game.Step(3);
				var ambient = (AmbientSound)WeldetroSoundManager.instance.bankLoader;
				var emitter = ambient.gameObject.AddComponent<WeldetroSoundEmitter>();
				Game.Set(SettingsManager.instance, "m_AmbientVolume", 0.3f);
				// SetupVolume copies the settings' ambient volume onto the emitter on the same
				// object.
				ambient.SetupVolume();
				Assert.Equal(0.3f, emitter.volume);
			}
		}
	}
}
