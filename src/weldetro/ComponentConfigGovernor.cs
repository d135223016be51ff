/*
 * Loads and stores the governor settings of the selected component: a mode dropdown, a head-RPM
 * target slider, a normal/RPM switch and three per-slot RPM sliders. Setup reads the stored
 * attribs for the selected component row into these controls and derives the sliders' maximum from
 * gear teeth and engine maximum RPM. A mode dropdown change is written at once and then Setup runs
 * again. Slider and switch changes only raise a dirty flag, and OnDisable writes them back when
 * the panel is hidden. The inherited isInitialising flag keeps the change handlers quiet while
 * Setup assigns control values.
 */
using weldetro;
using weldetro.json;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace weldetro
{
    public class ComponentConfigGovernor : ComponentConfigPanel
    {
        [SerializeField]
        private SettingsSwitch m_NormalSwitch = null;

        [SerializeField]
        private GameObject m_RpmPanel;

        [SerializeField]
        private GameObject m_NormalPanel;

        /// <summary>
        /// Set by OnGovernorRpmChanged and OnNormalSwitchChanged outside Setup. OnDisable writes
        /// anything only while it is true, then clears it.
        /// </summary>
        [SerializeField]
        private bool m_IsDirty = false;

        [SerializeField]
        private Dropdown m_GovernorModeDropdown = null;

        [SerializeField]
        private SettingsSlider m_GovernorRpmSlider = null;

        /// <summary>
        /// These three sliders map to ESCData.rpm1, rpm2 and rpm3. Setup sets their maximum only
        /// when it found a stored escdata record.
        /// </summary>
        [SerializeField]
        private SettingsSlider m_GovernorRpmSlider0 = null;
        [SerializeField]
        private SettingsSlider m_GovernorRpmSlider1 = null;
        [SerializeField]
        private SettingsSlider m_GovernorRpmSlider2 = null;

        /// <summary>
        /// Holds the numbers Setup uses to derive the slider maximum. FlEqGovReqHeadRPM starts at
        /// 1500 and is replaced by the stored value whenever the first Setup query returns a row.
        /// </summary>
        [SerializeField]
        private EscInfo esc = new EscInfo();


        /// <summary>
        /// Setup reads and writes the target RPM, the gear teeth, EngineMaxRPM, gearing and
        /// maxRPMSlider of this record.
        /// </summary>
        public class EscInfo
        {
            public float FlEqGovMode;
            public float FlEqGovReqHeadRPM = 1500;
            public float FlEqESCSlowRampTC = 2;
            public bool FlEqESCBraking;
            public float FlEqMainGearTeeth;
            public float FlEqPinionGearTeeth;
            public float EngineMaxRPM;
            public float FlightVoltage;
            public float KV;
            public float maxRPM;
            public float overheadThreshold;
            public float gearing;
            public float maxRPMSlider;
        }

        /// <summary>
        /// The base OnEnable starts the coroutine that calls Setup one frame and 0.1 s later.
        /// </summary>
        public override void OnEnable()
        {
            base.OnEnable();
        }

        /// <summary>
        /// Writes pending changes when the panel is hidden. It uses two separate try blocks, so an
        /// exception in the escdata/mode write still lets the target RPM and slot RPMs be written.
        /// Each exception is logged and not rethrown.
        /// </summary>
        public override void OnDisable()
        {
            base.OnDisable();

            if (m_IsDirty)
            {
                try
                {
                    ApplicationManager applicationManager = ApplicationManager.instance;
                    int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;
                    string selectedMotorComponentRowIdString = selectedMotorComponentRowId.ToString();

                    // Starts as a fresh object, so a missing or empty stored escdata still leaves
                    // a record to set the mode on and write. FromJson replaces it when a value
                    // exists.
                    ESCData escData = new ESCData();

                    {
                        // Unlike Setup, this read is also limited to the current model through the
                        // sim_states model_id subquery, which is the same scope updateAttribs
                        // writes to. Of the five columns, only escdata is read below.
                        string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqGovMode' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqGovMode," +
                            "(SELECT value FROM attribs WHERE title = 'FlEqGovReqHeadRPM' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqGovReqHeadRPM," +
                            "(SELECT value FROM attribs WHERE title = 'FlEqESCSlowRampTC' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqESCSlowRampTC," +
                            "(SELECT value FROM attribs WHERE title = 'FlEqESCBraking' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqESCBraking," +
                            "(SELECT value FROM attribs WHERE title = 'escdata' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "' AND model_id = (select value from sim_states where param = 'model_id')) as escdata";

                        json.query q = applicationManager.ExecuteQuery(query);
                        if (q != null)
                        {
                            // If several rows came back, the last row with non-empty escdata would
                            // win.
                            foreach (json.rows r in q.rows)
                            {
                                string escDataString = Util.GetFieldValue(r, "escdata");
                                if (!string.IsNullOrEmpty(escDataString))
                                {
                                    escData = JsonUtility.FromJson<ESCData>(escDataString);
                                }
                            }
                        }
                    }

                    // Switch on means normal mode and stores mode 1. Switch off shows the RPM
                    // panel and stores mode 0.
                    if (m_NormalSwitch.isOn == true)
                    {
                        m_NormalPanel.SetActive(true);
                        m_RpmPanel.SetActive(false);

                        if (escData != null)
                        {
                            escData.mode = 1;
                        }
                    }
                    else
                    {
                        m_NormalPanel.SetActive(false);
                        m_RpmPanel.SetActive(true);

                        if (escData != null)
                        {
                            escData.mode = 0;
                        }
                    }

                    // Stored as the text "true" or "false". Setup reads it back with
                    // GetSettingAsBool, and that value overrides the switch state taken from
                    // escdata.
                    applicationManager.SetSetting("normalMode", (m_NormalSwitch.isOn == false) ? "false" : "true");
                    
                    if (escData != null)
                    {
                        string applied = "true";

                        string escDataString = JsonUtility.ToJson(escData);

                        updateAttribs("escdata", escDataString, applied);


                        PluginEvent pluginEvent = new PluginEvent();
                        // The plugin receives the mode as text: "1" for normal, "0" for RPM.
                        pluginEvent.arg1 = escData.mode.ToString();
                        applicationManager.SendPluginEvent("setEscMode", pluginEvent);
                    }
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                try
                {
                    ApplicationManager applicationManager = ApplicationManager.instance;

                    // The main slider value is stored as the head-RPM target, whatever the current
                    // dropdown mode is.
                    float governorRpm = m_GovernorRpmSlider.GetValueAsFloat();
                    string title = "FlEqGovReqHeadRPM";
                    string value = governorRpm.ToString();
                    string applied = "true";
                    updateAttribs(title, value, applied);

                    // This second write replaces the escdata row with a new object, so it carries
                    // the switch's mode as the first write stored it.
                    ESCData escData = new ESCData();

                    escData.mode = (m_NormalSwitch.isOn == true) ? 1 : 0;
                    escData.rpm1 = m_GovernorRpmSlider0.GetValueAsFloat();
                    escData.rpm2 = m_GovernorRpmSlider1.GetValueAsFloat();
                    escData.rpm3 = m_GovernorRpmSlider2.GetValueAsFloat();

                    string escDataString = JsonUtility.ToJson(escData);

                    updateAttribs("escdata", escDataString, applied);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }

                // Cleared even if either block threw, so a failed write is not retried on a later
                // disable.
                m_IsDirty = false;
            }
        }

        public void SliderChanged(int val)
        {
        }

        public override void Start()
        {
            base.Start();
        }

        /// <summary>
        /// Runs three query blocks in order. The first stores the target RPM in esc, so the third
        /// block can compare the slider maximum against it. The second fills the dropdown, the
        /// target slider and the slot sliders. The third computes the maximum and applies the
        /// normalMode setting.
        /// </summary>
        public override void Setup()
        {
            isInitialising = true;

            ApplicationManager applicationManager = ApplicationManager.instance;

            ESCData escData = null;

            int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;
            string selectedMotorComponentRowIdString = selectedMotorComponentRowId.ToString();

            {
                // These reads match configured_model_id only, without the model_id condition that
                // OnDisable's read and updateAttribs use.
                string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqGovMode' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as FlEqGovMode," +
                "(SELECT value FROM attribs WHERE title = 'FlEqGovReqHeadRPM' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as FlEqGovReqHeadRPM";
                json.query q = applicationManager.ExecuteQuery(query);
                if (q != null)
                {
                    foreach (json.rows r in q.rows)
                    {
                        esc.FlEqGovReqHeadRPM = Util.GetFieldValueAsFloat(r, "FlEqGovReqHeadRPM");
                    }
                }
            }

            {
                string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqGovMode' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as FlEqGovMode," +
                    "(SELECT value FROM attribs WHERE title = 'FlEqGovReqHeadRPM' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as FlEqGovReqHeadRPM," +
                    "(SELECT value FROM attribs WHERE title = 'escdata' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as escdata";
                json.query q = applicationManager.ExecuteQuery(query);
                if (q != null)
                {
                    foreach (json.rows r in q.rows)
                    {
                        string fieldValue = Util.GetFieldValue(r, "FlEqGovMode");
                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            // int.Parse throws on text that is not a whole number, such as "1.0".
                            m_GovernorModeDropdown.value = int.Parse(fieldValue);
                        }

                        fieldValue = Util.GetFieldValue(r, "FlEqGovReqHeadRPM");
                        if (!string.IsNullOrEmpty(fieldValue))
                        {
                            float govReqHeadRPM = float.Parse(fieldValue);
                            m_GovernorRpmSlider.SetValue(govReqHeadRPM);
                        }

                        // escData is declared outside the loop, so a row with empty escdata keeps
                        // the record parsed from an earlier row.
                        string escDataString = Util.GetFieldValue(r, "escdata");
                        if (!string.IsNullOrEmpty(escDataString))
                        {
                            escData = JsonUtility.FromJson<ESCData>(escDataString);
                        }

                        if(escData != null)
                        {
                            // A non-zero mode turns the switch on. The normalMode setting read
                            // further down replaces this state.
                            m_NormalSwitch.isOn = escData.mode != 0;
                            m_GovernorRpmSlider0.SetValue(escData.rpm1);
                            m_GovernorRpmSlider1.SetValue(escData.rpm2);
                            m_GovernorRpmSlider2.SetValue(escData.rpm3);
                        }
                    }
                }
            }

            {

                // These values are matched on the current model only, not on the selected
                // component, so they come from whichever component of the model holds them.
                string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqMainGearTeeth' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqMainGearTeeth," +
                "(SELECT value FROM attribs WHERE title = 'FlEqPinionGearTeeth' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqPinionGearTeeth," +
                "(SELECT value FROM attribs WHERE title = 'EngineMaxRPM' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as EngineMaxRPM";

                json.query q = applicationManager.ExecuteQuery(query);
                if (q != null)
                {
                    foreach (json.rows r in q.rows)
                    {
                        esc.FlEqMainGearTeeth = Util.GetFieldValueAsInt(r, "FlEqMainGearTeeth");
                        esc.FlEqPinionGearTeeth = Util.GetFieldValueAsInt(r, "FlEqPinionGearTeeth");
                        esc.EngineMaxRPM = Util.GetFieldValueAsInt(r, "EngineMaxRPM");
                        // The teeth counts are read as ints but held in floats, so this is float
                        // division. For example, main 150 and pinion 12 give gearing 12.5;
                        // EngineMaxRPM 30000 then gives 2400, doubled to 4800.
                        esc.gearing = esc.FlEqMainGearTeeth / esc.FlEqPinionGearTeeth;
                        esc.maxRPMSlider = esc.EngineMaxRPM / esc.gearing;
                        esc.maxRPMSlider *= 2;
                    }
                }

                // The slider maximum is never below the stored target, so a saved RPM is not
                // clipped when the slider range is set. No stored gear teeth give 0 / 0, which
                // also falls back to the target.
                if(float.IsNaN(esc.maxRPMSlider) || esc.maxRPMSlider < esc.FlEqGovReqHeadRPM)
                {
                    esc.maxRPMSlider = esc.FlEqGovReqHeadRPM;
                }

                m_GovernorRpmSlider.maxValue = esc.maxRPMSlider;

                // Without a stored escdata record, the three slot sliders keep whatever maximum
                // they already had.
                if(escData != null)
                {
                    m_GovernorRpmSlider0.maxValue = esc.maxRPMSlider;
                    m_GovernorRpmSlider1.maxValue = esc.maxRPMSlider;
                    m_GovernorRpmSlider2.maxValue = esc.maxRPMSlider;
                }


                // Applied while isInitialising is still true, so the switch handler does not mark
                // the panel dirty.
                bool normalMode = applicationManager.GetSettingAsBool("normalMode");
                m_NormalSwitch.isOn = normalMode;


                if (m_NormalSwitch.isOn == true)
                {
                    m_NormalPanel.SetActive(true);
                    m_RpmPanel.SetActive(false);
                }
                else
                {
                    m_NormalPanel.SetActive(false);
                    m_RpmPanel.SetActive(true);
                }

                isInitialising = false;
            }
        }

        /// <summary>
        /// Writes FlEqGovMode at once. Mode 0 locks the slider and stores a target of 0. Mode 1
        /// unlocks it and stores the slider value. Mode 2 locks it and leaves the stored target
        /// alone.
        /// </summary>
        public void OnGovernorModeChanged(int val)
        {
            if (isInitialising == true)
            {
                return;
            }

            ApplicationManager applicationManager = ApplicationManager.instance;

            {
                string title = "FlEqGovMode";
                string value = m_GovernorModeDropdown.value.ToString();
                string applied = "true";
                updateAttribs(title, value, applied);
            }

            switch (m_GovernorModeDropdown.value)
            {
                case 0:

                    m_GovernorRpmSlider.slider.interactable = false;

                    updateAttribs("FlEqGovReqHeadRPM", "0", "true");

                    break;

                case 1:

                    m_GovernorRpmSlider.slider.interactable = true;

                    {
                        float governorRpm = m_GovernorRpmSlider.GetValueAsFloat();
                        string title = "FlEqGovReqHeadRPM";
                        string value = governorRpm.ToString();
                        string applied = "true";
                        updateAttribs(title, value, applied);
                    }

                    break;

                case 2:

                    m_GovernorRpmSlider.slider.interactable = false;

                    break;
            }
            // The updateAttribs writes are queued, but they run before the next synchronous query.
            // Setup's reads therefore see the values just written.
            Setup();
        }

        public void OnEscStartMode(int val)
        {

        }

        /// <summary>
        /// Only flags the change; OnDisable does the write.
        /// </summary>
        public void OnGovernorRpmChanged()
        {
            if (isInitialising == true)
            {
                return;
            }

            m_IsDirty = true;
        }

        public void OnNormalSwitchChanged()
        {
            if (isInitialising == true)
            {
                return;
            }

            m_IsDirty = true;
        }

    }
}
