/*
 * Servo panel that offers a voltage option only for speeds the component has a value for, and
 * selects the stored voltage. Setup builds the options from getComponentInformationQuery and then
 * matches the stored Voltage attrib against them. OnClickServoVoltage writes the chosen label back
 * in the "6.0V" form that Setup recognises.
 */
using UnityEngine;
using UnityEngine.UI;
using weldetro;

namespace weldetro
{
    public class ComponentConfigServo : ComponentConfigPanel
    {
        [SerializeField]
        Dropdown m_VoltageDropdown = null;

        public override void Setup()
        {
            isInitialising = true;

            ApplicationManager applicationManager = ApplicationManager.instance;
            int selectedComponentRowId = applicationManager.selectedComponentRowId;

            if (m_VoltageDropdown)
            {
                // The rows arrive sorted by title, and "Speed 4.8V" < "Speed 6V" < "Speed 8V", so
                // the options always come out as 4.8V, 6V, 8V.
                m_VoltageDropdown.options.Clear();
                int voltageDropdownValue = 0;

                json.query q = getComponentInformationQuery();
                if (q != null)
                {
                    foreach (json.rows r in q.rows)
                    {
                        string title = Util.GetFieldValue(r, "title");
                        string value = Util.GetFieldValue(r, "value");

                        if (title == "Speed 4.8V")
                        {
                            // "--" marks a speed the servo has no value for, so that voltage is
                            // not offered.
                            if (value != "--")
                            {
                                m_VoltageDropdown.options.Add(new Dropdown.OptionData("4.8V"));
                            }
                        }
                        else if (title == "Speed 6V")
                        {
                            if (value != "--")
                            {
                                m_VoltageDropdown.options.Add(new Dropdown.OptionData("6V"));
                            }
                        }
                        else if (title == "Speed 8V")
                        {
                            if (value != "--")
                            {
                                m_VoltageDropdown.options.Add(new Dropdown.OptionData("8V"));
                            }
                        }

                    }
                }


                // voltageDropdownValue is never changed, so the first option is preselected
                // whenever any options exist. With no options, the caption and value are left
                // alone.
                if (voltageDropdownValue < m_VoltageDropdown.options.Count)
                {
                    m_VoltageDropdown.captionText.text = m_VoltageDropdown.options[voltageDropdownValue].text;
                    m_VoltageDropdown.value = voltageDropdownValue;
                }
            }
            {
                // The horn is the configured_models row whose lft is one above the servo's. Only
                // the voltage column is used below; it is read without an applied condition.
                string query = "SELECT (SELECT channel FROM configured_models WHERE id = '" + selectedComponentRowId.ToString() + "') as virtualChannel," +
                    "(SELECT id FROM configured_models WHERE lft = (SELECT lft + 1 FROM configured_models WHERE id = '" + selectedComponentRowId.ToString() + "')) as servo_horn_cm_id," +
                    "(SELECT value FROM attribs WHERE configured_model_id = '" + selectedComponentRowId.ToString() + "' AND title = 'Voltage') as voltage";
                json.query q = applicationManager.ExecuteQuery(query);
                if (q != null && m_VoltageDropdown)
                {
                    foreach (json.rows r in q.rows)
                    {
                        string voltageString = Util.GetFieldValue(r, "voltage");

                        // The label is derived from the stored text for each option. For example,
                        // "6.0V" gives "6V" and selects that option's index. Text containing none
                        // of the markers, such as "6V", falls back to "4.8V".
                        int index = 0;
                        foreach (Dropdown.OptionData d in m_VoltageDropdown.options)
                        {
                            string voltage = "4.8V";

                            if (voltageString.Contains("4.8"))
                            {
                                voltage = "4.8V";
                            }
                            else if (voltageString.Contains("6.0"))
                            {
                                voltage = "6V";
                            }
                            else if (voltageString.Contains("8.0"))
                            {
                                voltage = "8V";
                            }

                            if (voltage == d.text)
                            {
                                m_VoltageDropdown.captionText.text = m_VoltageDropdown.options[index].text;
                                m_VoltageDropdown.value = index;
                            }

                            index++;
                        }
                    }
                }
                // Reset after both blocks, whether or not the dropdown exists.
                isInitialising = false;
            }
        }

        /// <summary>
        /// Maps "6V" to "6.0V" and "8V" to "8.0V", so a write reloads to the same option. An
        /// unknown label keeps "4.8V". The update runs synchronously on the component's Voltage
        /// attrib, with no applied or model condition.
        /// </summary>
        public void OnClickServoVoltage(int val)
        {
            if (isInitialising == true)
            {
                return;
            }

            ApplicationManager applicationManager = ApplicationManager.instance;

            string value = "4.8V";

            switch (m_VoltageDropdown.options[m_VoltageDropdown.value].text)
            {
                case "4.8V":
                    value = "4.8V";
                    break;

                case "6V":
                    value = "6.0V";
                    break;

                case "8V":
                    value = "8.0V";
                    break;
            }
            string title = "Voltage";
            string applied = "true";
            int selectedComponentRowId = applicationManager.selectedComponentRowId;

            string query = "UPDATE attribs SET value = '" + value + "' WHERE title='" + title + "' AND configured_model_id = '" + selectedComponentRowId.ToString() + "'";
            applicationManager.ExecuteQuery(query);
        }
    }
}
