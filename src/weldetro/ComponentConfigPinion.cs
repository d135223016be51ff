/*
 * Pinion panel that lists the allowed tooth counts. When a count is chosen, it stores the count
 * and a label such as "13T", then recomputes FlEqGovMaxHeadRPM. Setup fills the dropdown from the
 * component's or reference model's PinionSizes. readInfo loads the model's gear, engine, voltage
 * and KV values into rpms. The change handler writes, rereads, runs the nitro or electric
 * calculation, and then refreshes the component info panel.
 */
using weldetro;
using weldetro.json;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace weldetro
{
    public class ComponentConfigPinion : ComponentConfigPanel
    {
        [SerializeField]
        private Dropdown m_PinionTeethDropdown;

        /// <summary>
        /// Serialized, so the inputs and results of the last calculation can be seen in the
        /// inspector.
        /// </summary>
        [Serializable]
        public class RPMValues
        {
            public float FlEqMainGearTeeth;
            public float FlEqPinionGearTeeth;
            public float EngineMaxRPM;
            public float KV;
            public float maxRPM;
            public float FlightVoltage;
            public float overheadThreshold;
            public float gearing;
            public float maxRPMResult;
            public bool FlEqNitro;
        }

        [SerializeField]
        private RPMValues rpms = new RPMValues();

        /// <summary>
        /// Kept in the same order as the dropdown options, so a dropdown index maps directly to its
        /// tooth text.
        /// </summary>
        private List<string> m_PinionTeethDropdownOptions = new List<string>();

        /// <summary>
        /// Scoped to the current model, not to the selected component. FlightVoltage is summed over
        /// every matching attrib; for example, two 22.2 V packs give 44.4.
        /// </summary>
        void readInfo()
        {
            ApplicationManager applicationManager = ApplicationManager.instance;

            string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqMainGearTeeth' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqMainGearTeeth," +
            "(SELECT value FROM attribs WHERE title = 'FlEqPinionGearTeeth' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqPinionGearTeeth," +
            "(SELECT value FROM attribs WHERE title = 'EngineMaxRPM' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as EngineMaxRPM, " +
            "(SELECT value FROM attribs WHERE title = 'FlEqNitro' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlEqNitro, " +
            "(SELECT sum(value) FROM attribs WHERE title = 'FlightVoltage' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as FlightVoltage, " +
            "(SELECT value FROM attribs WHERE title = 'KV' AND applied = 'true' AND model_id = (select value from sim_states where param = 'model_id')) as KV";

            json.query q = applicationManager.ExecuteQuery(query);
            if (q != null)
            {
                foreach (json.rows r in q.rows)
                {
                    rpms.FlEqMainGearTeeth = Util.GetFieldValueAsFloat(r, "FlEqMainGearTeeth");
                    rpms.FlEqPinionGearTeeth = Util.GetFieldValueAsFloat(r, "FlEqPinionGearTeeth");
                    rpms.EngineMaxRPM = Util.GetFieldValueAsFloat(r, "EngineMaxRPM");
                    rpms.FlightVoltage = Util.GetFieldValueAsFloat(r, "FlightVoltage");
                    rpms.KV = Util.GetFieldValueAsFloat(r, "KV");
                    rpms.FlEqNitro = Util.GetFieldValueAsBool(r, "FlEqNitro");
                }
            }
        }

        public override void Setup()
        {
            isInitialising = true;

            ApplicationManager applicationManager = ApplicationManager.instance;
            ModelController modelController = applicationManager.modelController;
            Model model = modelController.modelAvatar;
            int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;
            string selectedMotorComponentRowIdString = selectedMotorComponentRowId.ToString();

            string query = string.Empty;

            // A row id of -1 means no component is selected. The sizes then come from refdb, keyed
            // by the model's reference id.
            if (selectedMotorComponentRowId != -1)
            {
                query = "SELECT (SELECT value FROM attribs WHERE title = 'PinionSizes' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as PinionSizes, (SELECT value FROM attribs WHERE title = 'FlEqPinionGearTeeth' AND applied = 'true' AND configured_model_id = '" + selectedMotorComponentRowIdString + "') as FlEqPinionGearTeeth";
            }
            else
            {
                query = "SELECT (SELECT value FROM refdb.attribs WHERE title = 'PinionSizes' AND applied = 'true' AND model_id = '" + model.referenceModelSetupData.referenceId + "') as PinionSizes, (SELECT value FROM refdb.attribs WHERE title = 'FlEqPinionGearTeeth' AND applied = 'true' AND model_id = '" + model.referenceModelSetupData.referenceId + "') as FlEqPinionGearTeeth";
            }

            json.query q = applicationManager.ExecuteQuery(query);
            if (q != null)
            {
                foreach (json.rows r in q.rows)
                {
                    string pinionSizesString = Util.GetFieldValue(r, "PinionSizes");
                    if (!string.IsNullOrEmpty(pinionSizesString))
                    {
                        // For example, "12,13,--,14" gives the options 12, 13 and 14, because "--"
                        // is skipped. Spaces are kept, so "12, 13" yields " 13", which does not
                        // match a stored "13".
                        string[] teethOptions = pinionSizesString.Split(new char[] { ',' });

                        // Both lists are cleared together to keep their indexes aligned.
                        m_PinionTeethDropdown.options.Clear();
                        m_PinionTeethDropdownOptions.Clear();

                        foreach (string teethOption in teethOptions)
                        {
                            if (teethOption == "--")
                            {
                                continue;
                            }
                            m_PinionTeethDropdownOptions.Add(teethOption);
                            m_PinionTeethDropdown.options.Add(new Dropdown.OptionData(teethOption));
                        }

                        pinionSizesString = Util.GetFieldValue(r, "FlEqPinionGearTeeth");
                        // This is an exact text match. A stored count that is not in the list
                        // leaves the dropdown on its previous selection. Setting value here while
                        // isInitialising is true keeps OnPinionTeethChanged from writing.
                        int indexPinionTeethDropdownOptions = m_PinionTeethDropdownOptions.IndexOf(pinionSizesString);
                        if (indexPinionTeethDropdownOptions >= 0)
                        {
                            m_PinionTeethDropdown.captionText.text = m_PinionTeethDropdown.options[indexPinionTeethDropdownOptions].text;
                            m_PinionTeethDropdown.value = indexPinionTeethDropdownOptions;
                        }
                    }
                }

            } //pinionSizes

            readInfo();
            isInitialising = false;

        }
        /// <summary>
        /// For example, main 150 and pinion 12 give gearing 12.5, and engine 30000 gives 2400. The
        /// update runs synchronously and touches every FlEqGovMaxHeadRPM row of the current model,
        /// whatever its component or applied flag.
        /// </summary>
        void calculateNitroMaxRPM()
        {
            rpms.gearing = rpms.FlEqMainGearTeeth / rpms.FlEqPinionGearTeeth;
            rpms.maxRPMResult = rpms.EngineMaxRPM / rpms.gearing;

            string query = "update attribs set value='" + Mathf.Round(rpms.maxRPMResult) + "' where title='FlEqGovMaxHeadRPM' AND model_id = (select value from sim_states where param = 'model_id')";
            ApplicationManager applicationManager = ApplicationManager.instance;
            applicationManager.ExecuteQuery(query);
        }

        /// <summary>
        /// For example, 22.2 V × 1200 KV gives 26640; divided by gearing 12.5 that is 2131.2,
        /// stored as 2131. overheadThreshold works out as 22.2/3.7 = 6 cells × 3.3 × 1200 = 23760,
        /// then /12.5 = 1900.8. It is kept only in rpms. maxRPM is floored at 1 when the voltage or
        /// KV is zero.
        /// </summary>
        void calculateElectricMaxRPM()
        {
            rpms.maxRPM = rpms.FlightVoltage * rpms.KV;
            rpms.overheadThreshold = (rpms.FlightVoltage / 3.7f) * 3.3f * rpms.KV;
            if (rpms.maxRPM < 1)
            {
                rpms.maxRPM = 1;
            }
            rpms.gearing = rpms.FlEqMainGearTeeth / rpms.FlEqPinionGearTeeth;
            rpms.overheadThreshold = rpms.overheadThreshold / rpms.gearing;
            rpms.maxRPMResult = rpms.maxRPM / rpms.gearing;

            string query = "update attribs set value='" + Mathf.Round(rpms.maxRPMResult) + "' where title='FlEqGovMaxHeadRPM' AND model_id = (select value from sim_states where param = 'model_id')";
            ApplicationManager applicationManager = ApplicationManager.instance;
            applicationManager.ExecuteQuery(query);
        }

        public void OnPinionTeethChanged(int val)
        {
            try
            {
                if (isInitialising == true)
                {
                    return;
                }

                ApplicationManager applicationManager = ApplicationManager.instance;

                // The tooth text is looked up through the parallel list. An index outside it
                // throws, and the catch below logs the exception.
                string value = m_PinionTeethDropdownOptions[m_PinionTeethDropdown.value];

                {
                    // update FlEqPinionGearTeeth attrib
                    string title = "FlEqPinionGearTeeth";
                    string applied = "true";

                    updateAttribs(title, value, applied);
                }
                {
                    // add T
                    string title = "Label";
                    string applied = "true";

                    // The label gets the count plus "T", such as "13T". FlEqPinionGearTeeth is
                    // then written a second time with the same value.
                    updateAttribs(title, (value + "T"), applied);
                    updateAttribs("FlEqPinionGearTeeth", value, applied);

                    // Runs after the updates so the new pinion count feeds the calculation.
                    readInfo();
                    if (rpms.FlEqNitro)
                    {
                        calculateNitroMaxRPM();
                    }
                    else
                    {
                        calculateElectricMaxRPM();
                    }
                    // force update of Setup component
                    UIManager uiManager = UIManager.instance;
                    if (uiManager)
                    {
                        // Setup is called only when the UI manager, its component dialog and that
                        // dialog's ComponentInfo all exist.
                        ComponentInfo componentInfo = uiManager.componentConfig.componentInfo;
                        if (componentInfo)
                        {
                            componentInfo.Setup();
                        }
                    }

                }
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }

        }
        
    }
}
