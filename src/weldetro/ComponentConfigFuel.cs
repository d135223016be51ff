
/*
 * Loads and saves two fuel settings for the selected component: the nitro percentage
 * (FlEqNitroBoost) and the smoke template, each shown in a dropdown. Setup reads both in one query
 * and maps the stored values to dropdown indices through the parallel lists. Each dropdown handler
 * maps the chosen index back and updates the attribute at once. isInitialising stops the handlers
 * from writing while Setup sets the dropdowns.
 */
using System.Collections.Generic;

using UnityEngine;
using UnityEngine.UI;

namespace weldetro
{
    public class ComponentConfigFuel : ComponentConfigPanel
    {
        [SerializeField]
        private Dropdown m_FuelNitroDropdown;

        [SerializeField]
        private Dropdown m_SmokeColourDropdown;

        /// <summary>
        /// Labels in the same order as m_FuelNitroValues, so index 2 is "15%" and 15.
        /// </summary>
        private string[] m_FuelNitroStringValues = new string[]
        {
            "5%",
            "10%",
            "15%",
            "20%",
            "25%",
            "30%"
        };

        /// <summary>
        /// Maps a dropdown index to the stored nitro percentage; Setup maps the stored number back
        /// with IndexOf, so a number not in this list gives -1.
        /// </summary>
        private List<int> m_FuelNitroValues = new List<int>()
        {
            5,
            10,
            15,
            20,
            25,
            30
        };

        /// <summary>
        /// Colour names paired by index with m_FuelTemplateValues, with "None" matching "NewSmoke".
        /// </summary>
        private List<string> m_FuelValues = new List<string>()
        {
            "None",
            "White",
            "Red",
            "Blue",
            "Pink",
            "Cyan",
            "Green",
            "Yellow",
            "Orange",
            "Purple",
            "Violet",
            "Grey"
        };

        /// <summary>
        /// Template names stored in the template attribute; a name's index here is the smoke
        /// dropdown index.
        /// </summary>
        private List<string> m_FuelTemplateValues = new List<string>()
        {
            "NewSmoke",
            "WhiteSmoke",
            "RedSmoke",
            "BlueSmoke",
            "PinkSmoke",
            "CyanSmoke",
            "GreenSmoke",
            "YellowSmoke",
            "OrangeSmoke",
            "PurpleSmoke",
            "VioletSmoke",
            "GreySmoke"
        };

        public override void Setup()
        {
            try
            {
                isInitialising = true;

                var applicationManager = ApplicationManager.instance;

                var currentComponent = applicationManager.selectedComponentRowId;

                // Returns one row with two scalar subqueries on the selected component and the
                // current model_id; a missing attribute comes back as NULL.
                string query =
                    "SELECT " +

                    " (select value from attribs where title = 'FlEqNitroBoost' AND applied = 'true' and configured_model_id = '" + currentComponent.ToString() + "' AND model_id = (select value from sim_states where param='model_id')) as FlEqNitroBoost, " +

                    " (select value from attribs where title = 'template' AND applied = 'true' and configured_model_id = '" + currentComponent.ToString() + "' AND model_id = (select value from sim_states where param='model_id')) as template";

                var getFuelValuesResult = applicationManager.ExecuteQuery(query);

                foreach (var row in getFuelValuesResult.rows)
                {
                    string fuelValue = Util.GetFieldValue(row, "FlEqNitroBoost");

                    // int.Parse throws on a missing value. The catch then clears isInitialising,
                    // so both change handlers still save later picks.
                    int indexOfFuelValue = m_FuelNitroValues.IndexOf(int.Parse(fuelValue));

                    m_FuelNitroDropdown.value = indexOfFuelValue;

                    //smoke template
                    string smokeValue = Util.GetFieldValue(row, "template");

                    // "RedSmoke" gives index 2; an unknown template gives -1.
                    int indexOfSmokeValue = m_FuelTemplateValues.IndexOf(smokeValue);

                    m_SmokeColourDropdown.value = indexOfSmokeValue;
                }

                // Cleared both here and in the catch, because this try has no finally block.
                isInitialising = false;
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
                isInitialising = false;
            }
        }

        public void OnFuelNitroDropdownChanged(int val)
        {
            try
            {
                if (isInitialising)
                {
                    return;
                }

                var applicationManager = ApplicationManager.instance;
                var currentComponent = applicationManager.selectedComponentRowId;

                // Reads the dropdown's own value rather than the argument; index 3 stores "20".
                var fuelNitroValue = m_FuelNitroValues[m_FuelNitroDropdown.value].ToString();

                string applied = "true";
                string title = "FlEqNitroBoost";

                string update_query = "update attribs set value = '" + fuelNitroValue + "' where applied = '" + applied + "' AND title = '" + title + "' AND configured_model_id = '" + currentComponent.ToString() + "' AND model_id = (select value from sim_states where param = 'model_id')";

                applicationManager.ExecuteQuery(update_query);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }

        public void OnSmokeColourDropdownChanged(int val)
        {
            try
            {
                if (isInitialising)
                {
                    return;
                }

                var applicationManager = ApplicationManager.instance;
                var currentComponent = applicationManager.selectedComponentRowId;

                // Index 0 stores "NewSmoke".
                var smokeColour = m_FuelTemplateValues[m_SmokeColourDropdown.value];

                string applied = "true";
                string title = "template";

                string update_query = "update attribs set value = '" + smokeColour + "' where applied = '" + applied + "' AND title = '" + title + "' AND configured_model_id = '" + currentComponent.ToString() + "' AND model_id = (select value from sim_states where param = 'model_id')";

                applicationManager.ExecuteQuery(update_query);
            }
            catch (System.Exception e)
            {
                Debug.LogException(e);
            }
        }
    }
}
