/*
 * Keeps one persistent component that runs the Photon connection lifecycle. It connects with fixed
 * settings and a stored region, joins a named lobby, tracks readiness in static flags and reports
 * connection, lobby and room events to the UI. Photon callbacks set and clear m_IsReady and
 * m_IsLobbyReady, which isConnected and isLobbyReady read. LoadingManager events pause Photon's
 * message queue while inside a room and resume it afterwards. Scene-ready events start a delayed
 * coroutine that may join a room. Reconnect disconnects and lets OnDisconnectedFromPhoton connect
 * again.
 */
namespace weldetro
{
    public class MultiplayerConnector : UnityEngine.MonoBehaviour
    {
        /// <summary>
        /// When set, the next lobby join quits the application instead of showing a message, except
        /// on the master client.
        /// </summary>
        public static bool QuitOnLogout;
        /// <summary>
        /// Set when the master server is reached; cleared on disconnect and on connection failure.
        /// isConnected requires it.
        /// </summary>
        private static bool m_IsReady;
        /// <summary>
        /// Set on joining the lobby; cleared on leaving it, on disconnect and on connection
        /// failure.
        /// </summary>
        private static bool m_IsLobbyReady;
        private static bool m_IsJoiningRoom;
        public static bool IsReconnecting;
        /// <summary>
        /// Index cast to CloudRegionCode in Connect. Start loads it from PlayerPrefs, with 0 when
        /// nothing is saved.
        /// </summary>
        public static int region;
        /// <summary>
        /// Claimed by the first Awake; any later copy destroys its own GameObject.
        /// </summary>
        public static MultiplayerConnector instance;
        private static TypedLobby m_Lobby;

        public string defaultLevelName = "Workbench_Release";
        public string networkLevelName = string.Empty;

        /// <summary>
        /// The callbacks below use this to skip UI messages and failure handling on the master
        /// client.
        /// </summary>
        public static bool isHost
        {
            get
            {
                return PhotonNetwork.isMasterClient;
            }
        }

        public static bool isJoiningRoom
        {
            get
            {
                return m_IsJoiningRoom;
            }
            set
            {
                m_IsJoiningRoom = value;
            }
        }

        public static bool insideLobby
        {
            get
            {
                return PhotonNetwork.insideLobby;
            }
        }

        public static bool isConnected
        {
            get
            {
                // All three conditions must hold. m_IsReady only turns on once the master server
                // is reached, and the offline-mode check keeps a local-only session from counting
                // as connected.
                return m_IsReady 
                    && !PhotonNetwork.offlineMode
                    && PhotonNetwork.connectionState == ConnectionState.Connected;
            }
        }

        public static bool isDisconnecting
        {
            get
            {
                return PhotonNetwork.connectionState == ConnectionState.Disconnecting;
            }
        }

        public static bool isDisconnected
        {
            get
            {
                return PhotonNetwork.connectionState == ConnectionState.Disconnected;
            }
        }

        public static bool inRoom
        {
            get
            {
                return PhotonNetwork.inRoom;
            }
        }

        public static bool isLobbyReady
        {
            get
            {
                return m_IsLobbyReady;
            }
            set
            {
                m_IsLobbyReady = value;
            }
        }

        public static MultiplayerConnector Instance
        {
            get
            {
                return instance;
            }
        }

        public static TypedLobby Lobby
        {
            get
            {
                // Built on first read and then reused, so every JoinLobby call gets the same lobby
                // name and type.
                if (m_Lobby == null)
                {
                    m_Lobby = new TypedLobby("AccuRC_Lobby", LobbyType.Default);
                }

                return m_Lobby;
            }
        }

        public static void LevelLoading()
        {
            // Pauses dispatch of incoming messages. Nothing here resumes it; that is left to
            // Loaded, SceneLoaded, ModelLoaded, Connect or the scene-ready coroutine.
            PhotonNetwork.isMessageQueueRunning = false;
            PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;
        }

        public static void LoadLevel(string levelName)
        {
            // Records the level in room properties only when scene sync is on, and Connect turns
            // sync off. The queue is paused before the load so that messages meant for the new
            // scene are not handled in the old one.
            PhotonNetwork.networkingPeer.SetLevelInPropsIfSynced(levelName, true, false);
            PhotonNetwork.isMessageQueueRunning = false;
            PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;

            UnityEngine.SceneManagement.SceneManager.LoadScene(levelName);
        }

        public static void LoadLevelAsync(string levelName)
        {
            PhotonNetwork.networkingPeer.SetLevelInPropsIfSynced(levelName, true, false);
            PhotonNetwork.isMessageQueueRunning = false;
            PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;

            // Returns before the scene finishes loading, and the queue stays paused until
            // something resumes it.
            UnityEngine.SceneManagement.SceneManager.LoadSceneAsync(levelName);
        }

        /// <summary>
        /// The model, scene and general loading handlers form matching pause and resume pairs. Each
        /// acts only inside a room, so loading outside a room leaves the queue as it is.
        /// </summary>
        void ModelLoading()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = false;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;
            }
        }

        /// <summary>
        /// Undoes ModelLoading by resuming dispatch and clearing the paused flag.
        /// </summary>
        void ModelLoaded()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = true;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = false;
            }
        }

        void SceneLoading()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = false;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;
            }
        }

        void SceneLoaded()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = true;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = false;
            }
        }

        void Loading()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = false;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;
            }
        }

        void Loaded()
        {
            if (inRoom)
            {
                PhotonNetwork.isMessageQueueRunning = true;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = false;
            }
        }

        void Start()
        {
            // Every subscription here is removed in OnDestroy. Keep both lists in step, or the
            // static events will keep calling into a destroyed component.
            UnityEngine.Object.DontDestroyOnLoad(gameObject);
            LoadingManager.loadStarted += Loading;
            LoadingManager.loadEnded += Loaded;
            LoadingManager.modelLoadStarted += ModelLoading;
            LoadingManager.modelLoadEnded += ModelLoaded;
            LoadingManager.sceneLoadStarted += SceneLoading;
            LoadingManager.sceneLoadEnded += SceneLoaded;
            ApplicationManager.sceneReady += OnSceneReady;
            // Lets the connection survive up to 60 seconds while the application is in the
            // background.
            PhotonNetwork.BackgroundTimeout = 60.0f;
            region = UnityEngine.PlayerPrefs.GetInt("MultiplayerRegion", 0);
        }

        void OnDestroy()
        {
            LoadingManager.loadStarted -= Loading;
            LoadingManager.loadEnded -= Loaded;
            LoadingManager.modelLoadStarted -= ModelLoading;
            LoadingManager.modelLoadEnded -= ModelLoaded;
            LoadingManager.sceneLoadStarted -= SceneLoading;
            LoadingManager.sceneLoadEnded -= SceneLoaded;
            ApplicationManager.sceneReady -= OnSceneReady;
        }

        /// <summary>
        /// Connecting again happens in OnDisconnectedFromPhoton, which reads this flag and then
        /// clears it. With no connection to drop, no such callback comes, so it connects at once.
        /// </summary>
        public void Reconnect()
        {
            // isDisconnecting is checked too, because a disconnect already under way will still
            // raise OnDisconnectedFromPhoton, and that callback will see the flag.
            if (PhotonNetwork.connected == false && isDisconnecting == false)
            {
                Connect();
                return;
            }
            Disconnect();
            IsReconnecting = true;
        }

        public void Connect()
        {
            try
            {
                // A connection is only started from the Disconnected state; repeat calls while
                // connecting or connected return here without changes.
                if (PhotonNetwork.connectionState != ConnectionState.Disconnected)
                {
                    return;
                }

                // Scene sync is off, a player's objects are removed when that player leaves, the
                // queue runs, and the lobby is joined by hand in OnConnectedToMaster.
                PhotonNetwork.automaticallySyncScene = false;
                PhotonNetwork.autoCleanUpPlayerObjects = true;
                PhotonNetwork.isMessageQueueRunning = true;
                PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = false;
                PhotonNetwork.autoJoinLobby = false;

                // The cast does not check that region is a valid CloudRegionCode.
                PhotonNetwork.PhotonServerSettings.PreferredRegion = (CloudRegionCode)region;
                try
                {
                    // The application version is passed as the game version, so only clients with
                    // the same version string are matched together.
                    PhotonNetwork.ConnectUsingSettings(UnityEngine.Application.version);
                }
                catch
                {
                    UnityEngine.Debug.LogWarning("Couldn't connect to server");
                }
                // This runs even when the call above threw, because that inner catch only logs the
                // error.
                UIManager.instance.ShowInformation("Connecting.", 3.0f);
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.Log(e.ToString());
            }
        }

        public bool IsConnected()
        {
            // Unlike the static isConnected, this checks neither m_IsReady nor offline mode.
            return PhotonNetwork.connected;
        }

        public void Disconnect()
        {
            try
            {
                // When Reconnect arrives here during a disconnect already under way, it returns at
                // this point, and the pending OnDisconnectedFromPhoton acts on IsReconnecting.
                if (PhotonNetwork.connected == false)
                {
                    return;
                }

                PhotonNetwork.Disconnect();
                return;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.Log(e.Message);
            }
        }

        void OnConnectedToPhoton()
        {
            try
            {
                // The master client keeps its current name; other clients take theirs from
                // ApplicationManager when it exists.
                if (isHost == true)
                {
                    return;
                }

                ApplicationManager applicationManager = ApplicationManager.instance;
                if (applicationManager != null)
                {
                    PhotonNetwork.playerName = applicationManager.playerName;
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError(e.ToString());
            }
        }

        void OnConnectedToMaster()
        {
            try
            {
                // The lobby has to be joined here because Connect turns autoJoinLobby off.
                // m_IsReady is set as soon as the request is made, before the lobby is actually
                // joined.
                PhotonNetwork.JoinLobby(Lobby);
                m_IsReady = true;

                UIManager ui = UIManager.instance;
                if (ui != null)
                {
                    ui.ShowInformation("Connected to server.", 1.0f);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError(e.ToString());
            }
        }

        void OnJoinedLobby()
        {
            try
            {
                // Set before the master-client check so that isLobbyReady holds on every client.
                m_IsLobbyReady = true;

                if (isHost == true)
                {
                    return;
                }

                if (QuitOnLogout)
                {
                    UnityEngine.Application.Quit();
                    return;
                }

                UIManager ui = UIManager.instance;
                if (ui != null)
                {
                    ui.ShowInformation("Joined lobby.", 1.0f);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError(e.ToString());
            }
        }

        void OnPhotonCreateRoomFailed()
        {
            // The master client gets no failure message.
            if (isHost == true)
            {
                return;
            }

            UIManager ui = UIManager.instance;
            if (ui != null)
            {
                ui.ShowInformation("Create room failed.", 1.0f);
            }
        }

        void OnPhotonJoinRoomFailed()
        {
            if (isHost == true)
            {
                return;
            }

            UIManager ui = UIManager.instance;
            if (ui != null)
            {
                ui.ShowInformation("Join room failed.", 1.0f);
            }
            // A failed join sends the client back to the main menu whether or not a UIManager
            // exists.
            ApplicationManager.instance.ClickGotoMainMenu();
        }

        void OnCreatedRoom()
        {
            UnityEngine.Debug.Log("OnCreatedRoom");
        }

        void OnJoinedRoom()
        {
            try
            {
                ApplicationManager applicationManager = ApplicationManager.instance;
                if (applicationManager != null)
                {
                    // An empty PluginEvent tagged joinedRoom goes out through ApplicationManager;
                    // OnLeftRoom sends leftRoom the same way.
                    PluginEvent joinedRoom = new PluginEvent();
                    applicationManager.SendPluginEvent("joinedRoom", joinedRoom);
                }

                UIManager ui = UIManager.instance;
                if (ui != null)
                {
                    ui.ShowInformation("Joined room.", 1.0f);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
        }

        void OnLevelWasLoaded(int level)
        {
            
        }

        void OnDisconnectedFromPhoton()
        {
            // Both flags stay false until OnConnectedToMaster and OnJoinedLobby set them again, so
            // isConnected reads false during any reconnect.
            m_IsReady = false;
            m_IsLobbyReady = false;

            UIManager ui = UIManager.instance;
            if (ui != null)
            {
                ui.ShowInformation("Disconnected.", 1.0f);
            }

            // The state is Disconnected here, so Connect's state check passes. The flag is cleared
            // afterwards whatever Connect did, so each Reconnect makes at most one new connect
            // attempt from this callback.
            if (IsReconnecting == true)
            {
                Connect();
                IsReconnecting = false;
            }
        }

        void OnFailedToConnectToPhoton(DisconnectCause cause)
        {
            // On the master client both readiness flags are left as they were.
            if (isHost == true)
            {
                return;
            }

            m_IsReady = false;
            m_IsLobbyReady = false;

            UnityEngine.Debug.LogWarning("OnFailedToConnectToPhoton: " + cause);
            UIManager ui = UIManager.instance;
            if (ui != null)
            {
                ui.ShowInformation("OnFailedToConnect." + cause.ToString(), 1.0f);
            }
        }

        void OnConnectionFail(DisconnectCause cause)
        {
            // Same master-client rule as OnFailedToConnectToPhoton.
            if (isHost == true)
            {
                return;
            }

            m_IsReady = false;
            m_IsLobbyReady = false;

            UnityEngine.Debug.LogError("OnConnectionFail: " + cause);
            UIManager ui = UIManager.instance;
            if (ui != null)
            {
                ui.ShowInformation("Connection fail. " + cause, 1.0f);
            }
        }

        void OnLeftRoom()
        {
            // Chat is disconnected first, then plugins get leftRoom, then the UI is told. An
            // exception in any step skips the steps after it and is logged only by its message.
            try
            {
                UnityEngine.Debug.Log("OnLeftRoom");

                ChatHandler chatHandler = ChatHandler.Instance;
                if (chatHandler != null)
                {
                    chatHandler.Disconnect();
                }

                ApplicationManager applicationManager = ApplicationManager.instance;
                if (applicationManager != null)
                {
                    PluginEvent leftRoom = new PluginEvent();
                    applicationManager.SendPluginEvent("leftRoom", leftRoom);
                }
                UIManager ui = UIManager.instance;
                if (ui != null)
                {
                    ui.ShowInformation("Left room.", 1.0f);
                }
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.Log(e.Message);
            }
        }

        void OnLeftLobby()
        {
            // isConnected is left unchanged, since it does not depend on the lobby.
            m_IsLobbyReady = false;
        }

        public static void CreateInstance()
        {
        }

        void Awake()
        {
            // The first instance claims the static slot and survives scene loads; a later one
            // destroys its entire GameObject.
            if (instance == null)
            {
                instance = this;
                UnityEngine.Object.DontDestroyOnLoad(this);
            }
            else
            {
                if (this != instance)
                {
                    UnityEngine.Object.Destroy(gameObject);
                }
            }
        }

        public static json.session getSessionInfo(Room roomInfo)
        {
            // Custom properties are read with direct casts. If a value has a different type, the
            // cast throws, and this overload logs the error and returns null.
            try
            {
                json.session session = new json.session();
                session.id = (string)roomInfo.CustomProperties["id"];
                session.type = (string)roomInfo.CustomProperties["type"];
                session.name = (string)roomInfo.CustomProperties["name"];
                session.scenery = (string)roomInfo.CustomProperties["scenery"];
                session.sceneryId = (int)roomInfo.CustomProperties["sceneryId"];
                session.canJoin = (bool)roomInfo.CustomProperties["canJoin"];
                session.numCurrentPlayers = roomInfo.PlayerCount;
                session.numMaxPlayers = roomInfo.MaxPlayers;
                // This is the client's current round trip to the server, not a measurement for
                // this room.
                session.latency = PhotonNetwork.networkingPeer.RoundTripTime;
                session.players.count = roomInfo.PlayerCount;
                session.spectators.count = roomInfo.PlayerCount;
                return session;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogException(e);
            }
            return null;
        }

        public static json.session getSessionInfo(RoomInfo roomInfo)
        {
            // Same mapping for room-list entries, but with no catch, so a bad property throws to
            // the caller. Its latency is likewise the same for every room listed.
            json.session session = new json.session();
            session.id = (string)roomInfo.CustomProperties["id"];
            session.type = (string)roomInfo.CustomProperties["type"];
            session.name = (string)roomInfo.CustomProperties["name"];
            session.scenery = (string)roomInfo.CustomProperties["scenery"];
            session.sceneryId = (int)roomInfo.CustomProperties["sceneryId"];
            session.canJoin = (bool)roomInfo.CustomProperties["canJoin"];
            session.numCurrentPlayers = roomInfo.PlayerCount;
            session.numMaxPlayers = roomInfo.MaxPlayers;
            session.latency = PhotonNetwork.networkingPeer.RoundTripTime;
            session.players.count = roomInfo.PlayerCount;
            session.spectators.count = roomInfo.PlayerCount;
            return session;
        }

        void OnPhotonPlayerConnected(PhotonPlayer player)
        {
            // Shown to every client, the master included, for 3 seconds.
            UIManager.instance.ShowInformation(player.NickName + " joined.", 3.0f);
        }

        void OnPhotonPlayerDisconnected(PhotonPlayer player)
        {
            UIManager.instance.ShowInformation(player.NickName + " left.", 3.0f);
        }

        public void StartLoading()
        {
            // Same pause as LevelLoading but with no room check, so it pauses outside a room too.
            PhotonNetwork.isMessageQueueRunning = false;
            PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = true;
        }

        public System.Collections.IEnumerator OnSceneLoadedCoroutine()
        {
            // A fixed 10-second wait runs before any check, so the join happens at least that long
            // after the scene is ready.
            yield return new UnityEngine.WaitForSeconds(10.0f);
            ApplicationManager applicationManager = ApplicationManager.instance;

            // A room is joined only when the client is connected and ApplicationManager's
            // joinRoomOnLevelLoad flag is set.
            if (isConnected == true)
            {
                if (applicationManager.joinRoomOnLevelLoad == true)
                {
                    applicationManager.JoinRoomLevelLoad();
                    // The queue is resumed if it is still paused, so that the join's responses and
                    // the room events that follow are dispatched.
                    if (PhotonNetwork.isMessageQueueRunning == false)
                    {
                        PhotonNetwork.networkingPeer.loadingLevelAndPausedNetwork = false;
                        PhotonNetwork.isMessageQueueRunning = true;
                    }
                }
            }
        }

        void OnSceneReady(UnityEngine.SceneManagement.Scene s, UnityEngine.SceneManagement.LoadSceneMode l)
        {
            // Each sceneReady event starts its own coroutine, so two events within 10 seconds can
            // each call JoinRoomLevelLoad if the flag is still set.
            StartCoroutine(OnSceneLoadedCoroutine());
        }
    }
}
