/*
 * Edits flybarless controller settings stored in the attribs table, through ApplicationManager
 * queries. Enabling, starting or becoming visible runs a setup pass that deletes unapplied rows,
 * hands the stored VBar mode presets to FlEqHelperService, fills the response-mode dropdown and
 * requests each slider's stored value; replies return to OnQueryResult, which routes them by tag.
 * Picking a mode pushes that preset into the sliders and applied rows and notifies the plugin;
 * Apply writes every slider back, sends the mode, hides the dialog and resets the model.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections;
using System.Collections.Generic;

namespace weldetro {
	public class QuickFlybarless : UIDialog {
		[SerializeField] private Dropdown m_FlybarlessMode = null;
		/// <summary>
		/// Each slider's data string is both the attribs title its value is stored under and the
		/// suffix of the getValue_ tag that brings that value back to OnQueryResult.
		/// </summary>
		[SerializeField] private SettingsSlider[] m_Sliders = null;
		[SerializeField] private FlybarlessDialog m_FlybarlessDialog = null;
		/// <summary>
		/// Count equals the ten names before it and bounds SetupDialog's indexed loop, so m_Sliders
		/// needs at least ten entries for that loop.
		/// </summary>
		public enum SilderEnum {CyclicAgility, StickExponential, FlybarEmulation, CyclicMixing, AileronGain, ElevatorGain, AileronStopDamping, ElevatorStopDamping, CyclicDeadband, CollectiveManagement, Count}
        [SerializeField] string[] _VBarModeValues = new string[]{"VBarSportMode","VBarExpertMode","VBarProMode","VBarCustomMode" };
		[SerializeField] int m_CurrentResponseMode = 0;
		/// <summary>
		/// Raised while code rather than the user moves the dropdown or sliders;
		/// OnFlybarlessModeValueChanged and OnSliderChanged return at once while it is true.
		/// </summary>
		[SerializeField] private bool m_IsInitialising = false;

		public int currentResponseMode {
			get { return m_CurrentResponseMode; }
			set { m_CurrentResponseMode = value; }
		}
		public bool isInitialising {
			get { return m_IsInitialising; }
			set { m_IsInitialising = value; }
		}

		/// <summary>
		/// Doubles single quotes so the text can sit inside a quoted SQL literal, e.g. it's becomes
		/// it''s; null stays null, which concatenates as an empty string.
		/// </summary>
		private static string SqlEscape(string val) {
			return val == null ? null : val.Replace("'", "''");
		}

		private void OnBecameVisible() {
			Setup();
		}
		/// <summary>
		/// Unity calls OnEnable before Start on first activation, so on that pass Setup runs from
		/// both and two setup coroutines are started.
		/// </summary>
		void OnEnable() {
			Setup();
		}
		public override void Start() {
			try {
				base.Start();
				this.Setup();
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Synchronous form of the setup pass: it reads the response mode and the four presets in
		/// one blocking query, fills the dropdown, then asks for details and slider values through
		/// callbacks.
		/// </summary>
		private void SetupDialog() {
			try {
				this.isInitialising = true;

				this.removeUnappliedAttribs();

				ApplicationManager app = ApplicationManager.instance;
				FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();

				int respMode = 0;
				List<string> specialVars = new List<string>(){"ResponseMode" ,"VBarSportMode","VBarExpertMode","VBarProMode","VBarCustomMode"};

				int currentComponent = app.selectedComponentRowId;
				int modelConfig = app.modelConfigId;
                // Matches applied rows of the selected component plus applied preset rows of the
                // current model config, so one result carries both kinds.
                string query = "SELECT * FROM attribs WHERE "+
               "applied = 'true' AND ("+
               "configured_model_id = '"+currentComponent+"' OR ("+
               "title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode') AND "+
               "applied = 'true' AND "+
               "model_id = "+modelConfig+"))";

                weldetro.json.query getVBarSettingsResult = app.ExecuteQuery(query);

				// Rows whose title is not in specialVars are read and skipped; only ResponseMode
				// and the four preset titles act.
				foreach (weldetro.json.rows row in getVBarSettingsResult.rows) {
					string title = Util.GetFieldValue(row, "title");
					string value = Util.GetFieldValue(row, "value");

					//check vbar modes
					if (specialVars.IndexOf(title) != -1) {
						if (title != null) {
							switch (title) {
								case "ResponseMode":
									// A null or empty value counts as no ResponseMode row, as in
									// OnQueryResult.
									if (!string.IsNullOrEmpty(value)) {
										respMode = Int32.Parse(value);
									}
									break;
								case "VBarSportMode":
									// The mode keys "1" to "4" are 1-based, the same numbering as
									// ResponseMode and as the value + 1 key SetCurrentResponseMode
									// builds from a dropdown index.
									flEqHelperService.SetVBarModeValues(value, "1");
									break;
								case "VBarExpertMode":
									flEqHelperService.SetVBarModeValues(value, "2");
									break;
								case "VBarProMode":
									flEqHelperService.SetVBarModeValues(value, "3");
									break;
								case "VBarCustomMode":
									flEqHelperService.SetVBarModeValues(value, "4");
									break;
							}
						}
					}
				}

				flEqHelperService.currentResponseMode = (FlEqHelperService.ResponseModes)respMode;

				if (m_FlybarlessMode) {
					m_FlybarlessMode.options.Clear();
					foreach (string option in app.flybarlessOptions) {
						m_FlybarlessMode.options.Add(new Dropdown.OptionData(option));
					}

					// ResponseMode is 1-based and the dropdown 0-based: stored 3 gives index 2, a
					// missing value (0) gives -1, clamped up to 0, and anything past the option
					// count becomes the last option.
					int flybarlessIdx = Mathf.Clamp(respMode - 1, 0, app.flybarlessOptions.Length - 1);
					m_FlybarlessMode.captionText.text = app.flybarlessOptions[flybarlessIdx];
					m_FlybarlessMode.value = flybarlessIdx;
				}

				// The details query and the per-slider getAttribs calls answer through
				// OnQueryResult; the dropdown and sliders are set from those replies, matched by
				// tag.
				this.getDialogDetails("true");
				for (int idx = 0; idx < (int)SilderEnum.Count; idx++) {
					SettingsSlider slider = m_Sliders[idx];
					float rangedVal = slider.GetValueAsFloat();
					String data = slider.data;
					float val = 0f;
					string valueString = val.ToString();
					this.getAttribs(data, valueString, "true", "getValue_" + data);
				}
				this.isInitialising = false;
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Coroutine form of SetupDialog used by Setup: the same steps, with a frame yielded after
		/// the row loop and after filling the dropdown, and null slider entries skipped instead of
		/// indexing by SilderEnum.
		/// </summary>
		private IEnumerator SetupDialogCoroutine() {

			this.isInitialising = true;

			this.removeUnappliedAttribs();

			ApplicationManager applicationManager = ApplicationManager.instance;
			FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();

			int respMode = 0;
			List<string> specialVars = new List<string>(){"ResponseMode" ,"VBarSportMode","VBarExpertMode","VBarProMode","VBarCustomMode"};

			int currentComponent = applicationManager.selectedComponentRowId;
			int modelConfig = applicationManager.modelConfigId;
            string query = "SELECT * FROM attribs WHERE "+
           "applied = 'true' AND ("+
           "configured_model_id = '"+currentComponent+"' OR ("+
           "title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode') AND "+
           "applied = 'true' AND "+
           "model_id = "+modelConfig+"))";

            weldetro.json.query getVBarSettingsResult = applicationManager.ExecuteQuery(query);

			foreach (weldetro.json.rows row in getVBarSettingsResult.rows) {
				string title = Util.GetFieldValue(row, "title");
				string value = Util.GetFieldValue(row, "value");

				//check vbar modes
				if (specialVars.IndexOf(title) != -1) {
					if (title != null) {
						switch (title) {
							case "ResponseMode":
								if (!string.IsNullOrEmpty(value)) {
									respMode = Int32.Parse(value);
								}
								break;
							case "VBarSportMode":
								flEqHelperService.SetVBarModeValues(value, "1");
								break;
							case "VBarExpertMode":
								flEqHelperService.SetVBarModeValues(value, "2");
								break;
							case "VBarProMode":
								flEqHelperService.SetVBarModeValues(value, "3");
								break;
							case "VBarCustomMode":
								flEqHelperService.SetVBarModeValues(value, "4");
								break;
						}
					}
				}
			}
			// The dropdown and slider steps run on later frames while isInitialising stays raised.
			yield return null;

			flEqHelperService.currentResponseMode = (FlEqHelperService.ResponseModes)respMode;

			if (m_FlybarlessMode) {
				m_FlybarlessMode.options.Clear();
				foreach (string option in applicationManager.flybarlessOptions) {
					m_FlybarlessMode.options.Add(new Dropdown.OptionData(option));
				}

				// Index 0 is shown first; the stored mode replaces it when the getVBarSettings
				// reply reaches OnQueryResult.
				int flybarlessIdx = 0;
				m_FlybarlessMode.captionText.text = applicationManager.flybarlessOptions[flybarlessIdx];
				m_FlybarlessMode.value = flybarlessIdx;
			}
			yield return null;

			this.getDialogDetails("true");

			foreach (SettingsSlider slider in m_Sliders) {
				if (slider) {
					float rangedVal = slider.GetValueAsFloat();
					String data = slider.data;
					float val = 0f;
					string valueString = val.ToString();
					this.getAttribs(data, valueString, "true", "getValue_" + data);
				}
			}
			this.isInitialising = false;
		}

		private void Setup() {
			try {
				// StartCoroutine runs the coroutine at once up to its first yield, so the deletes,
				// the preset query and the row loop finish inside this call.
				StartCoroutine(this.SetupDialogCoroutine());
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		public void	OnSliderChanged() {
			try {
				if (isInitialising) {
					return;
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Deletes unapplied rows of the model named by sim_states' model_id: first those in the
		/// configured model holding the flybarctrl attrib, then that model's preset rows. Their
		/// reply tags match neither getValue_ nor getVBarSettings.
		/// </summary>
		public void	removeUnappliedAttribs() {
			try {
				ApplicationManager app = ApplicationManager.instance;

				if (app) {
					string query = "DELETE FROM attribs "+
									"WHERE applied = 'false' "+
									"AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id')) "+
									"AND model_id = (select value from sim_states where param = 'model_id')";
					app.ExecuteQuery("deleteUnappliedAttribs", query, this.OnQueryResult);

					query = "DELETE FROM attribs "+
							"WHERE applied = 'false' "+
							"AND model_id = (select value from sim_states where param = 'model_id') "+
							"AND title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode')";
					app.ExecuteQuery("deleteUnappliedAttribsVBar", query, this.OnQueryResult);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Rebuilds the unapplied copy: unapplied rows of every model are deleted, then the current
		/// model's applied flybarctrl and preset rows are inserted again with applied = 'false'.
		/// </summary>
		public void	addUnappliedAttribs() {
			try {
				ApplicationManager app = ApplicationManager.instance;

				string query = "DELETE FROM attribs WHERE applied = 'false'";
				app.ExecuteQuery("deleteAllUnappliedAttribs", query, this.OnQueryResult);

				//SELECTED CONFIG ATTRIBS
				query =
				"INSERT INTO attribs (title, value, ref_component_id, model_id, configured_model_id, applied) " +
				"SELECT title, value, ref_component_id, model_id, configured_model_id, 'false' FROM attribs " +
				"WHERE applied = 'true' " +
				"AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id')) "+
				"AND model_id = (select value from sim_states where param = 'model_id')";
				// The copy keeps every column but applied; issuing the delete first keeps copies
				// from an earlier call from piling up.
				app.ExecuteQuery("addUnappliedAttribs", query, this.OnQueryResult);

				query =
				"INSERT INTO attribs (title, value, ref_component_id, model_id, configured_model_id, applied) " +
				"SELECT title, value, ref_component_id, model_id, configured_model_id, 'false' FROM attribs " +
				"WHERE applied = 'true' " +
				"AND model_id = (select value from sim_states where param = 'model_id') " +
				"AND title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode')";
				app.ExecuteQuery("addUnappliedAttribsVBar", query, this.OnQueryResult);
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Builds a one-row result with five columns, each a subquery for the current model's
		/// ResponseMode or one preset at the given applied state; a missing attrib gives a NULL
		/// column. OnQueryResult reads the columns as field pairs named by these aliases.
		/// </summary>
		public void	getDialogDetails(string applied) {
			try {
				ApplicationManager app = ApplicationManager.instance;
				applied = SqlEscape(applied);

                string query = "SELECT " +
				"(SELECT value FROM attribs WHERE title = 'ResponseMode' AND applied = '"+applied+"' AND model_id = (select value from sim_states where param = 'model_id')) " +
				"as ResponseMode, " +
				"(SELECT value FROM attribs WHERE title = 'VBarSportMode' AND applied = '"+applied+"' AND model_id = (select value from sim_states where param = 'model_id')) " +
				"as VBarSportMode, " +
				"(SELECT value FROM attribs WHERE title = 'VBarExpertMode' AND applied = '"+applied+"' AND model_id = (select value from sim_states where param = 'model_id')) " +
				"as VBarExpertMode, " +
				"(SELECT value FROM attribs WHERE title = 'VBarProMode' AND applied = '"+applied+"' AND model_id = (select value from sim_states where param = 'model_id')) " +
				"as VBarProMode, " +
				"(SELECT value FROM attribs WHERE title = 'VBarCustomMode' AND applied = '"+applied+"' AND model_id = (select value from sim_states where param = 'model_id')) " +
				"as VBarCustomMode";

				app.ExecuteQuery("getVBarSettings", query, this.OnQueryResult);

			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Fetches rows with this title and applied state in the current model's flybarctrl
		/// configured model; the reply comes back under tag.
		/// </summary>
		private void	getAttribs(string title, string value, string applied, string tag) {
			ApplicationManager app = ApplicationManager.instance;

			string query = "select * from attribs where title='" + SqlEscape(title) + "' AND applied = '" + SqlEscape(applied) + "' AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id'))";
			app.ExecuteQuery(tag, query, this.OnQueryResult);
		}

		private void	updateAttribs(string title, string value, string applied, string tag) {
			ApplicationManager app = ApplicationManager.instance;

			// Every row matching title, applied state and configured model receives the same
			// value.
			string query = "update attribs set value = '" + SqlEscape(value) + "' where applied = '" + SqlEscape(applied) + "' AND title = '" + SqlEscape(title) + "' AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id'))";
			app.ExecuteQuery(tag, query, this.OnQueryResult);
		}

		private void	updateAttribsVBarMode(string applied) {
		}

		/// <summary>
		/// Shared callback for this dialog's queries: the slider pass acts only on a getValue_ tag
		/// naming a slider, the second pass only on getVBarSettings; errors are logged, not thrown.
		/// </summary>
		public override void OnQueryResult(string tag, string queryStr) {
			try {
				ApplicationManager app = ApplicationManager.instance;
				FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();

				if (flEqHelperService) {
					foreach (SettingsSlider slider in m_Sliders) {
						if (slider) {
							float rangedVal = slider.GetValueAsFloat();
							String data = slider.data;
							float val  = flEqHelperService.convertDialogToFlEq(data, rangedVal);
							string valStr = val.ToString();
							if (tag == "getValue_" + data) {
								weldetro.json.query result = JsonUtility.FromJson<weldetro.json.query>(queryStr);
								// Each row with a non-empty value replaces val, converted from the
								// stored figure to the dialog scale, so the last such row wins;
								// with no row or only empty values, val keeps the figure computed
								// from the slider's current position.
								foreach(var row in result.rows) {
									string value = Util.GetFieldValue(row, "value");
									if(!string.IsNullOrEmpty(value)) {
										val = float.Parse(value);
										val = flEqHelperService.convertFlEqToDialog(data, val);
									}
								}

								// The raised flag makes OnSliderChanged return at once if the
								// slider's change event reaches it.
								isInitialising = true;
								slider.SetValue(val);
								isInitialising = false;
							}
						}
					}
				}

				if (tag == "getVBarSettings") {
					try {
						weldetro.json.query result = JsonUtility.FromJson<weldetro.json.query>(queryStr);
						foreach (var row in result.rows) {
							foreach (var pair in row.fieldPairs) {
								string title = pair.name;
								string value = pair.value;
								if (title == "ResponseMode") {
									// A NULL or empty ResponseMode defaults to 1, which maps to
									// dropdown index 0; stored 4 maps to index 3.
									int respMode = 1;
									if(!string.IsNullOrEmpty(value)) {
										respMode = Int32.Parse(value);
									}
									currentResponseMode = respMode;
									if (m_FlybarlessMode) {
										int flybarlessIdx = respMode - 1;
										// An out-of-range mode leaves the dropdown untouched,
										// though currentResponseMode still takes the stored
										// number.
										if (flybarlessIdx >= 0 && flybarlessIdx < app.flybarlessOptions.Length) {
											m_FlybarlessMode.captionText.text = app.flybarlessOptions[flybarlessIdx];
											// Showing the stored mode is no user pick, so the change
											// handler does not apply its preset.
											isInitialising = true;
											m_FlybarlessMode.value = flybarlessIdx;
											isInitialising = false;
											m_FlybarlessMode.RefreshShownValue();
										}
									}
								} else if (title == "VBarSportMode") {
									// Preset values are comma-separated numbers; a null value or
									// non-numeric entry throws into the catch below, which logs it
									// and skips the rest of this reply's pairs.
									string[] data = value.Split(',');
									List<Property> properties = new List<Property>();
									for (int idx = 0; idx < data.Length; idx++) {
										string vbarEq = data[idx];
										float fval = float.Parse(vbarEq);
									}
								} else if (title == "VBarExpertMode") {
									string[] data = value.Split(',');
									List<float> vals = new List<float>();
									foreach (string vbarEq in data) {
										float fval = float.Parse(vbarEq);
										vals.Add(fval);
									}
								} else if (title == "VBarProMode") {
									string[] data = value.Split(',');
									List<float> vals = new List<float>();
									foreach (string vbarEq in data) {
										float fval = float.Parse(vbarEq);
										vals.Add(fval);
									}
								} else if (title == "VBarCustomMode") {
									string[] data = value.Split(',');
									List<float> vals = new List<float>();
									foreach (string vbarEq in data) {
										float fval = float.Parse(vbarEq);
										vals.Add(fval);
									}
								}
							}
						}
					} catch (Exception exc) {
						Debug.LogException(exc);
					}
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Ignores programmatic changes while isInitialising is raised, and reads the index from
		/// the dropdown itself rather than from val.
		/// </summary>
		public void OnFlybarlessModeValueChanged(int val) {
			try {
				if (this.isInitialising) {
					return;
				}
				if (m_FlybarlessMode) {
					ApplicationManager app = ApplicationManager.instance;
					string responseMode = app.flybarlessOptions[m_FlybarlessMode.value];

					SetCurrentResponseMode(m_FlybarlessMode.value);
				}
			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}

		/// <summary>
		/// Applies the preset for dropdown index value: each entry is pushed into
		/// FlEqHelperService, written to the applied attribs row and mirrored on the slider with
		/// the same data, then the plugin gets the mode name. The flag stays raised throughout and
		/// is lowered in finally even when a step throws.
		/// </summary>
		private void SetCurrentResponseMode(int value) {
			try {
				isInitialising = true;

				ApplicationManager app = ApplicationManager.instance;
				FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();
				if (flEqHelperService) {
					string flybarlessMode = (value + 1).ToString();
					// Index 0 looks up "1" and index 3 looks up "4"; a key missing from _VBarModes
					// throws and ends the pass before the plugin event.
					Dictionary<string, float> modeDict = flEqHelperService._VBarModes[flybarlessMode];
					int index = 0;
					foreach (string key in modeDict.Keys) {
						if (modeDict.ContainsKey(key)) {
							float dlgOriginal = modeDict[key];

							flEqHelperService.SetDialogFlEqValue(key, dlgOriginal, true);
							Debug.Log("setCurrentResponseMode: " + key + " = " + dlgOriginal);

							float val  = flEqHelperService.convertDialogToFlEq(key, dlgOriginal);
							string valStr = val.ToString();
							// This writes the applied rows at once, so choosing a mode changes
							// stored settings before Apply is pressed.
							this.updateAttribs(key, valStr, "true", "update" + key);
						}

						if(m_Sliders != null) {
							foreach (SettingsSlider slider in m_Sliders) {
								if (slider && slider.data == key) {
									float fleqVal = modeDict[key];
									float val = flEqHelperService.convertFlEqToDialog(slider.data, fleqVal);
									// Stick sensitivity uses its own scaling: 50 gives
									// Mathf.Round(43.05 + 0.5) = 44, while other keys go through
									// convertFlEqToDialog.
									if (key == "FlEqVBarStickSensitivity")
										slider.SetValue(Mathf.Round((fleqVal * 0.861f) + 0.50f));
									else
										slider.SetValue(val);
								}
							}
						}
						index++;
					}
				}

				// A null dropdown throws here, is logged, and no event is sent.
				string responseMode = app.flybarlessOptions[m_FlybarlessMode.value];
				PluginEvent msg = new PluginEvent();
				msg.arg1 = responseMode;
				app.SendPluginEvent("updateResponseMode", msg);
			} catch (Exception exc) {
				Debug.LogException(exc);
			} finally {
				isInitialising = false;
			}
		}

		/// <summary>
		/// Synchronous form of ApplySettingsCoroutine. Unlike the loops with null checks, a null
		/// entry in m_Sliders throws here.
		/// </summary>
		private void ApplySettings() {
			ApplicationManager app = ApplicationManager.instance;
			DatabaseManager db = DatabaseManager.instance;
			FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();
			int modelConfig = app.modelConfigId;
			string sql = string.Empty;
			foreach (SettingsSlider slider in m_Sliders) {
				float rangedVal = slider.GetValueAsFloat();
				float val  = flEqHelperService.convertDialogToFlEq(slider.data, rangedVal);
				string valStr = val.ToString();

				string query = "update attribs set value = '" + SqlEscape(valStr) + "' where applied = 'true' " +
				"AND title = '" + SqlEscape(slider.data) + "' "+
				"AND configured_model_id = (select " +
				"configured_model_id from attribs where value = 'flybarctrl' and model_id = " + modelConfig + ");";
				// Here the configured model comes from app.modelConfigId rather than the
				// sim_states lookup; each statement ends with a semicolon and newline so the whole
				// batch goes to ExecuteQueryDML in one call.
				sql += query + "\n";
			}
			db.ExecuteQueryDML(sql);

			PluginEvent msg = new PluginEvent();
			{
				string responseMode = app.flybarlessOptions[m_FlybarlessMode.value];
				msg.arg1 = responseMode;
				// arg2 is the 1-based mode number beside the option name in arg1, e.g. dropdown
				// index 2 sends "3".
				msg.arg2 = (m_FlybarlessMode.value + 1).ToString();
				app.SendPluginEvent("updateResponseMode", msg);
			}

			dialog.Hide();
			app.ResetModel();
		}

		/// <summary>
		/// Apply path used by ClickApply; a first yield defers all work to the next frame, and
		/// later yields split building, executing, sending and closing. With no catch, an exception
		/// ends the coroutine and Hide and ResetModel do not run.
		/// </summary>
		private IEnumerator ApplySettingsCoroutine() {
			yield return null;
			ApplicationManager applicationManager = ApplicationManager.instance;
			DatabaseManager db = DatabaseManager.instance;
			FlEqHelperService flEqHelperService = this.GetComponent<FlEqHelperService>();
			int modelConfig = applicationManager.modelConfigId;
			string sql = string.Empty;
			foreach (SettingsSlider slider in m_Sliders) {
				float rangedVal = slider.GetValueAsFloat();
				float val  = flEqHelperService.convertDialogToFlEq(slider.data, rangedVal);
				string valStr = val.ToString();

				string query = "update attribs set value = '" + SqlEscape(valStr) + "' where applied = 'true' " +
				"AND title = '" + SqlEscape(slider.data) + "' "+
				"AND configured_model_id = (select " +
				"configured_model_id from attribs where value = 'flybarctrl' and model_id = " + modelConfig + ");";
				sql += query + "\n";
			}
			yield return null;

			db.ExecuteQueryDML(sql);

			yield return null;

			PluginEvent msg = new PluginEvent();
			{
				string responseMode = applicationManager.flybarlessOptions[m_FlybarlessMode.value];
				msg.arg1 = responseMode;
				msg.arg2 = (m_FlybarlessMode.value + 1).ToString();
				applicationManager.SendPluginEvent("updateResponseMode", msg);
			}
			yield return null;

			dialog.Hide();
			applicationManager.ResetModel();
		}
		public void	ClickApply() {
			try {
				// The try covers only starting the coroutine; since it yields first, its errors
				// arise in later frames, not here.
				StartCoroutine(ApplySettingsCoroutine());

			} catch (Exception exc) {
				Debug.LogException(exc);
			}
		}
	}
}
