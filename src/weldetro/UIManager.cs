using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Unitycoding.UIWidgets;

namespace weldetro
{
	/// <summary>
	/// The UI singleton: the scene's named dialogs, the dialogs the core creates, the fullscreen and
	/// mouse-over flags over all dialogs, the loading screen and timed information messages.
	/// </summary>
	public class UIManager : MonoBehaviour
	{
		[SerializeField] private string m_StartMenuSceneName = "StartMenu";
		[SerializeField] private LanguageTextSetter m_LanguageTextSetter = null;
		[SerializeField] private SetupWizard m_SetupWizard = null;
		[SerializeField] private ComponentConfiguration m_ComponentConfig = null;
		[SerializeField] private Tooltip m_Tooltip = null;
		[SerializeField] private GameObject m_SpectatorUI = null;
		[SerializeField] private OnlineMenu m_OnlineMenu = null;
		[SerializeField] private UIDialog m_StartMenu = null;
		[SerializeField] private UIDialog m_FixedWingDialog = null;
		[SerializeField] private UIDialog m_ModelEditor = null;
		[SerializeField] private UIDialog m_AirFoilPanel = null;
		[SerializeField] private UIDialog m_ComponentSelector = null;
		[SerializeField] private UIDialog m_Hud = null;
		[SerializeField] private UIDialog m_VirtualTransmitter = null;
		[SerializeField] private UIDialog m_FlightRecorder = null;
		[SerializeField] private UIDialog m_LoadingScreen = null;
		[SerializeField] private Text m_InformationText = null;

		private bool m_IsFullscreenDialogDisplayed = false;
		private List<HtmlDialog> m_HtmlDialogs = new List<HtmlDialog>();
		private Coroutine m_InformationCoroutine = null;

		private static UIManager _instance;
		public static UIManager instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = FindObjectOfType<UIManager>();
				}
				return _instance;
			}
		}

		public string startMenuSceneName
		{
			get { return m_StartMenuSceneName; }
		}

		/// <summary>
		/// True while the active scene is the start menu scene.
		/// </summary>
		public bool isStartMenu
		{
			get { return SceneManager.GetActiveScene().name == m_StartMenuSceneName; }
		}

		/// <summary>
		/// True while a visible dialog is marked fullscreen, as of the last UpdateFullscreenDialogFlag.
		/// </summary>
		public bool isFullscreenDialogDisplayed
		{
			get { return m_IsFullscreenDialogDisplayed; }
		}

		/// <summary>
		/// True while the mouse is over any visible dialog.
		/// </summary>
		public bool isMouseOver
		{
			get
			{
				foreach (Dialog dialog in FindAllDialogs())
				{
					if (dialog.visible && dialog.isMouseOver)
					{
						return true;
					}
				}
				return false;
			}
		}

		public LanguageTextSetter languageTextSetter
		{
			get { return m_LanguageTextSetter; }
		}
		public SetupWizard setupWizard
		{
			get { return m_SetupWizard; }
		}
		public ComponentConfiguration componentConfig
		{
			get { return m_ComponentConfig; }
		}
		public Tooltip tooltip
		{
			get { return m_Tooltip; }
		}
		public GameObject spectatorUI
		{
			get { return m_SpectatorUI; }
		}
		public OnlineMenu onlineMenu
		{
			get { return m_OnlineMenu; }
		}
		public UIDialog startMenu
		{
			get { return m_StartMenu; }
		}
		public UIDialog fixedWingDialog
		{
			get { return m_FixedWingDialog; }
		}
		public UIDialog modelEditor
		{
			get { return m_ModelEditor; }
		}
		public UIDialog airFoilPanel
		{
			get { return m_AirFoilPanel; }
		}
		public UIDialog componentSelector
		{
			get { return m_ComponentSelector; }
		}
		public UIDialog hud
		{
			get { return m_Hud; }
		}
		public UIDialog virtualTransmitter
		{
			get { return m_VirtualTransmitter; }
		}
		public UIDialog flightRecorder
		{
			get { return m_FlightRecorder; }
		}

		/// <summary>
		/// The dialog named so among the dialogs under this object (which include the objects made by
		/// CreateDialog), or null.
		/// </summary>
		public Dialog GetDialog(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			foreach (Dialog dialog in GetComponentsInChildren<Dialog>(true))
			{
				if (dialog.dialogName == name)
				{
					return dialog;
				}
			}
			return null;
		}

		/// <summary>
		/// Makes a child object holding an HtmlDialog with the given values. Returns null when the name
		/// or the path is empty.
		/// </summary>
		public HtmlDialog CreateDialog(string name, string path, Vector2 fsize, Vector2 size, string align)
		{
			if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(path))
			{
				return null;
			}
			GameObject dialogObject = new GameObject(name);
			dialogObject.transform.SetParent(transform, false);
			HtmlDialog htmlDialog = dialogObject.AddComponent<HtmlDialog>();
			htmlDialog.dialogName = name;
			htmlDialog.path = path;
			htmlDialog.fsize = fsize;
			htmlDialog.size = size;
			htmlDialog.align = align;
			m_HtmlDialogs.Add(htmlDialog);
			return htmlDialog;
		}

		/// <summary>
		/// Destroys the dialogs made by CreateDialog and hides every dialog that is not hidden.
		/// </summary>
		public void DestroyAllDialogs()
		{
			try
			{
				foreach (HtmlDialog htmlDialog in m_HtmlDialogs)
				{
					if (htmlDialog)
					{
						Destroy(htmlDialog.gameObject);
					}
				}
				m_HtmlDialogs.Clear();

				foreach (Dialog dialog in FindAllDialogs())
				{
					if (dialog.visible || dialog.gameObject.activeSelf)
					{
						dialog.Hide();
					}
				}
				UpdateFullscreenDialogFlag();
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		public void ShowLoadingScreen()
		{
			if (m_LoadingScreen)
			{
				Dialog dialog = m_LoadingScreen.dialog;
				if (dialog)
				{
					dialog.Show();
				}
			}
		}

		public void UpdateFullscreenDialogFlag()
		{
			bool isFullscreen = false;
			foreach (Dialog dialog in FindAllDialogs())
			{
				if (dialog.visible && dialog.isFullscreen)
				{
					isFullscreen = true;
					break;
				}
			}
			m_IsFullscreenDialogDisplayed = isFullscreen;
		}

		/// <summary>
		/// Logs the message and shows it in the information text for the given seconds.
		/// </summary>
		public void ShowInformation(string message, float seconds)
		{
			try
			{
				Debug.Log(message);
				if (m_InformationText)
				{
					m_InformationText.text = message;
					m_InformationText.gameObject.SetActive(true);
					if (m_InformationCoroutine != null)
					{
						StopCoroutine(m_InformationCoroutine);
					}
					m_InformationCoroutine = StartCoroutine(HideInformationCoroutine(seconds));
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private IEnumerator HideInformationCoroutine(float seconds)
		{
			yield return new WaitForSeconds(seconds);
			if (m_InformationText)
			{
				m_InformationText.gameObject.SetActive(false);
			}
			m_InformationCoroutine = null;
		}

		/// <summary>
		/// The dialogs under this object, hidden ones included, and the active dialogs elsewhere in the
		/// scene (root dialogs kept across scene loads).
		/// </summary>
		private List<Dialog> FindAllDialogs()
		{
			List<Dialog> dialogs = new List<Dialog>(GetComponentsInChildren<Dialog>(true));
			foreach (Dialog dialog in FindObjectsOfType<Dialog>())
			{
				if (!dialogs.Contains(dialog))
				{
					dialogs.Add(dialog);
				}
			}
			return dialogs;
		}
	}
}
