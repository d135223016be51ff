using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Helper of the flybarless dialogs (ComponentConfigFlybarless, QuickFlybarless), found on the
	/// same object with GetComponent. It converts slider values between the dialog's units and the
	/// flight equation's (FlEq) units stored in attribs, keeps the four VBar response-mode presets
	/// and writes preset values to the flybarless controller's attribs rows of the current model.
	/// </summary>
	public class FlEqHelperService : MonoBehaviour
	{
		/// <summary>
		/// Response mode; 1 to 4 are the presets "1" to "4" (VBarSportMode, VBarExpertMode,
		/// VBarProMode, VBarCustomMode) and 0 means none was stored.
		/// </summary>
		public enum ResponseModes
		{
			None = 0,
			Sport = 1,
			Expert = 2,
			Pro = 3,
			Custom = 4
		}

		private const string k_StickSensitivityTitle = "FlEqVBarStickSensitivity";

		/// <summary>
		/// The flight equation's stick sensitivity shows as input / 1.161 in the dialog (FlEq 100
		/// reads as about 86), as the dialogs' comments state.
		/// </summary>
		private const float k_StickSensitivityScale = 1.161f;

		/// <summary>
		/// Attribs titles of a preset's values, in the order of the comma-separated preset text.
		/// The first ten follow QuickFlybarless.SilderEnum; stick sensitivity is the one preset
		/// title the dialogs name outside it.
		/// </summary>
		[SerializeField]
		private string[] m_VBarModeTitles = new[]
		{
			"FlEqVBarCyclicAgility",
			"FlEqVBarStickExponential",
			"FlEqVBarFlybarEmulation",
			"FlEqVBarCyclicMixing",
			"FlEqVBarAileronGain",
			"FlEqVBarElevatorGain",
			"FlEqVBarAileronStopDamping",
			"FlEqVBarElevatorStopDamping",
			"FlEqVBarCyclicDeadband",
			"FlEqVBarCollectiveManagement",
			k_StickSensitivityTitle
		};

		[SerializeField]
		private ResponseModes m_CurrentResponseMode = ResponseModes.None;

		public ResponseModes currentResponseMode
		{
			get { return m_CurrentResponseMode; }
			set { m_CurrentResponseMode = value; }
		}

		/// <summary>
		/// Presets by mode key "1" to "4": FlEq value by attribs title, in m_VBarModeTitles order.
		/// </summary>
		public Dictionary<string, Dictionary<string, float>> _VBarModes = new Dictionary<string, Dictionary<string, float>>();

		/// <summary>
		/// Dialog value to the FlEq value stored in attribs. Titles other than stick sensitivity
		/// are stored as shown.
		/// </summary>
		public float convertDialogToFlEq(string title, float value)
		{
			if (title == k_StickSensitivityTitle)
			{
				return value * k_StickSensitivityScale;
			}

			return value;
		}

		/// <summary>
		/// FlEq value stored in attribs to the dialog value; the inverse of convertDialogToFlEq.
		/// </summary>
		public float convertFlEqToDialog(string title, float value)
		{
			if (title == k_StickSensitivityTitle)
			{
				return value / k_StickSensitivityScale;
			}

			return value;
		}

		/// <summary>
		/// Replaces the preset under modeKey with the comma-separated FlEq values (invariant
		/// culture), the n-th value going to the n-th preset title. Values past the last title are
		/// not kept; null or empty text gives an empty preset. A value that is not a number throws.
		/// </summary>
		public void SetVBarModeValues(string csvValues, string modeKey)
		{
			var preset = new Dictionary<string, float>();

			if (!string.IsNullOrEmpty(csvValues))
			{
				string[] values = csvValues.Split(',');
				int count = Math.Min(values.Length, m_VBarModeTitles.Length);

				for (int i = 0; i < count; i++)
				{
					preset[m_VBarModeTitles[i]] = float.Parse(values[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture);
				}
			}

			_VBarModes[modeKey] = preset;
		}

		/// <summary>
		/// Writes one FlEq value to the row of this title of the current model's flybarless
		/// controller (the configured model whose attribs row holds 'flybarctrl'). applied picks
		/// the applied ('true') or pending ('false') row. A missing row is not inserted.
		/// </summary>
		public void SetDialogFlEqValue(string title, float value, bool applied)
		{
			try
			{
				string sql = "UPDATE attribs SET value = $p0 WHERE title = $p1 AND applied = $p2" +
					" AND configured_model_id = (SELECT configured_model_id FROM attribs WHERE value = 'flybarctrl' AND model_id = (SELECT value FROM sim_states WHERE param = 'model_id'))";

				DatabaseManager.instance.ExecuteQueryDML(sql, FloatText(value), title, applied ? "true" : "false");
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		/// <summary>
		/// Writes a whole preset in one call: values[n] to the applied row of the n-th preset
		/// title of the flybarless controller of model modelConfigId (attribs.model_id). Values
		/// past the last title are not written.
		/// </summary>
		public void ApplyVBarModeValues(List<float> values, int modelConfigId)
		{
			try
			{
				if (values == null)
				{
					return;
				}

				var sql = new StringBuilder();
				var parameters = new List<object> { modelConfigId };
				int count = Math.Min(values.Count, m_VBarModeTitles.Length);

				for (int i = 0; i < count; i++)
				{
					sql.Append("UPDATE attribs SET value = $p" + parameters.Count + " WHERE applied = 'true' AND title = $p" + (parameters.Count + 1) +
						" AND configured_model_id = (SELECT configured_model_id FROM attribs WHERE value = 'flybarctrl' AND model_id = $p0);\n");
					parameters.Add(FloatText(values[i]));
					parameters.Add(m_VBarModeTitles[i]);
				}

				DatabaseManager.instance.ExecuteQueryDML(sql.ToString(), parameters.ToArray());
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}

		private static string FloatText(float value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}
}
