/*
 * Panel for the motor mount's side and down thrust. Setup loads the two stored attribs into the
 * sliders, and each slider change writes its own attrib back. Start subscribes the handlers once.
 * Setup runs on every enable. The handlers do not check the panel's isInitialising flag; only the
 * sliders' own flag is raised while Setup loads values.
 */
using weldetro;
using weldetro.json;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace weldetro
{
    public class ComponentConfigMotorMount : ComponentConfigPanel
    {
        [SerializeField]
        SettingsSlider m_SideThrustSlider = null;

        [SerializeField]
        SettingsSlider m_DownThrustSlider = null;

        /// <summary>
        /// The int argument is ignored; the value is read from the slider as a float. Any exception
        /// is logged with LogError and swallowed.
        /// </summary>
        public void SideThrustSliderChanged(int val)
        {
            try
            {
                string sideThrust = m_SideThrustSlider.GetValueAsFloat().ToString();

                updateAttribs("FlEqPropSideThrust", sideThrust, "true");
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        public void DownThrustSliderChanged(int val)
        {
            try
            {
                string downThrust = m_DownThrustSlider.GetValueAsFloat().ToString();

                updateAttribs("FlEqPropDownThrust", downThrust, "true");
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Subscribed in Start, which Unity calls once, so repeated enables do not add duplicate
        /// handlers.
        /// </summary>
        public override void Start()
        {
            try
            {
                base.Start();
                m_SideThrustSlider.valueChanged += new UnityEngine.Events.UnityAction<int>(SideThrustSliderChanged);
                m_DownThrustSlider.valueChanged += new UnityEngine.Events.UnityAction<int>(DownThrustSliderChanged);
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        /// <summary>
        /// Reads by configured_model_id only, with no model_id condition.
        /// </summary>
        public override void Setup()
        {
            try
            {
                isInitialising = true;

                ApplicationManager applicationManager = ApplicationManager.instance;
                int selectedPropComponentRowId = applicationManager.selectedComponentRowId;
                string selectedPropComponentRowIdString = selectedPropComponentRowId.ToString();

                string query = "SELECT (SELECT value FROM attribs WHERE title = 'FlEqPropSideThrust' AND applied = 'true' AND configured_model_id = '" + selectedPropComponentRowIdString + "') as FlEqPropSideThrust," +
                "(SELECT value FROM attribs WHERE title = 'FlEqPropDownThrust' AND applied = 'true' AND configured_model_id = '" + selectedPropComponentRowIdString + "') as FlEqPropDownThrust";
                json.query q = applicationManager.ExecuteQuery(query);
                // A SELECT made only of scalar subqueries returns one row. A column is null where
                // no attrib matches.
                foreach (json.rows r in q.rows)
                {
                    float sideThrust = Util.GetFieldValueAsFloat(r, "FlEqPropSideThrust");
                    float downThrust = Util.GetFieldValueAsFloat(r, "FlEqPropDownThrust");
                    {
                        // Each slider's own initialising flag is raised only around its SetValue
                        // call.
                        m_SideThrustSlider.isInitialising = true;
                        m_SideThrustSlider.SetValue(sideThrust);
                        m_SideThrustSlider.isInitialising = false;
                    }
                    {
                        m_DownThrustSlider.isInitialising = true;
                        m_DownThrustSlider.SetValue(downThrust);
                        m_DownThrustSlider.isInitialising = false;
                    }

                }
                // If anything above throws, the catch logs it and isInitialising stays true.
                isInitialising = false;
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }

        }

    }
}
