/*
 * Blade panel that hides its edit panel at start and asks the plugin to show the pitch gauge in
 * graphical or text form.
 */
using UnityEngine;
using UnityEngine.UI;
using weldetro;

namespace weldetro
{
	public class ComponentConfigMainBlades : ComponentConfigPanel
	{
		[SerializeField]
		private GameObject m_EditPanel = null;

		/// <summary>
		/// Overrides the base Start without calling it; the base Start body is empty.
		/// </summary>
		public override void Start()
		{
			if (m_EditPanel)
			{
				m_EditPanel.SetActive(false);
			}
		}

		public override void Update()
		{			
		}

		public void OnClickShowPitchGauge()
        {
			ApplicationManager applicationManager = ApplicationManager.instance;
			if (applicationManager)
            {
				PluginEvent pluginEvent = new PluginEvent();
				// Both buttons send "true". Only the event name decides which gauge is shown.
				pluginEvent.arg1 = "true";

				applicationManager.SendPluginEvent("showPitchGauge", pluginEvent);
			}
        }

		public void OnClickShowTextPitchGauge()
		{
			ApplicationManager applicationManager = ApplicationManager.instance;
			if (applicationManager)
			{
				PluginEvent pluginEvent = new PluginEvent();
				pluginEvent.arg1 = "true";

				applicationManager.SendPluginEvent("showTextPitchGauge", pluginEvent);
			}
		}
	}
}
