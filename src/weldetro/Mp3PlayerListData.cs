/*
 * Keeps a list of music folders and, for each audio file found under them, its track, title and
 * path, saved as JSON in PlayerPrefs. On Start it clears the list, then either loads the saved
 * list (rebuilding it if it holds no tracks) or, when no list is saved, seeds the folders from the
 * older MP3Player folder key, builds the list and saves it. A build walks every folder recursively
 * and loads each .mp3, .ogg or .mp2 file into the shared MP3Player to read its TRACK and TITLE
 * tags before unloading it, so a build stops whatever that player was playing. Adding or removing
 * a folder restarts a coroutine build that yields after each file and raises buildDataComplete at
 * the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
    using System.Text;
    using System.IO;
using Sirenix.OdinInspector;

namespace weldetro {
    public class Mp3PlayerListData : MonoBehaviour {

        [Serializable]
        public class Mp3Data {

            public string track = string.Empty;
            public string title = string.Empty;
            public string filePath = string.Empty;

        }

        [Serializable]
        public class Mp3ListData {

            public List<Mp3Data> data = new List<Mp3Data>();
            public List<string> paths = new List<string>();

        }

        [SerializeField] Mp3ListData m_Mp3ListData = new Mp3ListData();
        [SerializeField] bool m_IsDirty = true;
        Coroutine m_BuildDataCoroutine;

        /// <summary>
        /// Raised after each finished build, from both BuildData and the coroutine. It is static,
        /// so subscribers hear the builds of every instance.
        /// </summary>
        public static Action buildDataComplete;

        private static Mp3PlayerListData _instance;

        /// <summary>
        /// Found by a scene search on first use and cached; nothing else in this class assigns it.
        /// </summary>
        public static Mp3PlayerListData instance {

            get {

                if(_instance == null) {

                    _instance = FindObjectOfType<Mp3PlayerListData>();
                    
                }

                return _instance;
            }

        }

        public Mp3ListData mp3ListData {

            get { return m_Mp3ListData; }
            set { m_Mp3ListData = value; }

        }

        public List<Mp3Data> data {

            get { return m_Mp3ListData.data; }
            set { m_Mp3ListData.data = value; }

        }

        public List<string> paths {

            get { return m_Mp3ListData.paths; }
            set { m_Mp3ListData.paths = value; }

        }

        public bool isDirty {

            get { return m_IsDirty; }
            set { m_IsDirty = value; }

        }

        /// <summary>
        /// Runs as a coroutine and waits a frame between steps. By the time it resumes after the
        /// first yield, Start has run on objects present from the scene's first frame, including
        /// MP3Player, whose FMOD system Load needs.
        /// </summary>
        IEnumerator Start() {

            ClearData();

            yield return null;

            // With no saved list yet, the folders are taken from the mp3player_data key, the
            // tracks are built, and the result is saved under the new key. If that old key is
            // empty too, nothing is built or saved.
            if(!PlayerPrefs.HasKey("mp3player_list_data")) {
                
                string mp3data = PlayerPrefs.GetString("mp3player_data", string.Empty);

                if(!string.IsNullOrEmpty(mp3data)) {

                    MP3Player.Mp3PlayerData data = JsonUtility.FromJson<MP3Player.Mp3PlayerData>(mp3data);

                    // A null parse leaves the folder list as cleared above.
                    if(data != null) {
                        m_Mp3ListData.paths = data.paths;
                    }

                    yield return null;

                    BuildData();

                    yield return null;

                    WriteData();

                    isDirty = false;


                }

            }
            else {
                
                LoadData();

                yield return null;

                // A saved list with no tracks is rebuilt and saved again, whether or not it has
                // folders.
                if(mp3ListData.data.Count == 0) {

                    BuildData();

                    yield return null;

                    WriteData();

                }



            }

            yield return null;



        }

        [ButtonAttribute]
        public void LoadData() {

            // Replaces the whole list object with the parsed one, so any references taken earlier
            // to data or paths no longer follow it.
            string json = PlayerPrefs.GetString("mp3player_list_data", string.Empty);

            m_Mp3ListData = JsonUtility.FromJson<Mp3ListData>(json);

        }

        /// <summary>
        /// Rebuilds the track list within one frame. A folder that cannot be read is logged and
        /// skipped, and the other folders are still scanned.
        /// </summary>
        [ButtonAttribute]
        public void BuildData() {

            try {

                m_Mp3ListData.data.Clear();

                int count = 0;

                MP3Player mp3player = MP3Player.instance;

                foreach(string path in paths) {

                    try {

                        string[] files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);

                        foreach(string file in files) {

                            if(string.IsNullOrEmpty(file)) {
                                continue;
                            }

                            Mp3Data mp3Item = new Mp3Data();

                            // Backslashes become forward slashes, and the extension is lowercased,
                            // so a file ending in .MP3 matches too.
                            string filePath = file.Replace("\\", "/");

                            string ext = Path.GetExtension(filePath).ToLowerInvariant();

                            if(ext == ".mp3" || ext == ".ogg" || ext == ".mp2") {

                                mp3player.Load(filePath);

                                mp3Item.track = mp3player.getTagValue("TRACK");
                                mp3Item.title = mp3player.getTagValue("TITLE");
                                mp3Item.filePath = filePath;

                                m_Mp3ListData.data.Add(mp3Item);

                                mp3player.Unload();

                            }

                            count++;

                        }


                    }
                    catch(Exception e) {

                        Debug.LogException(e);

                    }


                }

                if(buildDataComplete != null) {

                    buildDataComplete();

                }

            }
            catch(Exception e) {

                Debug.LogException(e);

            }
            
        }

        [ButtonAttribute]
        public void WriteData() {

            string json = JsonUtility.ToJson(m_Mp3ListData);

            PlayerPrefs.SetString("mp3player_list_data", json);

        }

        [ButtonAttribute]
        public void ClearData() {

            m_Mp3ListData.data.Clear();
            m_Mp3ListData.paths.Clear();

        }

        /// <summary>
        /// Runs the same scan as BuildData spread over frames, yielding after every file whether or
        /// not it is audio. It then saves the list and waits 3 seconds before raising
        /// buildDataComplete.
        /// </summary>
        public IEnumerator BuildDataCoroutine() {

            yield return null;

            m_Mp3ListData.data.Clear();

            int count = 0;

            MP3Player mp3player = MP3Player.instance;

            foreach(string path in paths) {

                string[] files = null;
                // Only the folder listing is guarded, since C# does not allow a yield inside a try
                // block that has a catch.
                try {


                    files = Directory.GetFiles(path, "*.*", SearchOption.AllDirectories);


                }
                catch(Exception e) {

                    Debug.LogException(e);

                }

                if(files != null) {

                    foreach(string file in files) {

                        if(string.IsNullOrEmpty(file)) {
                            continue;
                        }

                        Mp3Data mp3Item = new Mp3Data();

                        string filePath = file.Replace("\\", "/");

                        string ext = Path.GetExtension(filePath).ToLowerInvariant();

                        if(ext == ".mp3" || ext == ".ogg" || ext == ".mp2") {

                            mp3player.Load(filePath);

                            mp3Item.track = mp3player.getTagValue("TRACK");
                            mp3Item.title = mp3player.getTagValue("TITLE");
                            mp3Item.filePath = filePath;

                            m_Mp3ListData.data.Add(mp3Item);

                            mp3player.Unload();

                        }

                        yield return null;

                        count++;


                    }


                }


            }

            yield return null;

            // Saved before the 3-second wait, so the stored list is current even if the coroutine
            // is stopped during the wait.
            WriteData();

            yield return new WaitForSeconds(3);

            if(buildDataComplete != null) {

                buildDataComplete();

            }

        }

        /// <summary>
        /// Stops a rebuild still running before starting another, so the earlier one neither walks
        /// the changed folder list nor adds its tracks a second time.
        /// </summary>
        void RestartBuildData() {

            if(m_BuildDataCoroutine != null) {
                StopCoroutine(m_BuildDataCoroutine);
            }

            m_BuildDataCoroutine = StartCoroutine(BuildDataCoroutine());

        }

        /// <summary>
        /// Shows a notice, appends the folder (a duplicate is added again and scanned twice), and
        /// starts a fresh coroutine build over all folders.
        /// </summary>
        public void AddPath(string path) {

            UIManager uiManager = UIManager.instance;

            uiManager.ShowInformation("Building Mp3 data.", 5);

            m_Mp3ListData.paths.Add(path);

            RestartBuildData();

        }

        /// <summary>
        /// Removes only the first matching entry. An unknown path leaves the list unchanged but
        /// still starts a rebuild.
        /// </summary>
        public void RemovePath(string path) {

            UIManager uiManager = UIManager.instance;

            uiManager.ShowInformation("Building Mp3 data.", 5);

            m_Mp3ListData.paths.Remove(path);

            RestartBuildData();

        }

        /// <summary>
        /// An index outside the list throws at RemoveAt, after the notice has been shown and before
        /// any rebuild starts.
        /// </summary>
        public void RemovePath(int idx) {

            UIManager uiManager = UIManager.instance;

            uiManager.ShowInformation("Building Mp3 data.", 5);

            m_Mp3ListData.paths.RemoveAt(idx);

            RestartBuildData();

        }


    }

}
