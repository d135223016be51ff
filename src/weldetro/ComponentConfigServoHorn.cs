/*
 * Servo-horn panel that shows the stored 'Ball Position' attrib as a dropdown selection. It writes
 * the chosen position back and then sends a changeComponent event for the component. The position
 * text and the dropdown index are linked by their index in m_BallPositionValues.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using weldetro;

namespace weldetro
{
    public class ComponentConfigServoHorn : ComponentConfigPanel
    {
        [SerializeField]
        Dropdown m_ServoHornBallDropdown = null;

        /// <summary>
        /// Index-parallel to the dropdown options, so index i stores m_BallPositionValues[i]; for
        /// example, index 2 stores "Outer".
        /// </summary>
        [SerializeField]
        private List<string> m_BallPositionValues = new List<string>(new string[] { "Inner", "Middle", "Outer" });
        [SerializeField]
        private List<string> m_BallPositionLabels = new List<string>(new string[] { "Inner Hole", "Middle Hole", "Outer Hole" });


        public override void Setup()
        {
            isInitialising = true;

            ApplicationManager applicationManager = ApplicationManager.instance;
            int selectedComponentRowId = applicationManager.selectedComponentRowId;


            // The servo is the configured_models row whose lft is one below the horn's. Only
            // ballPosition is read below.
            string query = "SELECT (SELECT channel FROM configured_models WHERE lft = (SELECT lft - 1 FROM configured_models WHERE id = '" + selectedComponentRowId.ToString() + "')) as virtualChannel," +
                "(SELECT id FROM configured_models WHERE lft = (SELECT lft - 1 FROM configured_models WHERE id = '" + selectedComponentRowId.ToString() + "')) as servo_cm_id," +
                "(SELECT value FROM attribs WHERE title = 'Ball Position' AND configured_model_id = '" + selectedComponentRowId.ToString() + "') as ballPosition";
            json.query q = applicationManager.ExecuteQuery(query);
            if (q != null)
            {
                foreach (json.rows r in q.rows)
                {
                    string type = Util.GetFieldValue(r, "ballPosition");

                    // A stored value not in the list gives IndexOf -1. The caption is then taken
                    // from whatever value the dropdown ends up holding.
                    m_ServoHornBallDropdown.value = m_BallPositionValues.IndexOf(type);
                    m_ServoHornBallDropdown.captionText.text = m_ServoHornBallDropdown.options[m_ServoHornBallDropdown.value].text;
                }
            }
            isInitialising = false;

        }

        public void OnServoHornBallDropdownChange(int val)
        {
            if (isInitialising == true)
            {
                return;
            }

            ApplicationManager applicationManager = ApplicationManager.instance;

            int selectedComponentRowId = applicationManager.selectedComponentRowId;

            string ballPosition = m_BallPositionValues[m_ServoHornBallDropdown.value];

            string query = "UPDATE attribs SET value = '" + ballPosition + "' WHERE title='Ball Position' AND configured_model_id = '" + selectedComponentRowId.ToString() + "'";
            // The query runs synchronously, so the attrib has changed before the changeComponent
            // event is sent.
            applicationManager.ExecuteQuery(query);

            PluginEvent pluginEvent = new PluginEvent();
            // arg1 carries the component row id and arg2 is "true".
            pluginEvent.arg1 = selectedComponentRowId.ToString();
            pluginEvent.arg2 = "true";
            applicationManager.SendPluginEvent("changeComponent", pluginEvent);
        }
    }
}
