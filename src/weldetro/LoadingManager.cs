/*
 * Runs the app's loading sequences as four state machines that advance one step per frame, and
 * caches the asset bundles those sequences need. The Select methods and Reload store the chosen
 * model and scene in the selected fields, raise modelLoadStarted and set a machine to Start.
 * Update then moves each active machine on. Each machine loads the model bundle asynchronously,
 * sends named plugin events through ApplicationManager, and waits on its flags and timers before
 * raising an end event. Bundles are taken from already loaded bundles by name before being read
 * from StreamingAssets. Avatars are recorded in m_Models, which decides which model bundles
 * survive pruning.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Runtime;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using WeldetroTypes;
using Sirenix.OdinInspector;

namespace weldetro
{
    /// <summary>
    /// Intended as one live object. The instance getter finds it lazily, Awake stores itself there,
    /// and DontDestroyOnLoad keeps it across scene changes together with its bundle fields and
    /// machine state. All machines read the same selected fields and share
    /// modelAssetBundleCreateRequest, so a machine started while another is running sees the newer
    /// selection and request.
    /// </summary>
    public class LoadingManager : MonoBehaviour
    {
        /// <summary>
        /// Steps of the initial load run by UpdateLoadState. The machine goes from Start through
        /// BundleLoad, TriggerLoad, ModelLoading, SceneReady, MultiplayerConnect, RaceMode,
        /// ModelPrepare and UiReady to Finish, then back to None. Each move is an explicit
        /// assignment in the step that ends, never an increment of the numeric value, so the
        /// numbers only fix declaration order.
        /// </summary>
        public enum LoadingState
        {
            None = 0,
            Start = 1,
            BundleLoad = 2,
            BundleLoaded = 3,
            TriggerLoad = 4,
            TriggerModelLoad = 5,
            ModelLoading = 6,
            SceneReady = 7,
            MultiplayerConnect = 8,
            RaceMode = 9,
            ModelPrepare = 10,
            UiReady = 11,
            Finish = 12
        }

        /// <summary>
        /// Steps of UpdateSceneLoadState. Start waits for the new scene to settle. ModelPrepare
        /// sends setModelState. ModelReset resets and shows the model. UiReady waits until the
        /// model reports its normal state. Finish sets the GC mode, runs quality setup and raises
        /// sceneLoadEnded.
        /// </summary>
        public enum SceneLoadingState
        {
            None = 0,
            Start = 1,
            ModelPrepare = 2,
            ModelReset = 3,
            SceneReady = 4,
            UiReady = 5,
            Finish = 6
        }

        /// <summary>
        /// Steps of UpdateModelLoadState, used when a model is chosen without a scene reload. Start
        /// frees unused assets, BundleLoad starts the async bundle load and hands over directly to
        /// TriggerLoad, which sends the selection events. The remaining steps wait for the model to
        /// load and settle.
        /// </summary>
        public enum ModelLoadingState
        {
            None = 0,
            Start = 1,
            BundleLoad = 2,
            BundleLoaded = 3,
            TriggerLoad = 4,
            ModelLoading = 5,
            ModelPrepare = 6,
            UiReady = 7,
            Finish = 8
        }

        /// <summary>
        /// Steps of UpdateReloadState. Unlike the model machine, it also reloads a scene.
        /// BundleLoad starts the model bundle load, SceneLoad and SceneLoading reload the scene in
        /// parallel, and only after SceneReady does TriggerLoad send the model events.
        /// </summary>
        public enum ReloadingState
        {
            None = 0,
            Start = 1,
            BundleLoad = 2,
            SceneLoad = 3,
            SceneLoading = 4,
            SceneReady = 5,
            BundleLoaded = 6,
            TriggerLoad = 7,
            ModelLoading = 8,
            ModelPrepare = 9,
            UiReady = 10,
            Finish = 11
        }

        /// <summary>
        /// Static, so listeners can subscribe without holding the instance. loadStarted and
        /// loadEnded bracket the initial load, and sceneLoadStarted and sceneLoadEnded the scene
        /// machine. Each raise is guarded by a null check, so having no subscribers is allowed.
        /// </summary>
        public static  event UnityAction loadStarted;
        public static  event UnityAction loadEnded;
        /// <summary>
        /// Invoked on every frame the scene machine stays in Start, not once when it enters, so
        /// handlers must tolerate repeated calls during the three-second wait.
        /// </summary>
        public static  event UnityAction sceneLoadStarted;
        public static  event UnityAction sceneLoadEnded;
        /// <summary>
        /// Raised through TriggerModelLoadStart, which every Select method and both Reload
        /// overloads call before changing state. The matching modelLoadEnded is raised by the
        /// Finish step of both the model machine and the reload machine.
        /// </summary>
        public static  event UnityAction modelLoadStarted;
        public static  event UnityAction modelLoadEnded;

        /// <summary>
        /// Backing field for instance. Awake overwrites it, so if two managers ever awake, the
        /// later one is what every caller of instance sees.
        /// </summary>
        private static LoadingManager _instance;

        /// <summary>
        /// Overwritten by the sceneLoaded handler added in Awake, together with loadSceneMode. The
        /// initial load's SceneReady step passes both to TriggerSceneReady, so they describe the
        /// most recently loaded scene at that moment.
        /// </summary>
        [SerializeField] public Scene           scene;
        [SerializeField] private AssetBundle      m_ThumbsComponentsAssetBundle;
        [SerializeField] private AssetBundle      m_ThumbsModelsAssetBundle;
        [SerializeField] private AssetBundle      m_ThumbsSceneryAssetBundle;
        [SerializeField] private AssetBundle      m_ThumbsWallpapersAssetBundle;
        /// <summary>
        /// Pending Resources.UnloadUnusedAssets operation of the model machine's Start step. Null
        /// means none has been started yet. It is set back to null once it finishes, so the next
        /// model load starts a fresh one.
        /// </summary>
        [SerializeField] private AsyncOperation                m_UnloadUnusedAssetsOperation;
        /// <summary>
        /// Shared by the initial, model and reload machines. Their BundleLoad steps replace it with
        /// a new request and attach OnModelAssetBundleLoaded. Their TriggerLoad steps wait on
        /// isDone before sending model events.
        /// </summary>
        [SerializeField] private AssetBundleCreateRequest        m_ModelAssetBundleCreateRequest;
        [SerializeField] private AssetBundleCreateRequest        m_SceneAssetBundleCreateRequest;
        [SerializeField] public  LoadSceneMode            loadSceneMode;
        /// <summary>
        /// Exposed through isInitialLoad; this class only stores it and never reads it in its own
        /// logic.
        /// </summary>
        [SerializeField] private bool                   m_IsInitialLoad;
        /// <summary>
        /// Set to true by ModelReady when it moves a machine to ModelPrepare. Apart from that, only
        /// the isModelReady setter changes it.
        /// </summary>
        [SerializeField] private bool                   m_IsModelReady;
        /// <summary>
        /// Current step of each machine. Change them through the properties rather than the fields,
        /// because only the setters zero the matching timer on entering Start.
        /// </summary>
        [SerializeField] private LoadingState           m_LoadingState = LoadingState.None;
        [SerializeField] private SceneLoadingState      m_SceneLoadingState = SceneLoadingState.None;
        [SerializeField] private ModelLoadingState      m_ModelLoadingState = ModelLoadingState.None;
        [SerializeField] private ReloadingState         m_ReloadingState = ReloadingState.None;
        /// <summary>
        /// Bundles of created avatars. OnModelAssetBundleLoaded and CreateModelAvatar add to it,
        /// and the unload methods prune it. A failed async load appends a null entry, which every
        /// unload loop skips.
        /// </summary>
        [SerializeField] private List<AssetBundle>      m_ModelAssetBundles = new List<AssetBundle>();
        [SerializeField] private AssetBundle      m_ShadersBundle;
        [SerializeField] private AssetBundle      m_WallpapersBundle;
        [SerializeField] private AssetBundle      m_WorkbenchBundle;
        /// <summary>
        /// Time.time of the latest LoadComponentBundle call; timeSinceComponentLoad is measured
        /// from it.
        /// </summary>
        [SerializeField] private float          m_ComponentLoadTime = 0.0f;
        /// <summary>
        /// Per-machine seconds since that machine entered Start. Each timer is zeroed only on
        /// entering Start and grows by Time.deltaTime every Update. A later step's "more than N
        /// seconds" check therefore measures time since Start, not since that step began. For
        /// example, after 3.5 seconds in scene Start, a 1-second check in ModelPrepare already
        /// holds.
        /// </summary>
        [SerializeField] private float          m_StateTime = 0.0f;
        [SerializeField] private float          m_SceneStateTime = 0.0f;
        [SerializeField] private float          m_ModelStateTime = 0.0f;
        [SerializeField] private float          m_ReloadingStateTime = 0.0f;
        /// <summary>
        /// Avatars registered by AddModel from the Create methods and LoadNetworkModel.
        /// UnloadUnusedModelBundles keeps only bundles these models reference, so an avatar left
        /// out of this list loses its bundle on the next prune.
        /// </summary>
        [SerializeField] private List<Model>           m_Models                    = new List<Model>();
        /// <summary>
        /// Selection read by the BundleLoad and TriggerLoad steps. The Select methods and Reload
        /// set it before starting a machine. The model id picks the bundle path, and the name is
        /// passed as arg2 to addModel and addModelFromRefDB.
        /// </summary>
        [SerializeField] private int            m_SelectedModelId;
        [SerializeField] private int            m_SelectedSceneId;
        [SerializeField] private string         m_SelectedModelName = string.Empty;
        [SerializeField] private string         m_SelectedSceneName = string.Empty;
        /// <summary>
        /// Set only by the Reload overloads. In the reload machine's TriggerLoad it takes
        /// precedence over the other two flags and sends selectModel with arg2 "true".
        /// </summary>
        [SerializeField] private bool           m_SelectedReferenceModel;
        /// <summary>
        /// When true, the bundle path comes from GetModelBundlePath; when false, from
        /// GetReferenceModelBundlePath. TriggerLoad also uses it to choose between selectModel by
        /// id and the reference-database add events.
        /// </summary>
        [SerializeField] private bool           m_SelectedUserModel;
        /// <summary>
        /// Chooses the workshop path (goToWorkbench, ClickStartMenuWorkshop) over the scene path
        /// (goToScene, ClickStartMenuCurrentScene) in every TriggerLoad branch.
        /// </summary>
        [SerializeField] private bool           m_SelectedWorkbench;

        /// <summary>
        /// Keyed by the exact type string passed in. The default comparer is case sensitive, so
        /// "Canopies" from LoadAllComponentBundles and "canopies" from OnJoinedRoom are separate
        /// keys that can point at the same loaded bundle.
        /// </summary>
        [SerializeField] private Dictionary<string, AssetBundle> m_ComponentAssetBundles =
            new Dictionary<string, AssetBundle>();

        #region Getters & Setters
        /// <summary>
        /// Falls back to FindObjectOfType when Awake has not run yet, or when the stored object was
        /// destroyed, because Unity's overloaded == treats destroyed objects as null. It still
        /// returns null if no LoadingManager exists in any loaded scene.
        /// </summary>
        public static LoadingManager instance
        {
            get
            {
                if (_instance == null) _instance = FindObjectOfType<LoadingManager>();
                return _instance;
            }
        }

        public AssetBundle thumbsComponentsAssetBundle
        {
            get => m_ThumbsComponentsAssetBundle;
            set => m_ThumbsComponentsAssetBundle = value;
        }

        public AssetBundle thumbsModelsAssetBundle
        {
            get => m_ThumbsModelsAssetBundle;
            set => m_ThumbsModelsAssetBundle = value;
        }

        public AssetBundle thumbsWallpapersAssetBundle
        {
            get => m_ThumbsWallpapersAssetBundle;
            set => m_ThumbsWallpapersAssetBundle = value;
        }

        /// <summary>
        /// Plain accessors. The machines read these only in BundleLoad and TriggerLoad, so changing
        /// them mid-load affects any step that has not run yet.
        /// </summary>
        public int selectedModelId
        {
            get => m_SelectedModelId;
            set => m_SelectedModelId = value;
        }

        public int selectedSceneId
        {
            get => m_SelectedSceneId;
            set => m_SelectedSceneId = value;
        }

        public string selectedModelName
        {
            get => m_SelectedModelName;
            set => m_SelectedModelName = value;
        }

        public string selectedSceneName
        {
            get => m_SelectedSceneName;
            set => m_SelectedSceneName = value;
        }

        public bool selectedUserModel
        {
            get => m_SelectedUserModel;
            set => m_SelectedUserModel = value;
        }

        public bool selectedReferenceModel
        {
            get => m_SelectedReferenceModel;
            set => m_SelectedReferenceModel = value;
        }

        public bool selectedWorkbench
        {
            get => m_SelectedWorkbench;
            set => m_SelectedWorkbench = value;
        }

        /// <summary>
        /// Stored state only; no step of the machines here branches on it.
        /// </summary>
        public bool isInitialLoad
        {
            get => m_IsInitialLoad;
            set => m_IsInitialLoad = value;
        }

        public bool isModelReady
        {
            get => m_IsModelReady;
            set => m_IsModelReady = value;
        }

        /// <summary>
        /// Registering a model protects its bundle from UnloadUnusedModelBundles. List.Add does not
        /// check for duplicates, so adding the same model twice stores it twice.
        /// </summary>
        public void AddModel(Model model)
        {
            m_Models.Add(model);
        }

        /// <summary>
        /// Removes only the first matching entry. Once a model is gone from the list, the next
        /// UnloadUnusedModelBundles unloads its bundle unless another listed model uses the same
        /// one.
        /// </summary>
        public void RemoveModel(Model model)
        {
            m_Models.Remove(model);
        }

        /// <summary>
        /// Completion callback attached to each async model bundle request; op is the request that
        /// finished. A failed load leaves assetBundle null, and that null is still appended.
        /// </summary>
        private void OnModelAssetBundleLoaded(AsyncOperation op)
        {
            var request                                     = op as AssetBundleCreateRequest;
            modelAssetBundles.Add(request.assetBundle);
        }

        public AssetBundleCreateRequest modelAssetBundleCreateRequest
        {
            get => m_ModelAssetBundleCreateRequest;
            set => m_ModelAssetBundleCreateRequest = value;
        }

        public AssetBundleCreateRequest sceneAssetBundleCreateRequest
        {
            get => m_SceneAssetBundleCreateRequest;
            set => m_SceneAssetBundleCreateRequest = value;
        }

        /// <summary>
        /// Setting the current value again is ignored, so re-entering Start while already in Start
        /// does not zero m_StateTime. Only Start has a side effect; every other case just stores
        /// the value, and the matching Update method acts on it on the next frame.
        /// </summary>
        public LoadingState loadingState
        {
            get => m_LoadingState;
            set
            {
                if (m_LoadingState != value)
                {
                    m_LoadingState = value;
                    switch (m_LoadingState)
                    {
                        case LoadingState.None:
                        {
                            break;
                        }
                        case LoadingState.Start:
                        {
                                m_StateTime = 0.0f;
                            break;
                        }
                        case LoadingState.BundleLoad:
                        {
                            break;
                        }
                        case LoadingState.BundleLoaded:
                        {
                            break;
                        }
                        case LoadingState.TriggerLoad:
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern as loadingState: only a real change to Start zeroes m_SceneStateTime.
        /// </summary>
        public SceneLoadingState sceneLoadingState
        {
            get => m_SceneLoadingState;
            set
            {
                if (m_SceneLoadingState != value)
                {
                    m_SceneLoadingState = value;
                    switch (m_SceneLoadingState)
                    {
                        case SceneLoadingState.None:
                        {
                            break;
                        }
                        case SceneLoadingState.Start:
                        {
                                m_SceneStateTime = 0.0f;
                            break;
                        }
                        case SceneLoadingState.ModelPrepare:
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Same pattern: only a real change to Start zeroes m_ModelStateTime. The Select methods
        /// rely on this to restart the model machine's timing.
        /// </summary>
        public ModelLoadingState modelLoadingState
        {
            get => m_ModelLoadingState;
            set
            {
                if (m_ModelLoadingState != value)
                {
                    m_ModelLoadingState = value;
                    switch (m_ModelLoadingState)
                    {
                        case ModelLoadingState.None:
                        {
                            break;
                        }
                        case ModelLoadingState.Start:
                        {
                                m_ModelStateTime = 0.0f;
                            break;
                        }
                        case ModelLoadingState.BundleLoad:
                        {
                            break;
                        }
                        case ModelLoadingState.BundleLoaded:
                        {
                            break;
                        }
                        case ModelLoadingState.TriggerLoad:
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Logs the old and new state on every real change, giving a console trace of the reload
        /// path. Only a change to Start zeroes m_ReloadingStateTime.
        /// </summary>
        public ReloadingState reloadingState
        {
            get => m_ReloadingState;
            set
            {
                if (m_ReloadingState != value)
                {
                    Debug.Log("Reload current state: " + m_ReloadingState);
                    Debug.Log("Reload new state: " + value);
                    m_ReloadingState = value;
                    switch (m_ReloadingState)
                    {
                        case ReloadingState.None:
                        {
                            break;
                        }
                        case ReloadingState.Start:
                        {
                                m_ReloadingStateTime = 0.0f;
                            break;
                        }
                        case ReloadingState.BundleLoad:
                        {
                            break;
                        }
                        case ReloadingState.BundleLoaded:
                        {
                            break;
                        }
                        case ReloadingState.TriggerLoad:
                        {
                            break;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The setter replaces the whole list, and later prunes work on the new list. Bundles held
        /// only by the old list stay loaded, since nothing here unloads them.
        /// </summary>
        public List<AssetBundle> modelAssetBundles
        {
            get => m_ModelAssetBundles;
            set => m_ModelAssetBundles = value;
        }

        public AssetBundle shadersBundle
        {
            get => m_ShadersBundle;
            set => m_ShadersBundle = value;
        }

        public AssetBundle wallpapersBundle
        {
            get => m_WallpapersBundle;
            set => m_WallpapersBundle = value;
        }

        public AssetBundle workbenchBundle
        {
            get => m_WorkbenchBundle;
            set => m_WorkbenchBundle = value;
        }

        public AssetBundle thumbsSceneryAssetBundle
        {
            get => m_ThumbsSceneryAssetBundle;
            set => m_ThumbsSceneryAssetBundle = value;
        }

        public float componentLoadTime
        {
            get => m_ComponentLoadTime;
            set => m_ComponentLoadTime = value;
        }

        /// <summary>
        /// Seconds since the latest LoadComponentBundle call. For example, when Time.time is 20 and
        /// the last call was at 7.5, this returns 12.5. Before any call it equals Time.time,
        /// because the field starts at 0.
        /// </summary>
        public float timeSinceComponentLoad => Time.time - m_ComponentLoadTime;

        #endregion

        /// <summary>
        /// Adopts a bundle already loaded under the name thumbs_scenery, whether loaded here or
        /// elsewhere, instead of loading it a second time. Unity refuses to load a bundle that is
        /// already loaded. Once the field is set, later calls do nothing.
        /// </summary>
        public void LoadSceneThumbsBundle()
        {
            if (!thumbsSceneryAssetBundle)
            {
                string bundleName = "thumbs_scenery";
                string bundleNameExt = bundleName.ToLower();

                // The path is built before the search but is used only when no loaded bundle
                // matches.
                string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);

                // NOTE: because of this, it will load any bundle with that name!
                // the name with extension is NOT unique
                var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var b in loadedBundles)
                {
                    if (b.name == bundleName)
                    {
                        thumbsSceneryAssetBundle = b;
                        return;
                    }
                }

                thumbsSceneryAssetBundle = AssetBundle.LoadFromFile(pathToLoad);
            }
        }

        /// <summary>
        /// Unloads only while the application is quitting, so scene changes keep the thumbnails
        /// loaded. Unload(true) also destroys any assets already loaded from the bundle.
        /// </summary>
        public void UnloadSceneThumbsBundle()
        {
            var applicationManager = ApplicationManager.instance;
            if (applicationManager.isQuitting && thumbsSceneryAssetBundle)
            {
                thumbsSceneryAssetBundle.Unload(true);
                thumbsSceneryAssetBundle = null;
            }
        }

        /// <summary>
        /// Same adopt-or-load pattern as the scenery thumbnails, for the wallpapers bundle. Once
        /// the field is set, later calls do nothing.
        /// </summary>
        public void LoadWallpapersBundle()
        {
            if (!wallpapersBundle)
            {
                string bundleName = "wallpapers";
                string bundleNameExt = bundleName.ToLower();

                string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);

                // NOTE: because of this, it will load any bundle with that name!
                // the name with extension is NOT unique
                var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var b in loadedBundles)
                {
                    if (b.name == bundleName)
                    {
                        wallpapersBundle = b;
                        return;
                    }
                }

                wallpapersBundle = AssetBundle.LoadFromFile(pathToLoad);
            }
        }

        /// <summary>
        /// Runs only while quitting, like the scenery thumbnails. Unload(false) releases the bundle
        /// but leaves objects already loaded from it alive.
        /// </summary>
        public void UnloadWallpapersBundle()
        {
            var applicationManager = ApplicationManager.instance;
            if (applicationManager.isQuitting && wallpapersBundle)
            {
                wallpapersBundle.Unload(false);
                wallpapersBundle = null;
            }
        }

        /// <summary>
        /// Maps a prefab path to its bundle file. It takes the file-name part, lowercases it,
        /// appends the extension from Util.GetBundleExtension, and places the result under
        /// StreamingAssets. For example, Prefabs/Models/HeliA becomes helia.&lt;ext&gt; in that
        /// folder.
        /// </summary>
        public string GetBundlePathFromPrefab(string prefabName)
        {
            string fileName         = Path.GetFileName(prefabName);
            string assetBundleExt = Util.GetBundleExtension();
            string bundleName     = fileName.ToLower() + "." + assetBundleExt;

            string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleName);

            return pathToLoad;
        }

        /// <summary>
        /// Compares the path's file name with each loaded bundle's name using plain case-sensitive
        /// string equality, so helia.x and HeliA.x do not match.
        /// </summary>
        public bool IsAssetBundleLoaded(string assetBundlePath)
        {
            // get the filename from the full path
            var trimmedPath = Path.GetFileName(assetBundlePath);

            // NOTE: because of this, it will load any bundle with that name!
            // the name with extension is NOT unique
            var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
            foreach (var bundle in loadedBundles)
            {
                // check of the loaded bundle name is the same as the one we want to load
                if (bundle.name == trimmedPath)
                {
                    return (true);
                }
            }

            return false;
        }

        /// <summary>
        /// Same lookup as IsAssetBundleLoaded, but returns the first matching bundle, or null when
        /// none is loaded under that file name.
        /// </summary>
        public AssetBundle GetLoadedBundle(string assetBundlePath)
        {
            // get the filename from the full path
            var trimmedPath = Path.GetFileName(assetBundlePath);

            // NOTE: because of this, it will load any bundle with that name!
            // the name with extension is NOT unique
            var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
            foreach (var bundle in loadedBundles)
            {
                // check of the loaded bundle name is the same as the one we want to load
                if (bundle.name == trimmedPath)
                {
                    return (bundle);
                }
            }

            return null;
        }

        /// <summary>
        /// Returns an already loaded bundle with the same file name, or otherwise loads it
        /// synchronously. On a load failure or a thrown exception it logs and returns null. The
        /// Create methods call it only after a File.Exists check.
        /// </summary>
        public AssetBundle LoadAssetBundle(string assetBundlePath)
        {
            try
            {
                if (modelAssetBundleCreateRequest != null)
                {
                    while (!modelAssetBundleCreateRequest.isDone)
                    {
                        
                    } 
                }

                // get the filename from the full path
                var trimmedPath = Path.GetFileName(assetBundlePath);

                // NOTE: because of this, it will load any bundle with that name!
                // the name with extension is NOT unique
                var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var bundle in loadedBundles)
                {
                    // check of the loaded bundle name is the same as the one we want to load
                    if (bundle.name == trimmedPath)
                    {
                        return (bundle);
                    }
                }

                // load the bundle
                var assetBundle = AssetBundle.LoadFromFile(assetBundlePath);
                // LoadFromFile returns null instead of throwing for a missing or unreadable file,
                // so that case is logged here and passed back to the caller as null.
                if (assetBundle == null)
                {   
                    Debug.Log("Bundle null. Path: " + assetBundlePath);
                }

                return assetBundle;
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }


            return null;
        }


        /// <summary>
        /// Starts a background load without checking whether the bundle is already loaded. Callers
        /// attach completed and poll isDone. If the bundle is already loaded, the request finishes
        /// with a null assetBundle.
        /// </summary>
        public AssetBundleCreateRequest LoadAssetBundleAsync(string assetBundlePath)
        {
            return AssetBundle.LoadFromFileAsync(assetBundlePath);
        }


        /// <summary>
        /// Unloads the first loaded bundle whose name equals the path's file name, keeping objects
        /// already loaded from it. It does not remove that bundle from m_ModelAssetBundles or any
        /// other field here, so those may keep a reference to an unloaded bundle.
        /// </summary>
        public void UnloadAssetBundle(string assetBundlePath)
        {
            // get the filename from the full path
            var trimmedPath = Path.GetFileName(assetBundlePath);

            // NOTE: because of this, it will load any bundle with that name!
            // the name with extension is NOT unique
            var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
            foreach (var bundle in loadedBundles)
            {
                // check of the loaded bundle name is the same as the one we want to load
                if (bundle.name == trimmedPath)
                {
                    bundle.Unload(false);
                    return;
                }
            }
        }

        /// <summary>
        /// Same adopt-or-load pattern for the workbench bundle. Once workbenchBundle is set, the
        /// call does nothing.
        /// </summary>
        public void LoadWorkbenchBundle()
        {
            if (!workbenchBundle)
            {
                string bundleName = "workbench";
                string bundleNameExt = bundleName.ToLower();
                
                string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);

                var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var b in loadedBundles)
                {
                    if (b.name == bundleName)
                    {
                        workbenchBundle = b;
                        return;
                    }
                }

                workbenchBundle = AssetBundle.LoadFromFile(pathToLoad);
            }
        }

        /// <summary>
        /// Unlike the thumbnail and wallpaper unloaders, this runs whenever a bundle is held, not
        /// only when quitting. Unload(false) leaves objects already loaded from it in place.
        /// </summary>
        public void UnloadWorkbenchBundle()
        {
            if (workbenchBundle)
            {
                workbenchBundle.Unload(false);
                workbenchBundle = null;
            }
        }
        
        
        /// <summary>
        /// Shared start signal for every Select and Reload path, raised before those methods change
        /// any selection field.
        /// </summary>
        public void TriggerModelLoadStart()
        {
            if (modelLoadStarted != null)
                modelLoadStarted.Invoke();
        }

        public void ModelLoading(int val)
        {
        }

        /// <summary>
        /// Handler for ApplicationManager.modelReady. It acts only when the scene-loading value in
        /// weldetroState is 0 and the scene is ready. It then jumps the active machine to
        /// ModelPrepare, skipping any remaining wait; for example, it can leave ModelLoading before
        /// the 10 seconds pass. The model machine is checked first, and the reload machine moves
        /// only when the model machine is idle. The initial load machine is never moved here.
        /// </summary>
        public void ModelReady(int val)
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                if (applicationManager.weldetroState.isSceneLoading == 0 && applicationManager.isSceneReady)
                {
                    if (modelLoadingState != ModelLoadingState.None)
                    {
                        modelLoadingState = LoadingManager.ModelLoadingState.ModelPrepare;
                        isModelReady      = true;
                    }
                    else if (reloadingState != ReloadingState.None)
                    {
                        reloadingState = ReloadingState.ModelPrepare;
                        isModelReady   = true;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Handler for ApplicationManager.sceneReady. Matching is on the lowercased name, so a
        /// scene named Workbench_Main qualifies. Any other scene, or one with an empty name, leaves
        /// the component bundles as they are.
        /// </summary>
        public void SceneReady(Scene s, LoadSceneMode l)
        {
            try
            {
                // workshop scene
                if (!string.IsNullOrEmpty(s.name) && s.name.ToLower().Contains("workbench"))
                {
                    // load all the component bundles to make all the unity components searchable
                    LoadAllComponentBundles();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        
        /// <summary>
        /// Registers the instance, keeps it across scene loads, subscribes to
        /// ApplicationManager's static model and scene callbacks and keeps the scene last loaded.
        /// </summary>
        public void Awake()
        {
            try
            {
                // Stored here so the instance getter does not have to search the scene.
                _instance = this;
                DontDestroyOnLoad(this);
                // Static subscriptions on ApplicationManager. Every Awake adds one more handler
                // for each event, and ModelReady and SceneReady run once per subscription.
                ApplicationManager.modelLoading += ModelLoading;
                ApplicationManager.modelReady   += ModelReady;
                ApplicationManager.sceneReady   += SceneReady;
                // The initial load announces the scene last loaded.
                SceneManager.sceneLoaded += (s, l) => { scene = s; loadSceneMode = l; };
            }
            catch (Exception e )
            {
                Debug.Log(e.ToString());
            }
        }

        /// <summary>
        /// Releases bundles when the manager is destroyed. Wallpapers are unloaded only if the app
        /// is quitting, component bundles keep their loaded objects, and model bundles are unloaded
        /// with true, which destroys objects loaded from them.
        /// </summary>
        void OnDestroy()
        {
            UnloadWallpapersBundle();
            UnloadAllComponentBundles();
            UnloadAllModelBundles(true);
        }

        /// <summary>
        /// Odin Inspector's Button attribute draws an inspector button that calls this method by
        /// hand. Unload(true) destroys shader assets already loaded from the bundle.
        /// </summary>
        [Button]
        public void UnloadShadersBundle()
        {
            if (shadersBundle)
            {
                shadersBundle.Unload(true);
                shadersBundle = null;
            }
        }

        /// <summary>
        /// Has no early exit when shadersBundle is already set. The loaded-bundle search then finds
        /// that same bundle by name and reassigns it, so repeated calls, including inspector
        /// clicks, do not load it twice. Exceptions are logged and leave the field unchanged.
        /// </summary>
        [Button]
        public void LoadShadersBundle()
        {
            try
            {

                string bundleName = "shaders";
                string bundleNameExt = bundleName.ToLower();

                string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);

                // NOTE: because of this, it will load any bundle with that name!
                // the name with extension is NOT unique
                var loadedBundles              = AssetBundle.GetAllLoadedAssetBundles();
                foreach (var b in loadedBundles)
                {
                    if (b.name == bundleName)
                    {
                        shadersBundle = b;
                        return;
                    }
                }

                // load the bundle
                shadersBundle = AssetBundle.LoadFromFile(pathToLoad);
                
                
            }
            catch (Exception e)
            {
                Debug.Log(e.ToString());
            }

        }

        /// <summary>
        /// Unity calls Start after Awake and before the first Update, so shaders are requested
        /// before any machine step runs.
        /// </summary>
        void Start()
        {

            LoadShadersBundle();
        }

        /// <summary>
        /// Steps every machine once per frame in a fixed order, then advances all four timers.
        /// While ApplicationManager is missing or quitting, neither the machines nor the timers
        /// move, so a wait resumes where it stopped.
        /// </summary>
        void Update()
        {
            var applicationManager = ApplicationManager.instance;
            if (applicationManager && !applicationManager.isQuitting)
            {
                UpdateLoadState();
                UpdateModelLoadState();
                UpdateSceneLoadState();
                UpdateReloadState();
                // Timers advance after the machines run. On the frame a machine enters Start, its
                // timer is zeroed and then gains that frame's deltaTime. A following step that
                // checks "more than 1 second" therefore counts from the frame Start was set.
                m_StateTime             += Time.deltaTime;
                m_SceneStateTime        += Time.deltaTime;
                m_ModelStateTime        += Time.deltaTime;
                m_ReloadingStateTime    += Time.deltaTime;
            }
        }

        /// <summary>
        /// Scene machine. Each call handles the current step once and may set the next one, which
        /// first runs on the following frame. Any exception is logged and leaves the state
        /// unchanged, so the same step retries on the next frame.
        /// </summary>
        private void UpdateSceneLoadState()
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                switch (sceneLoadingState)
                {
                    case SceneLoadingState.None:
                    {
                        break;
                    }
                    case SceneLoadingState.Start:
                    {
                        if (sceneLoadStarted != null)
                            sceneLoadStarted.Invoke();

                        // Waits until all three hold: more than 3 seconds since Start,
                        // ApplicationManager reports no scene loading, and the active scene has
                        // run for more than 1 second. For example, at 3.2 seconds with the level
                        // loaded 0.5 seconds ago, it keeps waiting.
                        if (m_SceneStateTime > 3.0f && applicationManager.isSceneLoading == false && Time.timeSinceLevelLoad > 1.0f)
                        {
                            sceneLoadingState = LoadingManager.SceneLoadingState.ModelPrepare;
                        }
                        break;
                    }
                    case SceneLoadingState.ModelPrepare:
                    { 
                        // The timer is not reset between steps, so after Start's 3-second wait the
                        // 1-second part already holds. The step effectively waits only on the
                        // other two conditions.
                        if (m_SceneStateTime > 1.0f && applicationManager.isSceneLoading == false && Time.timeSinceLevelLoad > 1.0f)
                        {
                            // Only workbench and flight get a setModelState event. Other
                            // application states skip it but still move on to ModelReset.
                            if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                                applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                            {
                                PluginEvent pluginEvent = new PluginEvent();
                                // arg1 carries the integer value of the target model state as a
                                // decimal string: the flight state when flying, the workbench
                                // state otherwise.
                                string arg1 = (applicationManager.applicationState ==
                                               ApplicationState.WELDETRO_STATE_FLIGHT
                                    ? (int)Model.ModelStates.MODEL_STATE_FLIGHT
                                    : (int)Model.ModelStates.MODEL_STATE_WORKBENCH).ToString();
                                pluginEvent.arg1               = arg1;
                                applicationManager.SendPluginEvent("setModelState", pluginEvent);                       
                            }

                            sceneLoadingState = LoadingManager.SceneLoadingState.ModelReset;
                        }

                        break;
                    }
                    case SceneLoadingState.ModelReset:
                    {
                        // Same guard as ModelPrepare. This step resets the model and sends
                        // showModel, and UiReady then waits until timeSinceReset reaches 3
                        // seconds.
                        if (m_SceneStateTime > 1.0f && applicationManager.isSceneLoading == false && Time.timeSinceLevelLoad > 1.0f)
                        { 
                            applicationManager.ResetModel();
                            applicationManager.SendPluginEvent("showModel", new PluginEvent());                       
                            sceneLoadingState = LoadingManager.SceneLoadingState.UiReady;
                        }
                        break;
                    }
                    case SceneLoadingState.UiReady:
                    {
                        try
                        {
                            // when we have been showing for 1 sec
                            if (m_SceneStateTime > 1.0f)
                            {
                                // if model is resytem
                                if (applicationManager.modelController.timeSinceReset < 3.0f)
                                {
                                    return;
                                }

                                // In flight and workbench, the model must report the matching
                                // model state and its normal sub-state before the UI is released.
                                // Any other application state skips these checks and proceeds once
                                // the reset has aged 3 seconds.
                                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                {
                                    if (applicationManager.modelController.modelState != Model.ModelStates.MODEL_STATE_FLIGHT)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelFlightState !=
                                        Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }
                                else if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                {
                                    if (applicationManager.modelController.modelState !=
                                        Model.ModelStates.MODEL_STATE_WORKBENCH)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelWorkbenchState !=
                                        Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }

                                // TriggerUiReady runs only once, because the step moves to Finish
                                // in the same call.
                                applicationManager.TriggerUiReady();


                                sceneLoadingState = LoadingManager.SceneLoadingState.Finish;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        
                        break;
                    }
                    case SceneLoadingState.Finish:
                    {
                        try
                        {
                            // GCSettings.LatencyMode is process-wide. Whichever machine finishes
                            // last decides the mode for the whole app, low latency in flight and
                            // interactive elsewhere.
                            if (applicationManager.applicationState == WeldetroTypes.ApplicationState
                                .WELDETRO_STATE_FLIGHT)
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode
                                        .LowLatency; //for higher performance, applied for flight, but mem issue
                            }
                            else
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode.Interactive;
                            }

                            // A full collection right after the load, so garbage from loading is
                            // reclaimed now rather than during later play.
                            GC.Collect();

                            // Quality setup has its own try block, so a failure there still lets
                            // the machine reach None and raise sceneLoadEnded.
                            try
                            {
                                applicationManager.SetupGlobalShaderLOD();
                                applicationManager.SetupShadowQuality();
                            }
                            catch (Exception e)
                            {
                                Debug.LogException(e);
                            }

                            // The state becomes None before the event is raised. A handler that
                            // starts another scene load therefore moves from idle to Start and
                            // gets a fresh timer.
                            sceneLoadingState = LoadingManager.SceneLoadingState.None;

                            if (sceneLoadEnded != null)
                                sceneLoadEnded.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Reload machine. It tears down the current model bundles, reloads the scene while the new
        /// model bundle loads, then reselects and settles the model. Any exception is logged and
        /// the same step retries next frame.
        /// </summary>
        private void UpdateReloadState()
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                if (!applicationManager)
                    return;
                switch (reloadingState)
                {
                    case ReloadingState.None:
                    {
                        break;
                    }
                    case ReloadingState.Start:
                    {
                        // The loading screen comes first. Then bundles of models no longer in
                        // m_Models are pruned, and the current avatar's own bundle is unloaded as
                        // well, so the model comes back from the fresh async load below.
                        UIManager ui = UIManager.instance;
                        ui.ShowLoadingScreen();
                        UnloadUnusedModelBundles();
                        ModelController modelController     = applicationManager.modelController;
                        Model           model               = modelController.modelAvatar;
                        if (model)
                        {
                            // UnloadModelBundle unloads with true, so objects loaded from the
                            // avatar's bundle are destroyed too.
                            UnloadModelBundle(model);
                        }

                        reloadingState = ReloadingState.BundleLoad;
                        break;
                    }
                    case ReloadingState.BundleLoad:
                    {
                        // User models resolve through GetModelBundlePath and reference models
                        // through GetReferenceModelBundlePath. Both produce a lowercased file name
                        // with the bundle extension under StreamingAssets.
                        string modelBundlePath = string.Empty;
                        if (selectedUserModel == true)
                        {
                            modelBundlePath = GetModelBundlePath(selectedModelId);
                        }
                        else
                        {
                            modelBundlePath = GetReferenceModelBundlePath(selectedModelId);
                        }

                        // The request is only started here. The scene load in the next step runs
                        // alongside it, and TriggerLoad waits on isDone before sending model
                        // events.
                        modelAssetBundleCreateRequest = LoadAssetBundleAsync(modelBundlePath);
                        modelAssetBundleCreateRequest.completed +=
                            OnModelAssetBundleLoaded;
                        
                        reloadingState = ReloadingState.SceneLoad;
                        break;
                    }
                    case ReloadingState.SceneLoad:
                    {
                        // The workbench reloads its own scene. Every other application state loads
                        // scenery by selectedSceneName, under selectedSceneId.
                        switch (applicationManager.applicationState)
                        {
                            case ApplicationState.WELDETRO_STATE_WORK_BENCH:
                                applicationManager.LoadWorkbenchScene();
                                break;
                            default:
                                // The scenery manager receives selectedSceneId before the load by
                                // name is started.
                                SceneryManager sceneryManager = SceneryManager.instance;
                                sceneryManager.sceneId = selectedSceneId;
                                sceneryManager.LoadSceneryByNameAsync(selectedSceneName);
                                break;
                        }
                        
                        // SceneLoading does the waiting; this step only starts the load and moves
                        // on.
                        reloadingState = ReloadingState.SceneLoading;
                        break;
                    }
                    case ReloadingState.SceneLoading:
                    {
                        //if at least the state time is 3 sec
                        if (m_ReloadingStateTime > 3.0f && applicationManager.isSceneLoading == false && Time.timeSinceLevelLoad > 1.0f)
                        {
                            // The timer counts from Start, so frames spent in the earlier reload
                            // steps count toward the 3 seconds.
                            reloadingState = ReloadingState.SceneReady;
                        }

                        break;
                    }
                    case ReloadingState.SceneReady:
                    {   
                        // SceneReady passes straight through to TriggerLoad on the next frame.
                        reloadingState = ReloadingState.TriggerLoad;
                        break;
                    }
                    case ReloadingState.TriggerLoad:
                    {
                        
                        
                        // Nothing is sent until the async model bundle load has finished. A null
                        // request, meaning none was started, does not block.
                        if (modelAssetBundleCreateRequest != null) {
                            if (!modelAssetBundleCreateRequest.isDone)
                            {
                                Debug.Log("model asset bundle load complete");
                                return;
                            }
                        }                       
                        
                        // With the values Reload sets, bReferenceModel true takes this branch.
                        // Otherwise selectedUserModel is true, and selectedWorkbench chooses
                        // between the last two branches. arg2 is "true" here and "false" in the
                        // final branch.
                        if (selectedReferenceModel == true)
                        {
                            if (applicationManager)
                            {
                                PluginEvent pluginEvent = new PluginEvent();
                                pluginEvent.arg1 = selectedModelId.ToString();
                                pluginEvent.arg2 = "true";
                                applicationManager.SendPluginEvent("selectModel", pluginEvent);
                            }
                        }
                        else if (selectedUserModel == false)
                        {
                            // For a reference model bound for the workshop: from the start menu,
                            // the model is added by id and name and the workshop button is
                            // clicked. In-app, flight first sends goToWorkbench, and addModel is
                            // sent only when selectedModelData exists.
                            if (selectedWorkbench == true)
                            {
                                UIManager ui = UIManager.instance;
                                if (ui.isStartMenu)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    pluginEvent.arg2 = selectedModelName;
                                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                                    applicationManager.ClickStartMenuWorkshop();
                                }
                                else
                                {
                                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                                    }

                                    ModelSetupData modelSetupData =
                                        applicationManager.selectedModelData;
                                    if (modelSetupData)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        pluginEvent.arg2 = selectedModelName;
                                        applicationManager.SendPluginEvent("addModel", pluginEvent);
                                    }
                                }
                            }
                            else
                            {
                                // Scene counterpart of the workshop branch above: the start menu
                                // clicks the current scene, and in-app the workbench first sends
                                // goToScene.
                                UIManager ui = UIManager.instance;
                                if (ui.isStartMenu)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    pluginEvent.arg2 = selectedModelName;
                                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                                    applicationManager.ClickStartMenuCurrentScene();
                                }
                                else
                                {
                                    if (applicationManager.applicationState ==
                                        ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToScene", pluginEvent);
                                    }

                                    ModelSetupData modelSetupData =
                                        applicationManager.selectedModelData;
                                    if (modelSetupData)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        pluginEvent.arg2 = selectedModelName;
                                        applicationManager.SendPluginEvent("addModel", pluginEvent);
                                    }
                                }
                            }
                        }
                        else if (selectedWorkbench == true)
                        {
                            UIManager ui = UIManager.instance;
                            if (ui)
                            {
                                if (ui.isStartMenu)
                                {
                                    // The value written under model_id comes from
                                    // ApplicationManager.selectedModelId, not from this manager's
                                    // selectedModelId, so the two must agree before the workshop
                                    // is opened.
                                    String str_query = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                                    applicationManager.ExecuteQuery(str_query);
                                    applicationManager.ClickStartMenuWorkshop();
                                }
                                else
                                {
                                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                                    }

                                    if (applicationManager)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        applicationManager.SendPluginEvent("selectModel", pluginEvent);
                                    }
                                }
                            }
                        }
                        else
                        {
                            UIManager ui = UIManager.instance;
                            if (ui.isStartMenu)
                            {
                                String str_query = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                                applicationManager.ExecuteQuery(str_query);
                                applicationManager.ClickStartMenuCurrentScene();
                            }
                            else
                            {
                                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    applicationManager.SendPluginEvent("goToScene", pluginEvent);
                                }

                                if (applicationManager)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    pluginEvent.arg2 = "false";
                                    applicationManager.SendPluginEvent("selectModel", pluginEvent);
                                }
                            }
                        }

                        // ModelLoading is entered whichever branch ran, including when a branch
                        // sent nothing because selectedModelData was null.
                        reloadingState = ReloadingState.ModelLoading;

                        break;
                    }
                    case ReloadingState.ModelLoading:
                    {
                        // Gives the load at least 10 seconds from Start before polling
                        // isModelLoading. ModelReady can skip this wait by moving the state
                        // straight to ModelPrepare.
                        if (m_ReloadingStateTime > 10.0f)
                        {
                            if (applicationManager.isModelLoading)
                            {
                                return;
                            }
                            reloadingState = ReloadingState.ModelPrepare;
                        }

                        break;
                    }
                    case ReloadingState.ModelPrepare:
                    {
                        // Waits for the load to finish and for the controller to leave
                        // MODEL_STATE_NONE before any model state is set.
                        if (applicationManager.isModelLoading)
                        {
                            return;
                        }

                        if (applicationManager.modelController.modelState == Model.ModelStates.MODEL_STATE_NONE)
                        {
                            return;
                        }

                        // Workbench and flight set the model state, reset the model and show it.
                        // Playback skips those and goes straight to UiReady. Any other application
                        // state stays in ModelPrepare.
                        if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                            applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            PluginEvent pluginEvent = new PluginEvent();
                            string arg1 = (applicationManager.applicationState ==
                                           ApplicationState.WELDETRO_STATE_FLIGHT
                                ? (int)Model.ModelStates.MODEL_STATE_FLIGHT
                                : (int)Model.ModelStates.MODEL_STATE_WORKBENCH).ToString();
                            pluginEvent.arg1               = arg1;
                            applicationManager.SendPluginEvent("setModelState", pluginEvent);

                            applicationManager.ResetModel();
                            applicationManager.SendPluginEvent("showModel", new PluginEvent());

                            reloadingState = ReloadingState.UiReady;
                        }
                        else if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_PLAYBACK)
                        {
                            reloadingState = ReloadingState.UiReady;
                        }

                        break;
                    }
                    case ReloadingState.UiReady:
                    {
                        try
                        {
                            // when we have been showing for 1 sec
                            if (m_ReloadingStateTime > 1.0f)
                            {
                                // if model is resytem
                                if (applicationManager.modelController.timeSinceReset < 3.0f)
                                {
                                    // The return leaves UpdateReloadState for this frame, so the
                                    // whole UiReady check runs again next frame.
                                    return;
                                }

                                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                {
                                    if (applicationManager.modelController.modelState != Model.ModelStates.MODEL_STATE_FLIGHT)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelFlightState !=
                                        Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }
                                else if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                {
                                    if (applicationManager.modelController.modelState !=
                                        Model.ModelStates.MODEL_STATE_WORKBENCH)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelWorkbenchState !=
                                        Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }

                                // After the UI is released, reloadComplete is sent. Volume is then
                                // set up on the avatar and on every active AmbientSound found,
                                // which includes sounds in the newly loaded scene.
                                applicationManager.TriggerUiReady();

                                applicationManager.SendPluginEvent("reloadComplete", new PluginEvent());

                                ModelController modelController = applicationManager.modelController;
                                if (modelController)
                                {
                                    Model model = modelController.modelAvatar;
                                    if (model)
                                    {
                                        model.SetupVolume();
                                    }
                                }

                                AmbientSound[] ambientSounds = UnityEngine.Object.FindObjectsOfType<AmbientSound>();
                                foreach (AmbientSound ambientSound in ambientSounds)
                                {
                                    ambientSound.SetupVolume();
                                }


                                reloadingState = ReloadingState.Finish;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        
                        break;
                    }
                    // Same GC handling as the other Finish steps. A reload ends with
                    // modelLoadEnded, not sceneLoadEnded, even though a scene was reloaded.
                    case ReloadingState.Finish:
                    {
                        try
                        {
                            if (applicationManager.applicationState == WeldetroTypes.ApplicationState
                                .WELDETRO_STATE_FLIGHT)
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode
                                        .LowLatency; //for higher performance, applied for flight, but mem issue
                            }
                            else
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode.Interactive;
                            }

                            GC.Collect();
                            
                            // None is set before the event, so a handler can call Reload again:
                            // its reloadingState check will see an idle machine.
                            reloadingState = ReloadingState.None;

                            if (modelLoadEnded != null)
                                modelLoadEnded.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }


        /// <summary>
        /// Model machine, used when a model changes without a scene reload. Any exception is logged
        /// and the same step retries next frame.
        /// </summary>
        private void UpdateModelLoadState()
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                if (!applicationManager)
                    return;
                switch (modelLoadingState)
                {
                    case ModelLoadingState.None:
                    {
                        break;
                    }
                    case ModelLoadingState.Start:
                    {
                        UIManager ui = UIManager.instance;
                        // ShowLoadingScreen is called on every frame spent in Start, not only the
                        // first one.
                        ui.ShowLoadingScreen();

                        // unload the current assets in memory before replacing the model situation
                        if (m_UnloadUnusedAssetsOperation == null)
                        {
                            m_UnloadUnusedAssetsOperation = Resources.UnloadUnusedAssets();
                        }
                        else
                        {
                            // Runs on every waiting frame, not just once. Each run rebuilds the
                            // keep-list from m_Models.
                            UnloadUnusedModelBundles();
                            if (m_UnloadUnusedAssetsOperation.isDone)
                            {
                                m_UnloadUnusedAssetsOperation = null;
                                modelLoadingState = ModelLoadingState.BundleLoad;
                            }
                        }

                        break;
                    }
                    case ModelLoadingState.BundleLoad:
                    {
                        string modelBundlePath = string.Empty;
                        if (selectedUserModel == true)
                        {
                            modelBundlePath = GetModelBundlePath(selectedModelId);
                        }
                        else
                        {
                            modelBundlePath = GetReferenceModelBundlePath(selectedModelId);
                        }


                        // Same async start as the reload machine. The completion handler adds the
                        // new bundle to m_ModelAssetBundles.
                        modelAssetBundleCreateRequest = LoadAssetBundleAsync(modelBundlePath);
                        modelAssetBundleCreateRequest.completed +=
                            OnModelAssetBundleLoaded;
                        

                        modelLoadingState = ModelLoadingState.TriggerLoad;
                        break;
                    }
                    case ModelLoadingState.TriggerLoad:
                    {
                        // Blocks TriggerLoad until the async bundle load completes; a null request
                        // does not block.
                        if (modelAssetBundleCreateRequest != null) {
                            if (!modelAssetBundleCreateRequest.isDone)
                            {
                                Debug.Log("model asset bundle load complete");
                                return;
                            }
                        }   

                        // Reference models, where selectedUserModel is false, go through
                        // addModelFromRefDB at the start menu or addModel in-app. User models are
                        // selected by id. Unlike the reload path, the user-model selectModel here
                        // sends no arg2.
                        if (selectedUserModel == false)
                        {
                            if (selectedWorkbench == true)
                            {
                                UIManager ui = UIManager.instance;
                                if (ui.isStartMenu)
                                {
                                    //calls addModelFromRefDB with parameters selectedModelId saying modelId of ref database
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    pluginEvent.arg2 = selectedModelName;
                                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                                    applicationManager.ClickStartMenuWorkshop();
                                }
                                else
                                {
                                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                                    }

                                    ModelSetupData modelSetupData =
                                        applicationManager.selectedModelData;
                                    if (modelSetupData)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        pluginEvent.arg2 = selectedModelName;
                                        applicationManager.SendPluginEvent("addModel", pluginEvent);
                                    }
                                }
                            }
                            else
                            {
                                UIManager ui = UIManager.instance;
                                if (ui.isStartMenu)
                                {
                                    //calls addModelFromRefDB with parameters selectedModelId saying modelId of ref database
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    pluginEvent.arg2 = selectedModelName;
                                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                                    applicationManager.ClickStartMenuCurrentScene();
                                }
                                else
                                {
                                    if (applicationManager.applicationState ==
                                        ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToScene", pluginEvent);
                                    }

                                    ModelSetupData modelSetupData =
                                        applicationManager.selectedModelData;
                                    if (modelSetupData)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        pluginEvent.arg2 = selectedModelName;
                                        applicationManager.SendPluginEvent("addModel", pluginEvent);
                                    }
                                }
                            }
                        }
                        else if (selectedWorkbench == true)
                        {
                            UIManager ui = UIManager.instance;
                            if (ui)
                            {
                                if (ui.isStartMenu)
                                {
                                    // As in the reload machine, the stored value comes from
                                    // ApplicationManager.selectedModelId, not this manager's
                                    // field.
                                    String str_query                  = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                                    applicationManager.ExecuteQuery(str_query);
                                    applicationManager.ClickStartMenuWorkshop();
                                }
                                else
                                {
                                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                                    }

                                    if (applicationManager)
                                    {
                                        PluginEvent pluginEvent = new PluginEvent();
                                        pluginEvent.arg1 = selectedModelId.ToString();
                                        applicationManager.SendPluginEvent("selectModel", pluginEvent);
                                    }
                                }
                            }
                        }
                        else
                        {
                            UIManager ui = UIManager.instance;
                            if (ui.isStartMenu)
                            {
                                String str_query = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                                applicationManager.ExecuteQuery(str_query);
                                applicationManager.ClickStartMenuCurrentScene();
                            }
                            else
                            {
                                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    applicationManager.SendPluginEvent("goToScene", pluginEvent);
                                }

                                if (applicationManager)
                                {
                                    PluginEvent pluginEvent = new PluginEvent();
                                    pluginEvent.arg1 = selectedModelId.ToString();
                                    applicationManager.SendPluginEvent("selectModel", pluginEvent);
                                }
                            }
                        }

                        // Entered after any branch, even one that sent nothing because
                        // selectedModelData was null.
                        modelLoadingState = ModelLoadingState.ModelLoading;
                        break;
                    }
                    case ModelLoadingState.ModelLoading:
                    {
                        // At least 10 seconds from Start before polling isModelLoading. ModelReady
                        // may jump past this straight to ModelPrepare.
                        if (m_ModelStateTime > 10.0f)
                        {
                            if (applicationManager.isModelLoading)
                            {
                                return;
                            }

                            modelLoadingState = ModelLoadingState.ModelPrepare;
                        }

                        break;
                    }
                    case ModelLoadingState.ModelPrepare:
                    {
                        if (applicationManager.isModelLoading)
                        {
                            return;
                        }

                        if (applicationManager.modelController.modelState == Model.ModelStates.MODEL_STATE_NONE)
                        {
                            return;
                        }

                        // Unlike the reload machine, playback and other application states have no
                        // way out of this step, so the machine stays in ModelPrepare for them.
                        if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                            applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            PluginEvent pluginEvent = new PluginEvent();
                            string arg1 = (applicationManager.applicationState ==
                                           ApplicationState.WELDETRO_STATE_FLIGHT
                                ? (int)Model.ModelStates.MODEL_STATE_FLIGHT
                                : (int)Model.ModelStates.MODEL_STATE_WORKBENCH).ToString();
                            pluginEvent.arg1               = arg1;
                            applicationManager.SendPluginEvent("setModelState", pluginEvent);

                            applicationManager.ResetModel();
                            applicationManager.SendPluginEvent("showModel", new PluginEvent());

                            modelLoadingState = ModelLoadingState.UiReady;
                        }

                        break;
                    }
                    case ModelLoadingState.UiReady:
                    {
                        try
                        {
                            // when we have been showing for 1 sec
                            if (m_ModelStateTime > 1.0f)
                            {
                                // if model is resytem
                                if (applicationManager.modelController.timeSinceReset < 3.0f)
                                {
                                    return;
                                }

                                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                                {
                                    if (applicationManager.modelController.modelState !=
                                        Model.ModelStates.MODEL_STATE_FLIGHT)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelFlightState !=
                                        Model.ModelFlightStates.MODEL_FLIGHT_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }
                                else if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                                {
                                    if (applicationManager.modelController.modelState !=
                                        Model.ModelStates.MODEL_STATE_WORKBENCH)
                                    {
                                        return;
                                    }

                                    if (applicationManager.modelController.modelWorkbenchState !=
                                        Model.ModelWorkbenchStates.MODEL_WORKBENCH_STATE_NORMAL)
                                    {
                                        return;
                                    }
                                }

                                applicationManager.TriggerUiReady();
                                modelLoadingState = ModelLoadingState.Finish;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }                        
                        break;

                    }
                    case ModelLoadingState.Finish:
                    {
                        try
                        {
                            if (applicationManager.applicationState == WeldetroTypes.ApplicationState
                                .WELDETRO_STATE_FLIGHT)
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode
                                        .LowLatency; //for higher performance, applied for flight, but mem issue
                            }
                            else
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode.Interactive;
                            }

                            GC.Collect();

                            // None is set before modelLoadEnded, so a handler can immediately
                            // start another model load from idle.
                            modelLoadingState = ModelLoadingState.None;

                            if (modelLoadEnded != null)
                                modelLoadEnded.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Bundle path for the database's current model resource. For example, a resource
        /// Models/HeliA gives helia.&lt;ext&gt; under StreamingAssets. The initial load uses this
        /// overload.
        /// </summary>
        private string GetModelBundlePath()
        {
            var applicationManager = ApplicationManager.instance;

            var databaseManager = DatabaseManager.instance;
            var modelResource = databaseManager.GetCurrentModelResource();
                var filename = Path.GetFileName(modelResource);
                var assetBundleExt = Util.GetBundleExtension();
                var bundleName = filename.ToLower() + "." + assetBundleExt;
                var pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleName);

            return (pathToLoad);
        }
        
        /// <summary>
        /// Same mapping for a given model id. The reload and model machines use it for user models.
        /// </summary>
        private string GetModelBundlePath(int modelConfigId)
        {
            var applicationManager = ApplicationManager.instance;

            var databaseManager = DatabaseManager.instance;
            var modelResource = databaseManager.GetModelResource(modelConfigId);
                var filename = Path.GetFileName(modelResource);
                var assetBundleExt = Util.GetBundleExtension();
                var bundleName = filename.ToLower() + "." + assetBundleExt;
                var pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleName);

            return (pathToLoad);
        }

        /// <summary>
        /// Same mapping from the reference model resource. The pruning methods derive their names
        /// from GetReferenceModelResource too, so their comparison works on the same file names
        /// this path loads.
        /// </summary>
        private string GetReferenceModelBundlePath(int modelConfigId)
        {
            var applicationManager = ApplicationManager.instance;

            var databaseManager = DatabaseManager.instance;
            var modelResource = databaseManager.GetReferenceModelResource(modelConfigId);
            var filename = Path.GetFileName(modelResource);
            var assetBundleExt = Util.GetBundleExtension();
            var bundleName = filename.ToLower() + "." + assetBundleExt;
            var pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleName);

            return (pathToLoad);
        }

        /// <summary>
        /// Initial load machine. It uses the database's current model, not the selected fields. Any
        /// exception is logged and the same step retries next frame.
        /// </summary>
        private void UpdateLoadState()
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                if (!applicationManager)
                    return;
                var sceneryManager = SceneryManager.instance;
                switch (loadingState)
                {
                    case LoadingState.None:
                    {
                        break;
                    }
                    case LoadingState.Start:
                    {
                        // Raised once, because the state moves to BundleLoad in the same call.
                        if (loadStarted != null)
                            loadStarted.Invoke();
                        loadingState = LoadingState.BundleLoad;
                        break;
                    }
                    case LoadingState.BundleLoad:
                    {
                        // Takes the current model from the database, since the initial load has no
                        // selection of its own.
                        string bundlePath = GetModelBundlePath();
                        modelAssetBundleCreateRequest = LoadAssetBundleAsync(bundlePath);
                        modelAssetBundleCreateRequest.completed +=
                            OnModelAssetBundleLoaded;
                        
                        loadingState = LoadingState.TriggerLoad;
                        break;
                    }
                    case LoadingState.TriggerLoad:
                    {
                        if (modelAssetBundleCreateRequest != null) {
                            if (!modelAssetBundleCreateRequest.isDone)
                            {
                                return;
                            }
                        }
                            
                        // Outside workbench and flight, the machine stays in TriggerLoad. Inside
                        // them, it also waits until 1 second has passed since Start.
                        if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                            applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            if (m_StateTime > 1.0f)
                            {
                                loadingState = LoadingState.ModelLoading;
                            }
                        }

                        break;
                    }
                    case LoadingState.ModelLoading:
                    {
                        if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                            applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            // Waits for a ready scene and more than 3 seconds since the level
                            // loaded before createModel is sent. The event goes out once, because
                            // the step then changes to SceneReady.
                            if (m_StateTime > 1.0f)
                            {
                                if (applicationManager.isSceneReady == false)
                                {
                                    return;
                                }

                                if (Time.timeSinceLevelLoad > 3.0f)
                                {
                                    applicationManager.SendPluginEvent("createModel", new PluginEvent());

                                    loadingState = LoadingState.SceneReady;
                                }
                            }
                        }

                        break;
                    }
                    case LoadingState.SceneReady:
                    {
                        // Both conditions must hold on the same frame: the scene is ready and no
                        // model is loading. TriggerSceneReady then receives the scene and mode
                        // recorded by the sceneLoaded handler.
                        if (applicationManager.isSceneReady == false)
                        {
                            return;
                        }

                        if (applicationManager.isModelLoading)
                        {
                            return;
                        }

                        applicationManager.TriggerSceneReady(scene, loadSceneMode);

                        loadingState = LoadingState.MultiplayerConnect;
                        break;
                    }
                    case LoadingState.MultiplayerConnect:
                    {
                        try
                        {
                            if (MultiplayerConnector.isConnected)
                            {
                            }

                            loadingState = LoadingState.RaceMode;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        break;
                    }

                    case LoadingState.RaceMode:
                    {
                        try
                        {
                            // In race mode, waits up to 30 seconds after the level load for
                            // RaceManager to be ready. If it is still not ready after that, the
                            // main menu is requested and the machine moves on anyway. For example,
                            // not ready at 12 seconds means return; not ready at 31 seconds means
                            // the main menu. Without a RaceManager there is no wait.
                            if (applicationManager.isRaceMode)
                            {
                                RaceManager raceMananger = RaceManager.instance;
                                if (raceMananger)
                                {
                                    if (Time.timeSinceLevelLoad < 30.0f && !raceMananger.IsReady())
                                    {
                                        return;
                                    }

                                    if (!raceMananger.IsReady())
                                    {
                                        applicationManager.ClickGotoMainMenu();
                                    }
                                }
                            }

                            loadingState = LoadingState.ModelPrepare;
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        break;
                    }

                    case LoadingState.ModelPrepare:
                    {
                        if (applicationManager.isModelLoading)
                        {
                            return;
                        }

                        if (applicationManager.modelController.modelState == Model.ModelStates.MODEL_STATE_NONE)
                        {
                            return;
                        }

                        // Here showModel is sent before ResetModel, the reverse of the order used
                        // in the scene, model and reload machines.
                        if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH ||
                            applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                        {
                            PluginEvent pluginEvent = new PluginEvent();
                            string arg1 = (applicationManager.applicationState ==
                                           ApplicationState.WELDETRO_STATE_FLIGHT
                                ? (int)Model.ModelStates.MODEL_STATE_FLIGHT
                                : (int)Model.ModelStates.MODEL_STATE_WORKBENCH).ToString();
                            pluginEvent.arg1               = arg1;
                            applicationManager.SendPluginEvent("setModelState", pluginEvent);

                            applicationManager.SendPluginEvent("showModel", new PluginEvent());

                            applicationManager.ResetModel();

                            loadingState = LoadingState.UiReady;
                        }

                        break;
                    }
                    case LoadingState.UiReady:
                    {
                        try
                        {
                            // when we have been showing for 1 sec
                            if (m_StateTime > 1.0f)
                            {
                                // if model is resytem
                                if (applicationManager.modelController.timeSinceReset < 3.0f)
                                {
                                    return;
                                }

                                if (Time.timeSinceLevelLoad < 3.0f)
                                {
                                    return;
                                }

                                if (applicationManager.isModelLoading)
                                {
                                    return;
                                }

                                applicationManager.TriggerUiReady();
                                loadingState = LoadingState.Finish;
                            }
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }
                        
                        break;
                    }
                    case LoadingState.Finish:
                    {
                        try
                        {
                            if (applicationManager.applicationState == WeldetroTypes.ApplicationState
                                .WELDETRO_STATE_FLIGHT)
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode
                                        .LowLatency; //for higher performance, applied for flight, but mem issue
                            }
                            else
                            {
                                GCSettings.LatencyMode =
                                    GCLatencyMode.Interactive;
                            }

                            GC.Collect();

                            // Set to None before quality setup and loadEnded, so the machine is
                            // idle even if either of them throws.
                            loadingState = LoadingState.None;

                            try
                            {
                                applicationManager.SetupGlobalShaderLOD();
                                applicationManager.SetupShadowQuality();
                            }
                            catch (Exception e)
                            {
                                Debug.LogException(e);
                            }

                            if (loadEnded != null)
                                loadEnded.Invoke();
                        }
                        catch (Exception e)
                        {
                            Debug.LogException(e);
                        }

                        break;
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Unload(false) keeps components already instantiated from these bundles. The dictionary
        /// is cleared in finally, so it empties even if an unload throws partway.
        /// </summary>
        public void UnloadAllComponentBundles()
        {
            try
            {
                foreach (AssetBundle assetBundle in m_ComponentAssetBundles.Values)
                {
                    if (assetBundle != null)
                    {
                        assetBundle.Unload(false);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                m_ComponentAssetBundles.Clear();
            }
        }

        /// <summary>
        /// Loads one bundle per listed component type, named components_ plus the lowercased type
        /// and the extension. For example, Batteries gives components_batteries.&lt;ext&gt;.
        /// Dictionary keys keep the list's casing.
        /// </summary>
        public void LoadAllComponentBundles()
        {
            try
            {
                var componentTypes = new List<string>();
                componentTypes.Add("Batteries");
                componentTypes.Add("Blades");
                componentTypes.Add("Bodyshells");
                componentTypes.Add("Boom");
                componentTypes.Add("Canopies");
                componentTypes.Add("Engines");
                componentTypes.Add("ESC");
                componentTypes.Add("Fuselages");
                componentTypes.Add("Glowschemes");
                componentTypes.Add("Governor");
                componentTypes.Add("Gyros");
                componentTypes.Add("Horns");
                componentTypes.Add("Lipos");
                componentTypes.Add("Motors");
                componentTypes.Add("Mufflers");
                componentTypes.Add("Nimh");
                componentTypes.Add("Paddles");
                componentTypes.Add("Props");
                componentTypes.Add("rx");
                componentTypes.Add("Servos");
                componentTypes.Add("Skids");
                componentTypes.Add("Spinners");
                componentTypes.Add("TailBlades");
                componentTypes.Add("TailFin");
                componentTypes.Add("Weights");

                foreach (var type in componentTypes)
                {
                    // Each type has its own try block, so one missing or failing bundle does not
                    // stop the rest of the list.
                    try
                    {
                        string bundleExt = Util.GetBundleExtension();
                        string bundleName = "components_" + type.ToLower() + "." + bundleExt;
                        string bundleNameExt = bundleName.ToLower();
                        string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);
                        
                        AssetBundle assetBundle = null;
                        var loadedBundles = AssetBundle.GetAllLoadedAssetBundles();
                        // Scans every loaded bundle without breaking out, so when several names
                        // match, the last one wins.
                        foreach (var b in loadedBundles)
                        {
                            if (b.name == bundleName)
                            {
                                assetBundle = b;
                            }
                        }

                        if (!assetBundle)
                        {
                            // Missing files are not checked first. LoadFromFile then returns null
                            // and nothing is stored for that type.
                            assetBundle = AssetBundle.LoadFromFile(pathToLoad);
                        }

                        if (assetBundle)
                        {
                            // Add throws for a key that is already present, for example on a
                            // second workbench load without an unload in between. The per-type
                            // catch logs it, and the earlier entry stays.
                            m_ComponentAssetBundles.Add(type, assetBundle);
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Only clears the component bundle cache. The bundles come back on demand through
        /// LoadComponentBundle, or all at once when a workbench scene triggers SceneReady.
        /// </summary>
        public void SetupQuality()
        {
            UnloadAllComponentBundles();
        }

        /// <summary>
        /// Returns the cached bundle for type if there is one. Otherwise it uses an already loaded
        /// bundle with the expected name, or loads the file if it exists. The result is stored with
        /// the indexer, which replaces a null entry instead of throwing. Returns null when nothing
        /// is found or an exception occurs.
        /// </summary>
        public AssetBundle LoadComponentBundle(string type)
        {
            try
            {
                // Stamped on every call, whether the bundle was cached or not, for
                // timeSinceComponentLoad.
                componentLoadTime = Time.time;
                AssetBundle assetBundle = null;
                bool hasBundle = m_ComponentAssetBundles.TryGetValue(type, out assetBundle);
                if ( (!hasBundle) || (assetBundle == null) )
                {
                    string bundleExt = Util.GetBundleExtension();
                    string bundleName = "components_" + type.ToLower() + "." + bundleExt;
                    string bundleNameExt = bundleName.ToLower();
                    string pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);
                    
                    var loadedBundles = AssetBundle.GetAllLoadedAssetBundles();
                    foreach (var b in loadedBundles)
                    {
                        if (b.name == bundleName)
                        {
                            assetBundle = b;
                        }
                    }

                    if (!assetBundle && File.Exists(pathToLoad))
                    {
                        assetBundle = AssetBundle.LoadFromFile(pathToLoad);
                    }

                    if (assetBundle)
                    {
                        m_ComponentAssetBundles[type] = assetBundle;
                    }
                }

                return (assetBundle);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return null;
        }

        /// <summary>
        /// Streaming assets folder with a trailing slash, for callers that append a file name
        /// directly.
        /// </summary>
        public string GetBundlePath()
        {
            string path = Application.streamingAssetsPath + "/";

            return (path);
        }

        /// <summary>
        /// The flag is passed to each Unload, so true also destroys objects loaded from the
        /// bundles. Null entries from failed async loads are skipped. The list is cleared only if
        /// every unload succeeds, because an exception jumps past Clear.
        /// </summary>
        public void UnloadAllModelBundles(bool unloadAllLoadedObjects)
        {
            try
            {
                foreach (AssetBundle assetBundle in modelAssetBundles)
                {
                    if (assetBundle != null)
                    {
                        assetBundle.Unload(unloadAllLoadedObjects);
                    }
                }

                modelAssetBundles.Clear();
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Keeps a model bundle only if a live model in m_Models references it. The kept names are
        /// the lowercased file names of each model's reference resource, compared with each bundle
        /// name minus its extension. For example, resource Models/HeliA keeps helia.&lt;ext&gt;.
        /// With no live models, every listed bundle is unloaded.
        /// </summary>
        public void UnloadUnusedModelBundles()
        {
            try
            {
                var databaseManager = DatabaseManager.instance;
                // we need to build a list of the bundles we want to keep
                var usedBundles = new List<string>();
                foreach (var model in m_Models)
                {
                    // Unity's null check skips models whose objects were destroyed but are still
                    // listed.
                    if (model)
                    {
                        var modelResource = databaseManager.GetReferenceModelResource(model.modelReferenceId);
                        var filename = Path.GetFileName(modelResource);
                        filename = filename.ToLower();
                        usedBundles.Add(filename);
                    }
                }

                // now go through the loaded bundles
                var unusedBundles = new List<AssetBundle>();
                foreach (AssetBundle assetBundle in modelAssetBundles)
                {
                    if (assetBundle != null)
                    {
                        // get the filename from the full path
                        var filename = Path.GetFileNameWithoutExtension(assetBundle.name);
                        filename = filename.ToLower();
                        if (!usedBundles.Contains(filename))
                        {
                            // unload the bundle
                            assetBundle.Unload(true);
                            unusedBundles.Add(assetBundle);
                        }
                    }
                }

                // now delete the unused ones
                foreach (var unusedBundle in unusedBundles)
                {
                    // Removal is deferred to this second loop because removing from a List while a
                    // foreach enumerates it throws.
                    modelAssetBundles.Remove(unusedBundle);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Inverse of UnloadUnusedModelBundles for one model: it unloads only the bundles whose
        /// names match this model's reference resource. With a null model nothing matches, and
        /// nothing is unloaded.
        /// </summary>
        public void UnloadModelBundle(Model model)
        {
            try
            {
                var databaseManager = DatabaseManager.instance;
                // we need to build a list of the bundles we want to unload
                var modelBundle = new List<string>();
                if (model)
                {
                    var modelResource = databaseManager.GetReferenceModelResource(model.modelReferenceId);
                    var filename = Path.GetFileName(modelResource);
                    filename = filename.ToLower();
                    modelBundle.Add(filename);
                }

                // now go through the loaded bundles
                var unusedBundles = new List<AssetBundle>();
                foreach (AssetBundle assetBundle in modelAssetBundles)
                {
                    if (assetBundle != null)
                    {
                        // get the filename from the full path
                        var filename = Path.GetFileNameWithoutExtension(assetBundle.name);
                        filename = filename.ToLower();
                        if (modelBundle.Contains(filename))
                        {
                            // unload the bundle
                            assetBundle.Unload(true);
                            unusedBundles.Add(assetBundle);
                        }
                    }
                }

                // now delete the unused ones
                foreach (var unusedBundle in unusedBundles)
                {
                    modelAssetBundles.Remove(unusedBundle);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
        
        /// <summary>
        /// Coroutine variant that shows the loading screen and waits one second before sending
        /// events. The reference id comes from ApplicationManager.selectedModelData, and the add
        /// event is skipped when that is null. The start menu path still clicks the workshop
        /// afterward.
        /// </summary>
        public IEnumerator SelectReferenceModelAndGoToWBCoroutine(int id, string modelName)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            UIStateManager     stateManager       = UIStateManager.instance;
            UIManager          ui                 = UIManager.instance;
            if (ui.isStartMenu)
            {
                ui.ShowLoadingScreen();
                yield return new WaitForSeconds(1.0f);
                if (applicationManager)
                {
                    ModelSetupData modelSetupData = applicationManager.selectedModelData;
                    if (modelSetupData)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        pluginEvent.arg1 = modelSetupData.referenceId.ToString();
                        pluginEvent.arg2 = modelName;
                        applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);
                    }
                }

                // Runs even when selectedModelData was null and no model was added.
                applicationManager.ClickStartMenuWorkshop();
            }
            else
            {
                if (ui)
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                    }

                    ModelSetupData modelSetupData = applicationManager.selectedModelData;
                    if (modelSetupData)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        pluginEvent.arg1 = modelSetupData.referenceId.ToString();
                        pluginEvent.arg2 = modelName;
                        applicationManager.SendPluginEvent("addModel", pluginEvent);
                    }
                }
            }
        }


        /// <summary>
        /// Same structure as the workbench coroutine, but it heads for the current scene. In-app,
        /// goToScene is sent only when leaving the workbench.
        /// </summary>
        public IEnumerator SelectReferenceModelAndGoToSceneCoroutine(int id, string modelName)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            UIStateManager     stateManager       = UIStateManager.instance;
            UIManager          ui                 = UIManager.instance;
            if (ui.isStartMenu)
            {
                ui.ShowLoadingScreen();
                yield return new WaitForSeconds(1.0f);
                if (applicationManager)
                {
                    ModelSetupData modelSetupData = applicationManager.selectedModelData;
                    if (modelSetupData)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        pluginEvent.arg1 = modelSetupData.referenceId.ToString();
                        pluginEvent.arg2 = modelName;
                        applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);
                    }
                }

                applicationManager.ClickStartMenuCurrentScene();
            }
            else
            {
                if (ui)
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        applicationManager.SendPluginEvent("goToScene", pluginEvent);
                    }

                    if (applicationManager)
                    {
                        ModelSetupData modelSetupData =
                            applicationManager.selectedModelData;
                        if (modelSetupData)
                        {
                            PluginEvent pluginEvent = new PluginEvent();
                            pluginEvent.arg1 = modelSetupData.referenceId.ToString();
                            pluginEvent.arg2 = modelName;
                            applicationManager.SendPluginEvent("addModel", pluginEvent);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Records a reference model bound for the workshop. At the start menu while the app is in
        /// START_MENU, the events go straight to the plugin and the machine is not started. Any
        /// other case starts the model machine, whose TriggerLoad sends the same events.
        /// </summary>
        public void SelectReferenceModelAndGoToWB(int id, string modelName)
        {
            instance.TriggerModelLoadStart();
            selectedModelId = id;
            selectedModelName = modelName;
            selectedUserModel = false;
            selectedWorkbench = true;
            UIManager ui = UIManager.instance;
            if (ui.isStartMenu)
            {
                var applicationManager = ApplicationManager.instance;
                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_START_MENU)
                {
                    // we're at the start menu
                    // we need to repeat the calls in addModelFromRefDB

                    // send event to C (C will do SelectReferenceModel)
                    PluginEvent pluginEvent = new PluginEvent();
                    pluginEvent.arg1 = selectedModelId.ToString();
                    pluginEvent.arg2 = selectedModelName;
                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                    applicationManager.ClickStartMenuWorkshop();
                }
                else
                {
                    modelLoadingState = LoadingManager.ModelLoadingState.Start;
                }
            }
            else
            {
                modelLoadingState = LoadingManager.ModelLoadingState.Start;
            }
        }

        /// <summary>
        /// Scene counterpart of SelectReferenceModelAndGoToWB: it has the same start-menu shortcut
        /// and otherwise starts the model machine.
        /// </summary>
        public void SelectReferenceModelAndGoToScene(int id, string modelName)
        {
            instance.TriggerModelLoadStart();
            selectedModelId = id;
            selectedModelName = modelName;
            selectedUserModel = false;
            selectedWorkbench = false;
            UIManager ui = UIManager.instance;
            if (ui.isStartMenu)
            {
                var applicationManager = ApplicationManager.instance;
                if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_START_MENU)
                {
                    // we're at the start menu
                    // we need to repeat the calls in addModelFromRefDB

                    // send event to C (C will do SelectReferenceModel)
                    PluginEvent pluginEvent = new PluginEvent();
                    pluginEvent.arg1 = selectedModelId.ToString();
                    pluginEvent.arg2 = selectedModelName;
                    applicationManager.SendPluginEvent("addModelFromRefDB", pluginEvent);

                    applicationManager.ClickStartMenuCurrentScene();
                }
                else
                {
                    modelLoadingState = LoadingManager.ModelLoadingState.Start;
                }
            }
            else
            {
                modelLoadingState = LoadingManager.ModelLoadingState.Start;
            }
        }

        /// <summary>
        /// User model by id for the workshop. It always starts the model machine, and TriggerLoad
        /// then sends selectModel. A call while the machine is already in Start does not reset its
        /// timer.
        /// </summary>
        public void SelectModelAndGoToWB(int id)
        {
            instance.TriggerModelLoadStart();
            selectedModelId   = id;
            selectedModelName = String.Empty;
            selectedUserModel = true;
            selectedWorkbench = true;
            modelLoadingState = LoadingManager.ModelLoadingState.Start;
        }

        /// <summary>
        /// User model by id for the current scene, again through the model machine.
        /// </summary>
        public void SelectModelAndGoToScene(int id)
        {
            instance.TriggerModelLoadStart();
            selectedModelId = id;
            selectedModelName = String.Empty;
            selectedUserModel = true;
            selectedWorkbench = false;
            modelLoadingState = LoadingManager.ModelLoadingState.Start;
        }

        /// <summary>
        /// Ignored while a reload is running. Reloads the database's current model and scene as a
        /// user model, staying in the workbench if the app is there.
        /// </summary>
        public void Reload()
        {
            if (reloadingState == ReloadingState.None)
            {
                instance.TriggerModelLoadStart();
                
                var applicationManager = ApplicationManager.instance;
                
                var databaseManager            = DatabaseManager.instance;
                
                selectedModelId      = databaseManager.GetCurrentModelId();
                selectedSceneId      = databaseManager.GetCurrentSceneId();
                selectedModelName    = String.Empty;
                selectedReferenceModel        = false;
                selectedUserModel        = true;
                selectedWorkbench    = applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH;
                selectedSceneName =  databaseManager.GetCurrentSceneName();

                reloadingState = LoadingManager.ReloadingState.Start;
            }
        }

        /// <summary>
        /// Same as Reload, with explicit ids. bReferenceModel true sets the reference flag and
        /// clears the user flag, so TriggerLoad sends selectModel with arg2 "true". The scene name
        /// is looked up from sceneId.
        /// </summary>
        public void Reload(int modelId, int sceneId, bool bReferenceModel)
        {
            if (reloadingState == ReloadingState.None)
            {
                instance.TriggerModelLoadStart();
                
                var applicationManager = ApplicationManager.instance;
                
                var databaseManager            = DatabaseManager.instance;

                selectedModelId      = modelId;
                selectedSceneId      = sceneId;
                selectedModelName    = String.Empty;
                selectedReferenceModel        = bReferenceModel;
                selectedUserModel        = !bReferenceModel;
                selectedWorkbench    = applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH;
                selectedSceneName =  databaseManager.GetSceneNameFromId(sceneId);

                reloadingState = LoadingManager.ReloadingState.Start;
            }
        }

        /// <summary>
        /// Coroutine path for user models. At the start menu, it writes the id to sim_states and
        /// clicks the workshop. In-app, it sends goToWorkbench when in flight, then selectModel.
        /// Both id values come from ApplicationManager.selectedModelId.
        /// </summary>
        public IEnumerator SelectModelAndGoToWBCoroutine(int id)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            UIManager          ui                 = UIManager.instance;
            if (ui)
            {
                if (ui.isStartMenu)
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    String str_query = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                    applicationManager.ExecuteQuery(str_query);
                    applicationManager.ClickStartMenuWorkshop();
                }
                else
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_FLIGHT)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        applicationManager.SendPluginEvent("goToWorkbench", pluginEvent);
                    }

                    if (applicationManager)
                    {
                        // send event to C (C will do SelectModel)
                        PluginEvent pluginEvent = new PluginEvent();
                        pluginEvent.arg1 = applicationManager.selectedModelId.ToString();
                        applicationManager.SendPluginEvent("selectModel", pluginEvent);
                    }
                }
            }
        }


        public IEnumerator SelectModelAndGoToSceneCoroutine(int id)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            UIStateManager     uiStateManager     = UIStateManager.instance;
            // The pause menu is hidden before anything else, even when no UIManager is found.
            uiStateManager.HidePauseMenu();
            UIManager ui = UIManager.instance;
            if (ui)
            {
                if (ui.isStartMenu)
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    String str_query = "update sim_states set value = " + applicationManager.selectedModelId + " where param = 'model_id'";
                    applicationManager.ExecuteQuery(str_query);
                    applicationManager.ClickStartMenuCurrentScene();
                }
                else
                {
                    ui.ShowLoadingScreen();
                    yield return new WaitForSeconds(1.0f);
                    if (applicationManager.applicationState == ApplicationState.WELDETRO_STATE_WORK_BENCH)
                    {
                        PluginEvent pluginEvent = new PluginEvent();
                        applicationManager.SendPluginEvent("goToScene", pluginEvent);
                    }

                    if (applicationManager)
                    {
                        // send event to C (C will do SelectModel)
                        PluginEvent pluginEvent = new PluginEvent();
                        pluginEvent.arg1 = applicationManager.selectedModelId.ToString();
                        applicationManager.SendPluginEvent("selectModel", pluginEvent);
                    }
                }
            }
        }

        /// <summary>
        /// Creates and registers a model avatar from its bundle, and returns null when no prefab is
        /// found. Quality setup runs whatever the outcome.
        /// </summary>
        public Model CreateModelAvatar(string prefabName)
        {
            var applicationManager             = ApplicationManager.instance;
            var loadingManager                  = LoadingManager.instance;
            Model            modelAvatar       = null;
            AssetBundle      modelAssetBundle  = null;

            try
            {
                applicationManager.loadingStatusMessage = "Creating Model";

                GameObject carPrefab = null;
                string filename = Path.GetFileName(prefabName);

                if (!carPrefab)
                {
                    try
                    {
                        string modelsAssetBundleExt = Util.GetBundleExtension();
                        // First tries <lowercased name>.<ext>, then the bare lowercased name. Each
                        // path is tried only if the file exists under StreamingAssets, and an
                        // already loaded bundle is reused before loading a new one.
                        if (!modelAssetBundle)
                        {
                            string modelsBundleName          = filename.ToLower() + "." + modelsAssetBundleExt;
                            string modelsPathToLoad          = Path.Combine(Application.streamingAssetsPath, modelsBundleName);
                            if (!String.IsNullOrEmpty(modelsBundleName) && File.Exists(modelsPathToLoad))
                            {
                                modelAssetBundle = GetLoadedBundle(modelsPathToLoad);
                                if (!modelAssetBundle)
                                {
                                    modelAssetBundle = LoadAssetBundle(modelsPathToLoad);
                                }
                            }
                        }
                        if (!modelAssetBundle)
                        {
                            string tempModelsBundleName = filename.ToLower();
                            string tempModelsPathToLoad = Path.Combine(Application.streamingAssetsPath, tempModelsBundleName);
                            if (!String.IsNullOrEmpty(tempModelsBundleName) && File.Exists(tempModelsPathToLoad))
                            {
                                modelAssetBundle = GetLoadedBundle(tempModelsPathToLoad);
                                if (!modelAssetBundle)
                                {
                                    modelAssetBundle = LoadAssetBundle(tempModelsPathToLoad);
                                }
                            }
                        }                        
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                try
                {
                    if (!carPrefab && modelAssetBundle)
                    {
                        // The asset name keeps the original casing plus .prefab, for example
                        // HeliA.prefab, while the bundle file name is lowercased.
                        carPrefab = modelAssetBundle.LoadAsset<GameObject>(filename + ".prefab");
                    }

                    if (carPrefab)
                    {
                        //create copy of model gameObject
                        GameObject carGameObject = GameObject.Instantiate(carPrefab) as GameObject;
                        if (carGameObject)
                        {
                            // The local pose is zeroed so the instance starts at the origin of
                            // whatever parent it gets later.
                            carGameObject.transform.localPosition = Vector3.zero;
                            carGameObject.transform.localRotation = Quaternion.identity;
                        }

                        // get the model component
                        modelAvatar = carGameObject.GetComponent<Model>();
                    }
                    else
                    {
                        Debug.Log("Prefab null." + prefabName);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                // Registering the bundle lets the three model unload methods find it. The Contains
                // check avoids a duplicate entry when a loaded bundle is reused.
                if (modelAssetBundle && !m_ModelAssetBundles.Contains(modelAssetBundle))
                {
                    m_ModelAssetBundles.Add(modelAssetBundle);
                }

                if (modelAvatar)
                {
                    AddModel(modelAvatar);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                // Runs in finally, so quality setup happens even when creation fails.
                try
                {
                    applicationManager.SetupGlobalShaderLOD();
                    applicationManager.SetupShadowQuality();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }

            return (modelAvatar);
        }

        /// <summary>
        /// Same lookup and instantiation as CreateModelAvatar. The bundle is not added to
        /// m_ModelAssetBundles, and no quality setup follows.
        /// </summary>
        public Model CreateModelNetworkAvatar(string prefabName)
        {
            var applicationManager             = ApplicationManager.instance;
            var loadingManager                  = LoadingManager.instance;
            Model            modelAvatar      = null;
            AssetBundle      modelAssetBundle = null;
            try
            {
                applicationManager.loadingStatusMessage = "Creating Model";

                GameObject carPrefab = null;
                string filename = Path.GetFileName(prefabName);

                if (!carPrefab)
                {
                    try
                    {
                        string modelsAssetBundleExt = Util.GetBundleExtension();
                        if (!modelAssetBundle)
                        {
                            string modelsBundleName          = filename.ToLower() + "." + modelsAssetBundleExt;
                            string modelsPathToLoad          = Path.Combine(Application.streamingAssetsPath, modelsBundleName);
                            if (!String.IsNullOrEmpty(modelsBundleName) && File.Exists(modelsPathToLoad))
                            {
                                modelAssetBundle = GetLoadedBundle(modelsPathToLoad);
                                if (!modelAssetBundle)
                                {
                                    modelAssetBundle = LoadAssetBundle(modelsPathToLoad);
                                }
                            }
                        }
                        if (!modelAssetBundle)
                        {
                            string tempModelsBundleName = filename.ToLower();
                            string tempModelsPathToLoad = Path.Combine(Application.streamingAssetsPath, tempModelsBundleName);
                            if (!String.IsNullOrEmpty(tempModelsBundleName) && File.Exists(tempModelsPathToLoad))
                            {
                                modelAssetBundle = GetLoadedBundle(tempModelsPathToLoad);
                                if (!modelAssetBundle)
                                {
                                    modelAssetBundle = LoadAssetBundle(tempModelsPathToLoad);
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        Debug.LogException(e);
                    }
                }

                try
                {
                    if (!carPrefab && modelAssetBundle)
                    {
                        carPrefab = modelAssetBundle.LoadAsset<GameObject>(filename + ".prefab");
                    }

                    if (carPrefab)
                    {
                        //create copy of model gameObject
                        GameObject carGameObject = GameObject.Instantiate(carPrefab) as GameObject;
                        if (carGameObject)
                        {
                            carGameObject.transform.localPosition = Vector3.zero;
                            carGameObject.transform.localRotation = Quaternion.identity;
                        }

                        // get the model component
                        modelAvatar = carGameObject.GetComponent<Model>();
                    }
                    else
                    {
                        Debug.Log("Prefab null." + prefabName);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                if (modelAvatar)
                {
                    AddModel(modelAvatar);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }

            return (modelAvatar);
        }

        /// <summary>
        /// Synchronously replaces the controller's model. It marks the controller as loading,
        /// clears the avatar and destroys the children of modelGameObject, then creates and
        /// initialises a new avatar. isLoading is cleared in finally, so a failure does not leave
        /// it set.
        /// </summary>
        public void LoadModel(string prefabName, ModelController modelController)
        {
            try
            {
                var applicationManager = ApplicationManager.instance;

                modelController.isLoading = true;
        
                modelController.modelAvatar = null;
        
                Util.DestroyAllChildren(modelController.modelGameObject);
        
                modelController.modelPrefabName = prefabName;
        
                var model = CreateModelAvatar(prefabName);
                if (model)
                {
                    model.modelController = modelController;
                    modelController.modelAvatar = model;
                    DontDestroyOnLoad(model);
        
                    // Parenting is skipped for PLANE_CSHARP physics, which leaves that avatar at
                    // the scene root.
                    if (model.referenceModelSetupData.physicsType != Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLANE_CSHARP)
                    {
                        model.transform.SetParent(modelController.modelGameObject.transform, false);
                    }
                    
                    model.InitialiseModel();
                }

                //now model is fully loaded then primary changes, so do setup quality again
                modelController.SetupQuality();
        
                // Offline, OnModelLoaded is always called. Online, only the host calls it, and
                // only when the controller has no ModelControllerView or its PhotonView belongs to
                // this client. Connected clients that are not the host never call it here.
                if (MultiplayerConnector.isConnected)
                {
                    if (MultiplayerConnector.isHost)
                    {
                        ModelControllerView modelControllerView = modelController.GetComponent<ModelControllerView>();
                        if (modelControllerView)
                        {
                            PhotonView
                                photonView = PhotonView.Get(modelControllerView);
                            if (photonView &&
                                photonView
                                    .isMine)
                            {
                                applicationManager.OnModelLoaded();
                            }
                        }
                        else
                        {
                            applicationManager.OnModelLoaded();
                        }
                    }
                }
                else
                {
                    applicationManager.OnModelLoaded();
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                modelController.isLoading = false;
            }

            
        }

        /// <summary>
        /// Coroutine spread over frames. It first makes sure the model bundle is loaded, then
        /// clears the controller, then builds the avatar for the controller through
        /// CreateModelNetworkAvatar and flags it as a network avatar. isLoading is set at the start
        /// and cleared on the last frame.
        /// </summary>
        public IEnumerator LoadNetworkModel(string prefabName, ModelController modelController)
        {
            modelController.isLoading = true;
            
            // we need to make sure the assetbundle is loaded before we 
            // get an instance of an object or create a model form it.
            
            // make sure the model assetbundle is loaded
            string bundlePath = GetBundlePathFromPrefab(prefabName);
            // The async load starts only when no bundle with that file name is loaded. The loop
            // yields one frame at a time until the load is done.
            if (!IsAssetBundleLoaded(bundlePath))
            {
                // load via async call
                var assetBundleCreateRequest = LoadAssetBundleAsync(bundlePath);

                while (!assetBundleCreateRequest.isDone)
                {
                    yield return null;
                }
            }
            
            yield return null;
            
            var applicationManager             = ApplicationManager.instance;

            modelController.modelAvatar = null;

            Util.DestroyAllChildren(modelController.modelGameObject);

            modelController.modelPrefabName = prefabName;

            
            // now we yield to allow the model load to be performned over several frames
            yield return null;

            Model            modelAvatar      = null;
            AssetBundleRequest modelBundleRequest = null;
            GameObject carPrefab = null;
            AssetBundle      modelAssetBundle = null;
            string filename = Path.GetFileName(prefabName);

            // In the editor, a prefab is looked up in Resources first by its full name, then under
            // prefabs/Models/. Editor bundle paths point to AssetBundles/Windows beside the
            // project instead of StreamingAssets.
            if (Application.isEditor && !carPrefab)
            {
                carPrefab = Resources.Load<GameObject>(prefabName);

                if (!carPrefab)
                {
                    string resFileName = "prefabs/Models/" + filename;
                    carPrefab = Resources.Load<GameObject>(resFileName);
                }
            }
            if (!carPrefab)
            {
                var modelsAssetBundleExt = Util.GetBundleExtension();
                if (!modelAssetBundle)
                {
                    string modelsBundleName          = filename.ToLower() + "." + modelsAssetBundleExt;
                    string modelsPathToLoad          = Path.Combine(Application.streamingAssetsPath, modelsBundleName);
                    if (Application.isEditor)
                    {
                        modelsPathToLoad          = Path.Combine(Application.dataPath, "../AssetBundles/Windows/" + modelsBundleName);
                    }
                    if (!String.IsNullOrEmpty(modelsBundleName) && File.Exists(modelsPathToLoad))
                    {
                        modelAssetBundle = GetLoadedBundle(modelsPathToLoad);
                        if (!modelAssetBundle)
                        {
                            modelAssetBundle = LoadAssetBundle(modelsPathToLoad);
                        }
                    }
                }
                if (!modelAssetBundle)
                {
                    string tempModelsBundleName = filename.ToLower();
                    string tempModelsPathToLoad = Path.Combine(Application.streamingAssetsPath, tempModelsBundleName);
                    if (Application.isEditor)
                    {
                        tempModelsPathToLoad  = Path.Combine(Application.dataPath, "../AssetBundles/Windows/" + tempModelsBundleName);
                    }
                    if (!String.IsNullOrEmpty(tempModelsBundleName) && File.Exists(tempModelsPathToLoad))
                    {
                        modelAssetBundle = GetLoadedBundle(tempModelsPathToLoad);
                        if (!modelAssetBundle)
                        {
                            modelAssetBundle = LoadAssetBundle(tempModelsPathToLoad);
                        }
                    }
                }
            }

            if (!carPrefab && modelAssetBundle)
            {
                modelBundleRequest = modelAssetBundle.LoadAssetAsync<GameObject>(filename + ".prefab");
            }

            if (modelBundleRequest != null)
            {
                while (!modelBundleRequest.isDone)
                {
                    yield return null;
                }
            }

            yield return null;
            
            // Only a prefab found through Resources reaches this instantiation. The resulting
            // instance is registered through AddModel but is not the one given to the controller.
            if (carPrefab)
            {
                //create copy of model gameObject
                GameObject carGameObject = GameObject.Instantiate(carPrefab) as GameObject;
                if (carGameObject)
                {
                    carGameObject.transform.localPosition = Vector3.zero;
                    carGameObject.transform.localRotation = Quaternion.identity;
                }

                // get the model component
                modelAvatar = carGameObject.GetComponent<Model>();
            }
            else
            {
                Debug.Log("Prefab null." + prefabName);
            }

            if (modelAvatar)
            {
                AddModel(modelAvatar);
            }
            
            yield return null;

            // The avatar handed to the controller is created here, separately from any instance
            // above. CreateModelNetworkAvatar uses StreamingAssets paths even in the editor.
            var simulationModelAvatar = CreateModelNetworkAvatar(prefabName);

            yield return null;

            if (simulationModelAvatar)
            {
                simulationModelAvatar.modelController       = modelController;
                modelController.modelAvatar = simulationModelAvatar;
                DontDestroyOnLoad(simulationModelAvatar);

                if (simulationModelAvatar.referenceModelSetupData.physicsType != Model.ModelPhysicsType.E_MODEL_PHYSICS_TYPE_PLANE_CSHARP)
                {
                    simulationModelAvatar.transform.SetParent(modelController.modelGameObject.transform, false);
                }

                // tells the model that its a network avatar
                simulationModelAvatar.isNetworkAvatar = true;
            
                simulationModelAvatar.InitialiseModel();
            }

            //now model is fully loaded then primary changes, so do setup quality again
            yield return null;

            modelController.SetupQuality();

            yield return null;
            
            // Same OnModelLoaded rule as LoadModel: always offline, and online only on the host,
            // subject to the PhotonView check.
            if (MultiplayerConnector.isConnected)
            {
                if (MultiplayerConnector.isHost)
                {
                    ModelControllerView modelControllerView = modelController.GetComponent<ModelControllerView>();
                    if (modelControllerView)
                    {
                        PhotonView
                            photonView = PhotonView.Get(
                                modelControllerView);
                        if (photonView && photonView.isMine)
                        {
                            applicationManager.OnModelLoaded();
                        }
                    }
                    else
                    {
                        applicationManager.OnModelLoaded();
                    }
                }
            }
            else
            {
                applicationManager.OnModelLoaded();
            }
            modelController.isLoading = false;
        }

        /// <summary>
        /// Convenience overload for ApplicationManager's controller. It does nothing when there is
        /// no controller.
        /// </summary>
        public void LoadModel(string prefabName)
        {
            try
            {
                var applicationManager = ApplicationManager.instance;
                if (applicationManager.modelController)
                {
                    LoadModel(prefabName, applicationManager.modelController);
                }
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Preloads three component bundles under lowercase keys. Each call also updates
        /// componentLoadTime.
        /// </summary>
        private void OnJoinedRoom()
        {
            try
            {
                LoadComponentBundle("canopies");
                LoadComponentBundle("blades");
                LoadComponentBundle("tailblades");
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }

        /// <summary>
        /// Unlike the scenery and wallpaper loaders, there is no search of loaded bundles. If
        /// thumbs_models is already loaded elsewhere, LoadFromFile returns null and the field stays
        /// empty, so the next call tries again.
        /// </summary>
        public void LoadThumbsModelsBundle()
        {
            if (!thumbsModelsAssetBundle)
            {
                var bundleName = "thumbs_models";
                var bundleNameExt = bundleName.ToLower();
                var pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);
                thumbsModelsAssetBundle = AssetBundle.LoadFromFile(pathToLoad);
            }
        }

        /// <summary>
        /// Only while quitting, like the other thumbnail unloaders. Objects already loaded from the
        /// bundle stay alive.
        /// </summary>
        public void UnloadThumbsModelsBundle()
        {
            var applicationManager = ApplicationManager.instance;
            if (applicationManager.isQuitting && thumbsModelsAssetBundle)
            {
                thumbsModelsAssetBundle.Unload(false);
                thumbsModelsAssetBundle = null;
            }
        }

        /// <summary>
        /// Same direct load without a loaded-bundle search; a null result leaves the field empty,
        /// and the next call retries.
        /// </summary>
        public void LoadThumbsComponentsBundle()
        {
            if (!thumbsComponentsAssetBundle)
            {
                var bundleName = "thumbs_components";
                var bundleNameExt = bundleName.ToLower();
                var pathToLoad = Path.Combine(Application.streamingAssetsPath, bundleNameExt);
                thumbsComponentsAssetBundle = AssetBundle.LoadFromFile(pathToLoad);
            }
        }

        /// <summary>
        /// Unloads whenever the app is not in the workbench, so workbench screens keep component
        /// thumbnails. Objects already loaded from the bundle stay alive.
        /// </summary>
        public void UnloadThumbsComponentsBundle()
        {
            var applicationManager = ApplicationManager.instance;
            if (applicationManager.applicationState != ApplicationState.WELDETRO_STATE_WORK_BENCH &&
                thumbsComponentsAssetBundle)
            {
                thumbsComponentsAssetBundle.Unload(false);
                thumbsComponentsAssetBundle = null;
            }
        }
    }
}
