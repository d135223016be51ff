using System;
using System.Text;
using UnityEngine;
using UnityEngine.UI;

namespace weldetro
{
	/// <summary>
	/// Information panel of the component configuration dialog: shows the selected component's
	/// descriptive attributes (getComponentInformationQuery) as "title: value" lines.
	/// ComponentConfigPinion calls Setup to reload it after a pinion change.
	/// </summary>
	public class ComponentInfo : ComponentConfigPanel
	{
		[SerializeField] private Text m_InformationText = null;

		public override void Setup()
		{
			try
			{
				json.query q = getComponentInformationQuery();
				if (m_InformationText && q != null)
				{
					StringBuilder text = new StringBuilder();
					foreach (json.rows r in q.rows)
					{
						text.Append(Util.GetFieldValue(r, "title")).Append(": ").Append(Util.GetFieldValue(r, "value")).Append('\n');
					}
					m_InformationText.text = text.ToString();
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
