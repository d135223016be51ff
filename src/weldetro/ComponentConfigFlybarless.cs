/*
 * Builds and runs the settings panel for the flybarless controller. It gathers the serialized
 * slider and switch groups into two indexed arrays, loads their values from the attribs table when
 * Setup runs, and writes user changes back. Slider edits are queued by index and flushed by Update
 * at most once every three seconds; each value is converted from dialog units to FlEq units by the
 * FlEqHelperService on the same GameObject, and an applyFlybarless plugin event follows. Switch
 * and gyro-mode edits are written at once. Picking a response mode copies that mode's stored VBar
 * values into the helper and the sliders, then sends an updateResponseMode event. The inherited
 * isInitialising flag is held true while code sets controls, so the change handlers skip writing
 * back.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace weldetro
{
    public class ComponentConfigFlybarless : ComponentConfigPanel
    {
        /// <summary>
        /// SetupSliders joins groups M1 to M6 and then T1 to T4 in this order, so a slider's index
        /// in m_AllSliders depends on the group sizes set in the Inspector.
        /// </summary>
        [SerializeField]
        private SettingsSlider[] m_SlidersM1;

        [SerializeField]
        private SettingsSlider[] m_SlidersM2;

        [SerializeField]
        private SettingsSlider[] m_SlidersM3;

        [SerializeField]
        private SettingsSlider[] m_SlidersM4;

        [SerializeField]
        private SettingsSlider[] m_SlidersM5;

        [SerializeField]
        private SettingsSlider[] m_SlidersM6;

        [SerializeField]
        private SettingsSlider[] m_SlidersT1;

        [SerializeField]
        private SettingsSlider[] m_SlidersT2;

        [SerializeField]
        private SettingsSlider[] m_SlidersT3;

        [SerializeField]
        private SettingsSlider[] m_SlidersT4;

        /// <summary>
        /// SetupSliders rebuilds this combined list and sets each slider's eventData to its index
        /// here; Update uses the queued numbers as indices into this array.
        /// </summary>
        [SerializeField]
        private SettingsSlider[] m_AllSliders;

        /// <summary>
        /// SetupSwitches fills this list with the left, right and centre reverse switches, then the
        /// gyro-sense switch; SwitchValueChanged uses its index argument as a position in this
        /// array.
        /// </summary>
        [SerializeField]
        private SettingsSwitch[] m_AllSwitches;

        [SerializeField]
        private SettingsSwitch[] m_LeftServoReverse;

        [SerializeField]
        private SettingsSwitch[] m_RightServoReverse;

        [SerializeField]
        private SettingsSwitch[] m_CentreServoReverse;

        [SerializeField]
        private SettingsSwitch m_ReverseGyroSenseSwitch;

        [SerializeField]
        private Dropdown m_FlybarlessMode;

        [SerializeField]
        private Dropdown m_GyroMode;

        /// <summary>
        /// getDialogDetails stores the 1-based response mode here, read from the ResponseMode
        /// attribute; mode 1 maps to the first flybarlessOptions entry.
        /// </summary>
        [SerializeField]
        private int m_CurrentResponseMode;

        /// <summary>
        /// Slider and switch changes set this; Update clears it after flushing the queue and
        /// sending applyFlybarless.
        /// </summary>
        [SerializeField]
        private bool m_IsDirty;

        /// <summary>
        /// Time.time after which Update next checks isDirty; each check pushes it three seconds
        /// ahead.
        /// </summary>
        [SerializeField]
        private float m_NextUpdateTime;

        /// <summary>
        /// Indices into m_AllSliders waiting to be written; the list may hold repeats, which Update
        /// removes before writing.
        /// </summary>
        [SerializeField]
        private List<int> m_UpdateSliderQueue = new List<int>();

        public bool isDirty
        {
            get { return m_IsDirty; }
            set { m_IsDirty = value; }
        }

        public float nextUpdateTime
        {
            get { return m_NextUpdateTime; }
            set { m_NextUpdateTime = value; }
        }

        public int currentResponseMode
        {
            get { return m_CurrentResponseMode; }
            set { m_CurrentResponseMode = value; }
        }

        /// <summary>
        /// VBar mode attribute titles, listed in the order of the mode keys 1 to 4 that SetupDialog
        /// passes to SetVBarModeValues.
        /// </summary>
        [SerializeField]
        private string[] _VBarModeValues = new[] { "VBarSportMode", "VBarExpertMode", "VBarProMode", "VBarCustomMode" };

        /// <summary>
        /// Stored values for FlEqVBarStabilize; a value's index here is the gyro dropdown index, so
        /// "off" is 0 and "on" is 1.
        /// </summary>
        private List<string> m_GyroModeValues = new List<string>()
        {
            "off",
            "on"
        };

        /// <summary>
        /// Display labels paired by index with m_GyroModeValues.
        /// </summary>
        private List<string> m_GyroModeLabels = new List<string>()
        {
            "Normal",
            "Active Stability"
        };

        /// <summary>
        /// Doubles each single quote so the text can sit inside a quoted SQL literal; for example,
        /// it's becomes it''s. A null value is returned as null.
        /// </summary>
        private static string EscapeSqlValue(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// Builds m_AllSwitches, subscribes SwitchValueChanged to each switch, and gives each
        /// switch an eventData equal to its array index.
        /// </summary>
        private void SetupSwitches()
        {
            List<SettingsSwitch> switches = new List<SettingsSwitch>();

            switches.AddRange(m_LeftServoReverse);
            switches.AddRange(m_RightServoReverse);
            switches.AddRange(m_CentreServoReverse);
            // The gyro-sense switch goes last, so its index equals the total size of the three
            // reverse groups.
            switches.Add(m_ReverseGyroSenseSwitch);

            m_AllSwitches = switches.ToArray();

            int eventDataId = 0;

            foreach (var currentSwitch in m_AllSwitches)
            {
                currentSwitch.valueChanged += SwitchValueChanged;
                currentSwitch.eventData = eventDataId++;
            }
        }

        /// <summary>
        /// Builds m_AllSliders from the ten groups, subscribes SliderValueChanged to each slider,
        /// and numbers each slider's eventData from 0 in array order.
        /// </summary>
        private void SetupSliders()
        {
            List<SettingsSlider> sliders = new List<SettingsSlider>();

            sliders.AddRange(m_SlidersM1);
            sliders.AddRange(m_SlidersM2);
            sliders.AddRange(m_SlidersM3);
            sliders.AddRange(m_SlidersM4);
            sliders.AddRange(m_SlidersM5);
            sliders.AddRange(m_SlidersM6);

            sliders.AddRange(m_SlidersT1);
            sliders.AddRange(m_SlidersT2);
            sliders.AddRange(m_SlidersT3);
            sliders.AddRange(m_SlidersT4);

            m_AllSliders = sliders.ToArray();

            int eventDataId = 0;

            foreach (var currentSlider in m_AllSliders)
            {
                currentSlider.valueChanged += SliderValueChanged;
                currentSlider.eventData = eventDataId++;
            }
        }

        /// <summary>
        /// Builds both control arrays and subscribes their handlers after the base start-up;
        /// SetupDialog also builds them if they are still empty when it runs.
        /// </summary>
        public override void Start()
        {
            base.Start();
            SetupSliders();
            SetupSwitches();
        }

        /// <summary>
        /// Flushes queued slider edits in batches. Once Time.time passes nextUpdateTime, a dirty
        /// panel writes each distinct queued slider and then sends applyFlybarless.
        /// </summary>
        public override void Update()
        {
            if (nextUpdateTime < Time.time)
            {
                if (isDirty)
                {
                    var applicationManager = ApplicationManager.instance;

                    // Dragging slider 4 three times queues [4, 4, 4], which becomes [4], so only
                    // one write is made.
                    m_UpdateSliderQueue = m_UpdateSliderQueue.Distinct().ToList();

                    foreach (var id in m_UpdateSliderQueue)
                    {

                        var flEqHelperService = GetComponent<FlEqHelperService>();

                        var slider = m_AllSliders[id];
                        float val = slider.GetValueAsFloat();

                        // Attributes hold FlEq units, so the helper converts the slider's dialog
                        // value before it is stored under the slider's data title.
                        val = flEqHelperService.convertDialogToFlEq(slider.data, val);
                        string valStr = val.ToString();
                        updateAttribs(slider.data, valStr, "true", "update" + slider.data);
                    }
                    m_UpdateSliderQueue.Clear();

                    // This event is sent even when only a switch set isDirty and the queue was
                    // empty, because SwitchValueChanged has already written its own value.
                    applicationManager.SendPluginEvent("applyFlybarless", new PluginEvent());

                    isDirty = false;
                }

                // The next check is scheduled whether or not anything was written, so an edit can
                // wait up to three seconds. If a check runs at 10.0 s, the next is due after 13.0
                // s, and an edit made at 10.1 s is written in the first frame after 13.0 s.
                nextUpdateTime = Time.time + 3;
            }
        }

        /// <summary>
        /// Linear search that returns the first slider whose data equals name, or null when none
        /// matches.
        /// </summary>
        SettingsSlider GetSliderByName ( string name )
        {
            foreach (var slider in m_AllSliders)
            {
                if (slider.data == name)
                {
                    return slider;
                }
            }

            return null;
        }

        /// <summary>
        /// Same search over m_AllSwitches: returns the first match or null.
        /// </summary>
        SettingsSwitch GetSwitchByName(string name)
        {
            foreach (var s in m_AllSwitches)
            {
                if ( s.data == name )
                {
                    return s;
                }
            }

            return null;
        }

        // Non-co version.
        private void SetupDialog()
        {
            // Loads the panel in one call. It reads the VBar mode tables and the response mode
            // first, then the slider and switch values for the selected component, then the mode
            // and gyro dropdowns, and finally calls getDialogDetails. Setup holds isInitialising
            // while this runs, so any change handlers raised by the control setters return early.
            var applicationManager = ApplicationManager.instance;

            // Setup can run before Start, so the arrays are built here if they are still empty.
            if (m_AllSliders == null || m_AllSliders.Length == 0)
            {
                SetupSliders();
            }

            if (m_AllSwitches == null || m_AllSwitches.Length == 0)
            {
                SetupSwitches();
            }

            var flEqHelperService = GetComponent<FlEqHelperService>();

            // Without a FlEqHelperService on this GameObject nothing is loaded and the controls
            // keep their current values.
            if (flEqHelperService)
            {
                // Stays 0 when no ResponseMode row is read or its value is empty.
                var respMode = 0;

                List<string> specialVars = new List<string> { "ResponseMode", "VBarSportMode", "VBarExpertMode", "VBarProMode", "VBarCustomMode" };
                var currentComponent = applicationManager.selectedComponentRowId;

                // Returns every applied attribute of the selected component, plus the applied VBar
                // mode rows of the current sim model_id whichever component they belong to.
                string query =
                    "SELECT * FROM attribs WHERE applied = 'true' AND (configured_model_id = '"+currentComponent+"' OR (title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode') AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')))";

                var getVBarSettingsResult = applicationManager.ExecuteQuery(query);

                foreach (var row in getVBarSettingsResult.rows)
                {


                    var title = Util.GetFieldValue(row, "title");
                    var value = Util.GetFieldValue(row, "value");

                    if (specialVars.IndexOf(title) != -1 && title != null)
                    {
                        //read title in as special - VBar settings
                        switch (title)
                        {
                            case "ResponseMode":
                                // An empty value counts as no ResponseMode row. int.Parse throws on
                                // a non-numeric value; Setup catches it, and loading stops there.
                                if (!string.IsNullOrEmpty(value))
                                {
                                    respMode = int.Parse(value);
                                }
                                break;
                            case "VBarSportMode":
                                // Mode keys 1 to 4 stored here are the keys SetCurrentResponseMode
                                // later reads as the dropdown index plus one.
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

                // The stored integer is cast straight to the enum; it is 0 when no ResponseMode
                // row was read.
                flEqHelperService.currentResponseMode = (FlEqHelperService.ResponseModes)respMode;

                // A second pass over only this component's applied attributes, matching each title
                // to a control.
                string getAttribsQuery = "SELECT * FROM attribs WHERE applied = 'true' AND configured_model_id = '" + currentComponent + "'";

                var getAttribsResult = applicationManager.ExecuteQuery(getAttribsQuery);

                // Find the sliders.
                foreach (var row in getAttribsResult.rows)
                {
                    var title = Util.GetFieldValue(row, "title");
                    var slider = GetSliderByName(title);

                    // A title may match a slider, a switch, both or neither; titles that match no
                    // control are ignored.
                    if (slider)
                    {
                        var value = Util.GetFieldValueAsFloat(row, "value");

                        // The stored FlEq value is converted back to dialog units before it is
                        // shown.
                        value = flEqHelperService.convertFlEqToDialog(title, value);
                        slider.SetValue(value);
                    }

                    var switch_ = GetSwitchByName( title );

                    if ( switch_)
                    {
                        string value = Util.GetFieldValue(row, "value");
                        switch_.SetValueAsString(value);
                    }
                }

                if (m_FlybarlessMode)
                {
                    // The options are rebuilt from flybarlessOptions on each load, so their order
                    // follows that array.
                    m_FlybarlessMode.options.Clear();

                    foreach (var item in applicationManager.flybarlessOptions)
                    {
                        m_FlybarlessMode.options.Add(new Dropdown.OptionData(item));
                    }

                    // Fix the indexing,
                    var optionIndex = Mathf.Clamp(respMode - 1, 0, applicationManager.flybarlessOptions.Length - 1);

                    // The clamp above maps the 1-based respMode into range: 0 (no row) gives index
                    // 0, 3 gives 2, and 9 with four options gives 3.
                    m_FlybarlessMode.captionText.text = applicationManager.flybarlessOptions[optionIndex];
                    m_FlybarlessMode.value = optionIndex;
                }

                // Gyro mode is read through getAttribs, which finds the component by its
                // flybarctrl row rather than by selectedComponentRowId.
                var gyroResult = getAttribs("FlEqVBarStabilize", string.Empty, "true", string.Empty);

                foreach (var row in gyroResult.rows)
                {
                    var value = Util.GetFieldValue(row, "value");

                    // With several rows the last one wins; a value other than "off" or "on" makes
                    // IndexOf return -1.
                    m_GyroMode.value = m_GyroModeValues.IndexOf(value);
                }

                // Runs last, so the model-wide ResponseMode it reads sets currentResponseMode and
                // can move the dropdown again.
                getDialogDetails("true");
            }
        }

        /// <summary>
        /// Variant of SetupDialog that spreads the work over frames; each yield return null resumes
        /// on a later frame. It reads slider and switch values one title at a time through
        /// getAttribs, sets each slider that has no row to 0, and puts the mode dropdown on its
        /// first option before getDialogDetails runs. It does not change isInitialising itself.
        /// </summary>
        private System.Collections.IEnumerator SetupDialogCoroutine()
        {
            var applicationManager = ApplicationManager.instance;

            if (m_AllSliders == null || m_AllSliders.Length == 0)
            {
                SetupSliders();
            }

            yield return null;

            if (m_AllSwitches == null || m_AllSwitches.Length == 0)
            {
                SetupSwitches();
            }

            yield return null;

            var flEqHelperService = GetComponent<FlEqHelperService>();

            if (flEqHelperService)
            {
                var respMode = 0;

                List<string> specialVars = new List<string> { "ResponseMode", "VBarSportMode", "VBarExpertMode", "VBarProMode", "VBarCustomMode" };
                var currentComponent = applicationManager.selectedComponentRowId;

                string query = "SELECT * FROM attribs WHERE applied = 'true' AND (configured_model_id = '" + currentComponent + "' OR (title IN ('VBarSportMode','VBarExpertMode','VBarProMode','VBarCustomMode') AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')))";

                var getVBarSettingsResult = applicationManager.ExecuteQuery(query);

                foreach (var row in getVBarSettingsResult.rows)
                {
                    var title = Util.GetFieldValue(row, "title");
                    var value = Util.GetFieldValue(row, "value");

                    if (specialVars.IndexOf(title) != -1 && title != null)
                    {
                        switch (title)
                        {
                            case "ResponseMode":
                                if (!string.IsNullOrEmpty(value))
                                {
                                    respMode = int.Parse(value);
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

                yield return null;

                flEqHelperService.currentResponseMode = (FlEqHelperService.ResponseModes)respMode;

                foreach (var slider in m_AllSliders)
                {
                    float sliderVal = slider.GetValueAsFloat();
                    string title = slider.data;
                    // Default used when getAttribs returns no row, so a slider with no stored
                    // value is set to 0.
                    float getVal = 0;
                    string valStr = getVal.ToString();


                    var getAttribsResult = getAttribs(title, valStr, "true", "getValue_" + title);

                    foreach (var row in getAttribsResult.rows)
                    {
                        string value = Util.GetFieldValue(row, "value");

                        // float.Parse throws on a non-numeric value, which ends the coroutine;
                        // with several rows the last one is used.
                        getVal = float.Parse(value);
                        getVal = flEqHelperService.convertFlEqToDialog(title, getVal);
                    }

                    slider.SetValue(getVal);
                }

                yield return null;

                foreach (var s in m_AllSwitches)
                {
                    var val = s.isOn;
                    var title = s.data;

                    // A switch with no matching row keeps its current state.
                    var getAttribsResult = getAttribs(title, "false", "true", "getValue_" + title);

                    foreach (var row in getAttribsResult.rows)
                    {
                        string value = Util.GetFieldValue(row, "value");

                        s.SetValueAsString(value);
                    }
                }

                yield return null;

                if (m_FlybarlessMode)
                {
                    m_FlybarlessMode.options.Clear();

                    foreach (var item in applicationManager.flybarlessOptions)
                    {
                        m_FlybarlessMode.options.Add(new Dropdown.OptionData(item));
                    }

                    var defaultIndex = 0;

                    m_FlybarlessMode.captionText.text = applicationManager.flybarlessOptions[defaultIndex];
                    m_FlybarlessMode.value = defaultIndex;
                }

                yield return null;

                var gyroResult = getAttribs("FlEqVBarStabilize", string.Empty, "true", string.Empty);

                foreach (var row in gyroResult.rows)
                {
                    var value = Util.GetFieldValue(row, "value");

                    m_GyroMode.value = m_GyroModeValues.IndexOf(value);
                }

                getDialogDetails("true");
            }
        }
        
        /// <summary>
        /// Switches the buttons to the close panel, then loads the dialog with isInitialising held
        /// true. The finally block clears the flag even when loading throws, so later edits are
        /// saved again.
        /// </summary>
        public override void Setup()
        {
            try
            {
                var uiManager = UIManager.instance;
                uiManager.componentConfig.componentConfigButtons.ShowClosePanel();
                isInitialising = true;
                SetupDialog();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
            finally
            {
                isInitialising = false;
            }
        }

        /// <summary>
        /// Synchronous lookup of applied rows with the given title, scoped to the component whose
        /// attribute value is 'flybarctrl' in the current sim model.
        /// </summary>
        private json.query getAttribs(string title, string value, string applied, string tag)
        {
            var applicationManager = ApplicationManager.instance;

            title = EscapeSqlValue(title);
            applied = EscapeSqlValue(applied);

            string select_query = "select * from attribs where title='" + title + "' AND applied = '" + applied + "' AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id'))";

            return applicationManager.ExecuteQuery(select_query);
        }

        /// <summary>
        /// Writes the value to the matching applied row in the same flybarctrl-scoped component
        /// that getAttribs reads, using ExecuteQueryAsync rather than ExecuteQuery.
        /// </summary>
        private void updateAttribs(string title, string value, string applied, string tag)
        {

            var applicationManager = ApplicationManager.instance;

            title = EscapeSqlValue(title);
            value = EscapeSqlValue(value);
            applied = EscapeSqlValue(applied);

            string update_query = "update attribs set value = '" + value + "' where applied = '" + applied + "' AND title = '" + title + "' AND configured_model_id = (select configured_model_id from attribs where value = 'flybarctrl' and model_id = (select value from sim_states where param = 'model_id'))";

            applicationManager.ExecuteQueryAsync(update_query);
        }

        /// <summary>
        /// Runs as the dialog is opened and not as the attributes are updated, thus will not
        /// need to be refreshed if attributes change while dialog is open.
        /// </summary>
        public void getDialogDetails(string applied)
        {
            var applicationManager = ApplicationManager.instance;
            var flEqHelperService = GetComponent<FlEqHelperService>();

            applied = EscapeSqlValue(applied);

            // Returns one row with five columns, each a scalar subquery on the current sim
            // model_id; a missing attribute comes back as NULL.
            string select_query = "SELECT (SELECT value FROM attribs WHERE title = 'ResponseMode' AND applied = '" + applied + "' AND model_id = (select value from sim_states where param = 'model_id')) as ResponseMode, (SELECT value FROM attribs WHERE title = 'VBarSportMode' AND applied = '" + applied + "' AND model_id = (select value from sim_states where param = 'model_id')) as VBarSportMode, (SELECT value FROM attribs WHERE title = 'VBarExpertMode' AND applied = '" + applied + "' AND model_id = (select value from sim_states where param = 'model_id')) as VBarExpertMode, (SELECT value FROM attribs WHERE title = 'VBarProMode' AND applied = '" + applied + "' AND model_id = (select value from sim_states where param = 'model_id')) as VBarProMode, (SELECT value FROM attribs WHERE title = 'VBarCustomMode' AND applied = '" + applied + "' AND model_id = (select value from sim_states where param = 'model_id')) as VBarCustomMode";
            var selectDialogDetailsResult = applicationManager.ExecuteQuery(select_query);

            foreach (var row in selectDialogDetailsResult.rows)
            {
                foreach (var field in row.fieldPairs)
                {
                    var attribName = field.name;
                    var attribValue = field.value;

                    if (attribName == "ResponseMode")
                    {
                        // A NULL or empty ResponseMode counts as mode 1, the first option.
                        var selectedVBarMode = string.IsNullOrEmpty(attribValue) ? 1 : int.Parse(attribValue);
                        currentResponseMode = selectedVBarMode;

                        if (m_FlybarlessMode)
                        {
                            // Fix the indexing,
                            var optionIndex = selectedVBarMode - 1;

                            // Modes out of range leave the dropdown unchanged: mode 2 selects
                            // index 1, while mode 0 gives -1 and is skipped.
                            if (optionIndex >= 0 && optionIndex < applicationManager.flybarlessOptions.Length)
                            {
                                m_FlybarlessMode.captionText.text = applicationManager.flybarlessOptions[optionIndex];
                                m_FlybarlessMode.value = optionIndex;
                            }
                        }
                    }
                    else if (attribName == "VBarSportMode")
                    {
                        // Each VBar mode column is a comma-separated list of numbers. A NULL
                        // column makes Split throw, and float.Parse throws on any non-numeric
                        // item; either exception leaves this method and goes to the caller.
                        string[] arr = attribValue.Split(',');

                        List<float> valsSport = new List<float>();

                        foreach (string str in arr)
                        {
                            float v = float.Parse(str);

                            valsSport.Add(v);
                        }
                    }
                    else if (attribName == "VBarExpertMode")
                    {
                        string[] arr = attribValue.Split(',');

                        List<float> valsSport = new List<float>();

                        foreach (string str in arr)
                        {
                            float v = float.Parse(str);

                            valsSport.Add(v);
                        }
                    }
                    else if (attribName == "VBarProMode")
                    {
                        string[] arr = attribValue.Split(',');

                        List<float> valsSport = new List<float>();

                        foreach (string str in arr)
                        {
                            float v = float.Parse(str);

                            valsSport.Add(v);
                        }
                    }
                    else if (attribName == "VBarCustomMode")
                    {
                        string[] arr = attribValue.Split(',');

                        List<float> valsSport = new List<float>();

                        foreach (string str in arr)
                        {
                            float v = float.Parse(str);

                            valsSport.Add(v);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reacts to a response-mode pick, taking m_FlybarlessMode.value as the 0-based mode index.
        /// Nothing happens while a load holds isInitialising.
        /// </summary>
        public void OnFlybarlessModeValueChanged(int val)
        {
            try
            {
                if (isInitialising)
                {
                    return;
                }

                if (m_FlybarlessMode)
                {
                    var applicationManager = ApplicationManager.instance;

                    var displayText = applicationManager.flybarlessOptions[m_FlybarlessMode.value];

                    // Updates
                    SetCurrentResponseMode(m_FlybarlessMode.value);

                    // Inform Rotor
                    PluginEvent change = new PluginEvent();

                    // The helper and sliders are updated before this event is sent; arg2 is the
                    // 1-based mode, so index 2 sends "3".
                    change.arg1 = displayText;
                    change.arg2 = ( m_FlybarlessMode.value + 1).ToString();

                    applicationManager.SendPluginEvent("updateResponseMode", change);
                }
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                // SetCurrentResponseMode may throw after raising isInitialising.
                isInitialising = false;
            }
        }

        /// <summary>
        /// Loads VBar mode value + 1 into the helper and the sliders, then applies the whole mode
        /// through ApplyVBarModeValues. It holds isInitialising so the slider setters queue
        /// nothing; index 0 reads key "1".
        /// </summary>
        private void SetCurrentResponseMode(int value)
        {
            isInitialising = true;

            var flEqHelperService = GetComponent<FlEqHelperService>();

            if (flEqHelperService)
            {
                string modeString = ( value + 1 ).ToString();

                var viewableDataDict = flEqHelperService._VBarModes[modeString];
                var viewableDataKeys = viewableDataDict.Keys;
                int j = 0;

                foreach (var title in viewableDataKeys)
                {
                    if (flEqHelperService._VBarModes[modeString].ContainsKey(title))
                    {
                        // Each title's FlEq value goes to the helper, with true as the third
                        // argument, before the matching sliders are set.
                        flEqHelperService.SetDialogFlEqValue(title, flEqHelperService._VBarModes[modeString][title], true);

                        Debug.Log("setCurrentResponseMode: " + title + " = " + flEqHelperService._VBarModes[modeString][title]);
                    }

                    if (m_AllSliders != null)
                    {
                        foreach (SettingsSlider s in m_AllSliders)
                        {
                            if (s)
                            {
                                if (s.data == title)
                                {
                                    //set and normalise it if required
                                    float flEqVal = flEqHelperService._VBarModes[modeString][title];
                                    float sliderVal = flEqHelperService.convertFlEqToDialog(s.data, flEqVal);


                                    //Stick sensitivity seems to ignore small inputs using FlEqVBar. FlEqVBar seems to be designed
                                    //to expect 0 - 1 for inputs that look like 0% to 86% (input/1.161), need to normalise then scale to set settings
                                    //so settings don't exceed upper and lower boundaries.
                                    if (title == "FlEqVBarStickSensitivity")
                                    {
                                        // For example, a stored 50 gives 50 × 0.861 + 0.5 = 43.55,
                                        // which rounds to 44; convertFlEqToDialog is not used for
                                        // this title.
                                        s.SetValue(Mathf.Round((flEqVal * 0.861f) + 0.5f));
                                    }
                                    else
                                    {
                                        s.SetValue(sliderVal);
                                    }
                                }
                            }

                        }
                    }

                    j++;
                }

                var applicationManager = ApplicationManager.instance;

                // Passes every value of the mode, in the dictionary's enumeration order, together
                // with modelConfigId.
                flEqHelperService.ApplyVBarModeValues(flEqHelperService._VBarModes[modeString].Values.ToList(), applicationManager.modelConfigId);
            }

            isInitialising = false;
        }


        /// <summary>
        /// Writes "off" or "on" for FlEqVBarStabilize at once for selectedComponentRowId. It does
        /// not set isDirty, so Update sends no applyFlybarless for this change.
        /// </summary>
        public void OnGyroModeValueChanged(int val)
        {
            if (isInitialising)
            {
                return;
            }

            if (m_GyroMode)
            {
                var applicationManager = ApplicationManager.instance;

                var displayText = m_GyroModeValues[m_GyroMode.value];

                var configuratorModelId = applicationManager.selectedComponentRowId;

                string query = "UPDATE attribs SET value = '" + displayText + "' WHERE title='FlEqVBarStabilize' AND configured_model_id = '" + configuratorModelId.ToString() + "'";

                applicationManager.ExecuteQuery(query);
            }
        }

        /// <summary>
        /// Only queues the slider's index and marks the panel dirty; the database write happens in
        /// the next Update window.
        /// </summary>
        public void SliderValueChanged(int val)
        {
            if (isInitialising)
            {
                return;
            }

            if (isInitialising)
            {
                return;
            }

            m_UpdateSliderQueue.Add(val);

            isDirty = true;
        }

        /// <summary>
        /// Writes the switch's string value at once, treating index as its position in
        /// m_AllSwitches. It then marks the panel dirty so the next Update window sends
        /// applyFlybarless.
        /// </summary>
        public void SwitchValueChanged(int index)
        {
            if (isInitialising)
            {
                return;
            }

            var applicationManager = ApplicationManager.instance;
            var switch_ = m_AllSwitches[index];

            string val = EscapeSqlValue(switch_.GetValueAsString());

            var configuratorModelId = applicationManager.selectedComponentRowId;

            // The title and value are escaped. The row is chosen by selectedComponentRowId,
            // whereas slider writes use the flybarctrl-scoped component.
            string query = "UPDATE attribs SET value = '" + val + "' WHERE title='" + EscapeSqlValue(switch_.data) + "' AND configured_model_id = '" + configuratorModelId.ToString() + "'";

            applicationManager.ExecuteQuery(query);

            isDirty = true;
        }

        /// <summary>
        /// Writes every slider and every switch regardless of the queue, then sends applyFlybarless
        /// once. The queue and isDirty are left as they are, so Update may write queued sliders
        /// again.
        /// </summary>
        public override void OnClickApply()
        {
            try
            {
                if (isInitialising)
                {
                    return;
                }

                var applicationManager = ApplicationManager.instance;

                var flEqHelperService = GetComponent<FlEqHelperService>();

                // Sliders
                foreach (var slider in m_AllSliders)
                {
                    float val = slider.GetValueAsFloat();

                    val = flEqHelperService.convertDialogToFlEq(slider.data, val);

                    string valStr = val.ToString();

                    updateAttribs(slider.data, valStr, "true", "update" + slider.data);
                }

                // Switches
                foreach (var s in m_AllSwitches)
                {
                    string val = EscapeSqlValue(s.GetValueAsString());

                    var configuratorModelId = applicationManager.selectedComponentRowId;

                    string query = "UPDATE attribs SET value = '" + val + "' WHERE title='" + EscapeSqlValue(s.data) + "' AND configured_model_id = '" + configuratorModelId.ToString() + "'";

                    applicationManager.ExecuteQuery(query);
                }

                applicationManager.SendPluginEvent("applyFlybarless", new PluginEvent());
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        public override void OnClickCancel()
        {
        }

        /// <summary>
        /// Sends applyFlybarless and switches the buttons back to apply and cancel; nothing happens
        /// while isInitialising is true.
        /// </summary>
        public override void OnConfigClose()
        {
            try
            {
                if (isInitialising)
                {
                    return;
                }

                var applicationManager = ApplicationManager.instance;
                var flEqHelperService = GetComponent<FlEqHelperService>();

                applicationManager.SendPluginEvent("applyFlybarless", new PluginEvent());

                var uiManager = UIManager.instance;
                uiManager.componentConfig.componentConfigButtons.ShowApplyCancelPanel();
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
