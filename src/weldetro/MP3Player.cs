/*
 * Plays one audio file at a time through an FMOD Studio system that it creates in Start, ticks in
 * Update and releases in OnDestroy. Load creates an FMOD sound from a file path after Unload has
 * released the previous one. play starts that sound on a new channel in the master channel group,
 * and pause, stop, restart, rewind, forward and setPlaybackTime then act on that channel. The
 * sound and channel handles are the shared state: several methods return early while the sound
 * handle is zero, and channel work is skipped while the channel handle is zero. The tag readers
 * query the loaded sound's metadata, mapping generic names to ID3v2 or Vorbis-comment names.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.UI;

namespace weldetro {

    public class MP3Player : MonoBehaviour {

        /// <summary>
        /// Volume given to each new channel in play and pushed to the live channel by setVolume; it
        /// is kept even with nothing loaded, so the next play uses it.
        /// </summary>
        [SerializeField] private float m_volume = 1;
        [SerializeField] private float m_delayTime = 1;
        [SerializeField] private int m_SelectedMp3 = -1;
        [SerializeField] private int m_SelectedPath = -1;
        [SerializeField] private FMOD.Studio.System m_system;
        /// <summary>
        /// Core FMOD system taken from the Studio system in CreateSystem. Load creates sounds on
        /// it, so Load only works after Start has run.
        /// </summary>
        [SerializeField] private FMOD.System lowlevel;
        /// <summary>
        /// Currently loaded sound. A zero handle means nothing is loaded, which makes play, pause,
        /// stop, restart and setVolume return early.
        /// </summary>
        [SerializeField] private FMOD.Sound m_sound;
        /// <summary>
        /// Channel the sound last started on; each play stops it and replaces it with a new one.
        /// </summary>
        [SerializeField] private FMOD.Channel m_channel;
        /// <summary>
        /// Together with m_modelCrashing, makes Update restart the track once and then clear the
        /// crashing flag.
        /// </summary>
        [SerializeField] private bool m_crashRestart = false;
        [SerializeField] private bool m_beepDelay = false;
        [SerializeField] private bool m_repeat = false;
        [SerializeField] private bool m_paused = false;
        [SerializeField] private bool m_modelCrashing = false;
        [SerializeField] private bool m_playing = false;
        /// <summary>
        /// Last length and position read from FMOD, in milliseconds; the getters return these
        /// cached values when there is no sound or channel to query.
        /// </summary>
        [SerializeField] private int m_trackLength = 0;
        [SerializeField] private int m_trackPosition = 0;
        /// <summary>
        /// Title found by the last getIdTag call on a loaded sound.
        /// </summary>
        [SerializeField] private string m_idTag = string.Empty;

        /// <summary>
        /// Folder list serialized with JsonUtility; Mp3PlayerListData reads it from PlayerPrefs to
        /// seed its own folder list.
        /// </summary>
        [System.Serializable]
        public class Mp3PlayerData {

            public System.Collections.Generic.List<string> paths = new System.Collections.Generic.List<string>();

        }

        public FMOD.Studio.System system {

            get { return m_system; }
            set { m_system = value; }

        }

        public bool paused {

            get { return m_paused; }
            set { m_paused = value; }

        }

        private static MP3Player _instance;

        /// <summary>
        /// Returns the instance set in Awake, or searches the scene if Awake has not run yet; it
        /// stays null when there is no player in the scene.
        /// </summary>
        public static MP3Player instance {

            get {

                if(_instance == null) {

                    _instance = FindObjectOfType<MP3Player>();

                }

                return _instance;
            }

        }

        public int selectedMp3 {

            get { return m_SelectedMp3; }
            set { m_SelectedMp3 = value; }

        }

        public int selectedPath {

            get { return m_SelectedPath; }
            set { m_SelectedPath = value; }

        }

        /// <summary>
        /// Logs any result other than OK along with FMOD's description of it. It does not throw, so
        /// the caller goes on to its next step.
        /// </summary>
        public static void CheckResult(FMOD.RESULT result) {

            if(result != FMOD.RESULT.OK) {
                Debug.LogError(string.Format("FMOD Studio: Encounterd Error: {0} {1}", result, FMOD.Error.String(result)));
            }

        }

        /// <summary>
        /// Overwrites any instance found earlier by the scene search, so the player that woke last
        /// is the one that others reach.
        /// </summary>
        void Awake() {

            _instance = this;


        }

        void Start() {

            CreateSystem();

        }

        void OnDestroy() {

            DestroySystem();

        }

        void updateTimeDisplay() {            


        }

        public void skip() {



        }

        public bool getBeepDelay() {

            return m_beepDelay;

        }

        public void setBeepDelay(bool val) {

            m_beepDelay = val;

        }

        public bool getRepeat() {

            return m_repeat;

        }

        /// <summary>
        /// Stores the flag for later plays and, when a channel exists, switches that channel's loop
        /// mode at once.
        /// </summary>
        public void setRepeat(bool val) {

            m_repeat = val;

            if(m_channel.handle != IntPtr.Zero) {

                if(m_repeat) {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_NORMAL);

                }
                else {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_OFF);

                }

            }

        }

        /// <summary>
        /// Seeks to 0 and then calls play, which stops the channel and starts the sound on a new
        /// one. The track therefore starts over even after stop or pause.
        /// </summary>
        public void restart() {
            
            if(m_sound.handle == IntPtr.Zero) {
                return;
            }

            // Does nothing until the sound has been played once, since only play creates the
            // channel.
            if(m_channel.handle != IntPtr.Zero) {

                FMOD.RESULT result = m_channel.setPosition(0, FMOD.TIMEUNIT.MS);
                ERRCHECK(result);

                m_paused = false;
                m_playing = false;

                play();

            }


        }

        /// <summary>
        /// Moves the channel 5000 ms back, clamped at 0. The check comes first because time is
        /// unsigned: at 3200 ms, subtracting 5000 would wrap to a huge value, so the test time
        /// &lt;= 5000 sets it to 0 instead. At 12000 ms the new position is 7000.
        /// </summary>
        public void rewind() {

            if(m_channel.handle != IntPtr.Zero) {

                uint time = (uint)getPlaybackTime();
                int length = getTrackLength();

                if(time <= 5000) {
                    time = 0;
                }
                else {
                    time -= 5000;
                }

                m_channel.setPosition(time, FMOD.TIMEUNIT.MS);

            }


        }

        /// <summary>
        /// Moves 5000 ms ahead, clamped to the track length. Example: with a length of 180000 and
        /// the position at 178000, the sum 183000 exceeds the length, so the position becomes
        /// 180000. At 60000 the position becomes 65000.
        /// </summary>
        public void forward() {

            if(m_channel.handle != IntPtr.Zero) {

                uint time = (uint)getPlaybackTime();
                int length = getTrackLength();

                if(time + 5000 > length) {
                    time = (uint)length;
                }
                else {

                    time += 5000;

                }

                m_channel.setPosition(time, FMOD.TIMEUNIT.MS);

            }


        }

        /// <summary>
        /// Toggles the current channel between paused and playing and flips m_paused to match. It
        /// then reapplies the loop mode from m_repeat; with repeat on, a loop count of -1 makes
        /// FMOD loop without end.
        /// </summary>
        public void pause() {

            if(m_sound.handle == IntPtr.Zero) {
                return;
            }

            if(m_channel.handle != IntPtr.Zero) {

                if(m_paused) {

                    FMOD.RESULT result = m_channel.setPaused(false);
                    ERRCHECK(result);

                    m_paused = false;

                }
                else {

                    FMOD.RESULT result = m_channel.setPaused(true);
                    ERRCHECK(result);

                    m_paused = true;

                }

                if(m_repeat) {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_NORMAL);
                    result = m_channel.setLoopCount(-1);

                }
                else {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_OFF);

                }

            }

        }

        /// <summary>
        /// Pauses the channel and seeks to 0 rather than stopping it, so the channel stays valid.
        /// After this, pause resumes from the start, while play starts a fresh channel.
        /// </summary>
        public void stop() {

            if(m_sound.handle == IntPtr.Zero) {
                return;
            }

            if(m_channel.handle != IntPtr.Zero) {

                FMOD.RESULT result = m_channel.setPaused(true);
                ERRCHECK(result);

                result = m_channel.setPosition(0, FMOD.TIMEUNIT.MS);
                ERRCHECK(result);

                m_paused = true;
                m_playing = false;

            }

        }

        /// <summary>
        /// Ticks the Studio system each frame. It was initialised with SYNCHRONOUS_UPDATE, so its
        /// processing happens inside these update calls.
        /// </summary>
        void Update() {


            FMOD.Studio.System tempsystem = system;

            if(tempsystem.isValid()) {

                system.update();

            }

            // A crash flag set from outside restarts the track once when m_crashRestart is on.
            // Clearing the flag right after keeps it from restarting on every frame.
            if(m_modelCrashing && m_crashRestart) {

                restart();

                setModelCrashing(false);

            }

            if(m_playing) {

                updateTimeDisplay();

            }

        }

        /// <summary>
        /// Creates and initialises a Studio system with up to 256 channels and keeps its core
        /// system in lowlevel. It then turns on output metering, with input metering off, at the
        /// head DSP of the master channel group. Failures are only logged, and the system is stored
        /// after all the steps have run.
        /// </summary>
        public void CreateSystem() {

            FMOD.Studio.System temp = new FMOD.Studio.System();
            CheckResult(FMOD.Studio.System.create(out temp));

            CheckResult(temp.getLowLevelSystem(out lowlevel));
            CheckResult(temp.initialize(256, FMOD.Studio.INITFLAGS.ALLOW_MISSING_PLUGINS | FMOD.Studio.INITFLAGS.SYNCHRONOUS_UPDATE, FMOD.INITFLAGS.NORMAL, IntPtr.Zero));

            FMOD.ChannelGroup chanGroup = new FMOD.ChannelGroup();
            CheckResult(lowlevel.getMasterChannelGroup(out chanGroup));
            FMOD.DSP dspHead = new FMOD.DSP();
            CheckResult(chanGroup.getDSP(FMOD.CHANNELCONTROL_DSP_INDEX.HEAD, out dspHead));
            CheckResult(dspHead.setMeteringEnabled(false, true));

            system = temp;

        }

        /// <summary>
        /// Releases the Studio system if it is valid and clears the stored handle, so a second
        /// call, or the isValid check in Update, finds no system.
        /// </summary>
        public void DestroySystem() {

            FMOD.Studio.System tempsystem = system;

            if(tempsystem.isValid()) {

                Debug.Log("FMOD Studio: Destroying editor system instance");

                tempsystem.release();
                m_system.clearHandle();

            }


        }

        public void ERRCHECK(FMOD.RESULT result) {

        }

        /// <summary>
        /// Starts the loaded sound unpaused on a new channel in the master group of the Studio
        /// system's core system. It then applies m_volume and the repeat loop mode and marks the
        /// player as playing.
        /// </summary>
        public void play() {

            if(m_sound.handle == IntPtr.Zero) {
                return;
            }

            // Stopping first keeps the old channel from playing on alongside the new one.
            if(m_channel.handle != IntPtr.Zero) {

                FMOD.RESULT result = m_channel.stop();
                ERRCHECK(result);
            }

            FMOD.Channel tempChan = new FMOD.Channel();
            FMOD.System _lowlevel = new FMOD.System();
            m_system.getLowLevelSystem(out _lowlevel);
            FMOD.ChannelGroup _cGroup = new FMOD.ChannelGroup();
            _lowlevel.getMasterChannelGroup(out _cGroup);

            FMOD.RESULT result1 = _lowlevel.playSound(m_sound, _cGroup, false, out tempChan);
            ERRCHECK(result1);

            m_channel = tempChan;

            m_channel.setPaused(false);

            result1 = m_channel.setVolume(m_volume);
            ERRCHECK(result1);

            m_paused = false;
            m_playing = true;

            if(m_channel.handle != IntPtr.Zero) {

                if(m_repeat) {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_NORMAL);

                }
                else {

                    FMOD.RESULT result = m_channel.setMode(FMOD.MODE.LOOP_OFF);

                }

            }

            

            
        }

        /// <summary>
        /// Keeps only one sound at a time by unloading first, then creates the new sound in default
        /// mode on the core system. This needs CreateSystem to have run, because lowlevel is set
        /// there.
        /// </summary>
        public void Load(string path) {
                        
            Unload();

            FMOD.MODE _myMode = FMOD.MODE.DEFAULT;

            lowlevel.createSound(path, _myMode, out m_sound);

            FMOD.ChannelGroup _cGroup = new FMOD.ChannelGroup();
            lowlevel.getMasterChannelGroup(out _cGroup);

        }

        /// <summary>
        /// Stops the channel and releases the sound, clearing its handle so that play and the tag
        /// readers treat the player as empty.
        /// </summary>
        public void Unload() {

            if(m_channel.handle != IntPtr.Zero) {

                m_channel.stop();
            }

            if(m_sound.handle != IntPtr.Zero) {

                m_sound.release();
                m_sound.clearHandle();

            }

        }

        public bool getModelCrashing() {

            return m_modelCrashing;

        }

        public void setModelCrashing(bool val) {

            m_modelCrashing = val;

        }

        /// <summary>
        /// Stores the volume even with no sound loaded, so the next play applies it, and pushes it
        /// to the live channel when there is one.
        /// </summary>
        public void setVolume(float val) {

            m_volume = val;

            if(m_sound.handle == IntPtr.Zero) {
                return;
            }

            if(m_channel.handle != IntPtr.Zero) {

                FMOD.RESULT result = m_channel.setVolume(m_volume);
                ERRCHECK(result);

            }

        }

        /// <summary>
        /// Gives the position as a fraction of the length; for example, 45000 ms of a 180000 ms
        /// track gives 0.25.
        /// </summary>
        public double getNormalisedPlaybackTime() {

            return ((float)getPlaybackTime() / (float)getTrackLength());

        }

        /// <summary>
        /// Reads the channel position in ms and caches it. Without a channel it returns the last
        /// cached value, which is 0 before any play.
        /// </summary>
        public int getPlaybackTime() {

            if(m_channel.handle != IntPtr.Zero) {

                uint pos = 0;
                m_channel.getPosition(out pos, FMOD.TIMEUNIT.MS);
                m_trackPosition = (int)pos;

            }

            return m_trackPosition;

        }

        public void setPlaybackTime(int val) {

            if(m_channel.handle != IntPtr.Zero) {

                FMOD.RESULT result = m_channel.setPosition((uint)val, FMOD.TIMEUNIT.MS);
                ERRCHECK(result);

            }

        }

        /// <summary>
        /// Reads the sound length in ms and caches it. Without a loaded sound it returns the length
        /// of the last sound that was queried.
        /// </summary>
        public int getTrackLength() {

            if(m_sound.handle != IntPtr.Zero) {

                uint pos = 0;
                m_sound.getLength(out pos, FMOD.TIMEUNIT.MS);
                m_trackLength = (int)pos;

            }

            return m_trackLength;

        }

        /// <summary>
        /// Returns the track number and title joined by a space. The track is read as an int or as
        /// text, and the title is also stored in m_idTag.
        /// </summary>
        public string getIdTag() {

            int trackNumber = 0;
            string songTitle = string.Empty;

            if(m_sound.handle != IntPtr.Zero) {

                FMOD.TAG tag1;
                m_sound.getTag(songTitle, 0, out tag1);

                m_idTag = string.Empty;

                // For ID3v2 the track and title are read from the frames named TRCK and TIT2; other
                // formats use TRACK (TRACKNUMBER in a Vorbis comment) and TITLE by name.
                if(tag1.type == FMOD.TAGTYPE.ID3V2) {
                    m_sound.getTag("TRCK", 0, out tag1);
                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.INT:
                            // INT tag data is read as a 32-bit integer from the native pointer
                            // FMOD returns.
                            trackNumber = Marshal.ReadInt32(tag1.data);
                            break;
                        case FMOD.TAGDATATYPE.STRING:

                            string sTrack = Marshal.PtrToStringAnsi(tag1.data);
                            // Reads the number before any "/total", as in "3/12"; other text gives 0.
                            int.TryParse(sTrack.Split('/')[0], out trackNumber);
                            break;
                    }

                    m_sound.getTag("TIT2", 0, out tag1);
                    // The tag's name is kept as the title when the TIT2 data is not a string.
                    songTitle = tag1.name.ToString();

                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.STRING:
                        songTitle = Marshal.PtrToStringAnsi(tag1.data);
                        break;
                    }

                    m_idTag = songTitle;
                }
                else {
                    m_sound.getTag(tag1.type == FMOD.TAGTYPE.VORBISCOMMENT ? "TRACKNUMBER" : "TRACK", 0, out tag1);
                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.INT:
                            trackNumber = Marshal.ReadInt32(tag1.data);
                            break;
                        case FMOD.TAGDATATYPE.STRING:
                            string sTrack = Marshal.PtrToStringAnsi(tag1.data);
                            int.TryParse(sTrack.Split('/')[0], out trackNumber);
                            break;
                    }

                    m_sound.getTag("TITLE", 0, out tag1);
                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.INT:

                            break;
                        case FMOD.TAGDATATYPE.STRING:

                            songTitle = Marshal.PtrToStringAnsi(tag1.data);
                            break;
                    }

                    m_idTag = songTitle;

                }

            }

            // Example: track 3 and title Intro give "3 Intro". With no sound loaded, the number
            // part is 0.
            return (trackNumber + " " + songTitle);

        }

        /// <summary>
        /// Returns one tag's value as text, looked up by a generic name that is translated to the
        /// format's own name. INT data becomes its decimal text. A missing tag, non-string ID3v2
        /// data or no loaded sound leaves the result empty.
        /// </summary>
        public string getTagValue(string tagName) {

            string data = string.Empty;

            if(m_sound.handle != IntPtr.Zero) {

                FMOD.TAG tag1;
                // Queries with no name at index 0 only to read the tag type of the file.
                m_sound.getTag(null, 0, out tag1);

                if(tag1.type == FMOD.TAGTYPE.ID3V2) {

                    // TITLE and TRACK are mapped to their ID3v2 frame names; any other name is
                    // queried as given.
                    if(tagName == "TITLE") {

                        tagName = "TIT2";
                        
                    }
                    else if(tagName == "TRACK") {

                        tagName = "TRCK";

                    }

                    m_sound.getTag(tagName, 0, out tag1);
                    
                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.STRING:
                            data = Marshal.PtrToStringAnsi(tag1.data);
                            break;
                    }

                }
                else {

                    // A Vorbis comment keeps the track number as TRACKNUMBER.
                    if(tag1.type == FMOD.TAGTYPE.VORBISCOMMENT && tagName == "TRACK") {

                        tagName = "TRACKNUMBER";

                    }

                    m_sound.getTag(tagName, 0, out tag1);
                    switch(tag1.datatype) {
                        case FMOD.TAGDATATYPE.INT:
                            data = Marshal.ReadInt32(tag1.data).ToString();
                            break;
                        case FMOD.TAGDATATYPE.STRING:
                            data = Marshal.PtrToStringAnsi(tag1.data);
                            break;
                    }
                }
            }

            return data;

        }



    }

}
