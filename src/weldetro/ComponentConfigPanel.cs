/*
 * Base for the component config panels. Enabling a panel schedules Setup a frame plus 0.1 s later.
 * Subclasses override Setup to load their controls and set isInitialising while they do, so their
 * change handlers skip writes. updateAttribs updates one attrib of the selected component in the
 * current model through a queued query. getComponentInformationQuery reads a fixed set of display
 * attribs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using weldetro;
using static weldetro.ModelComponent;

namespace weldetro
{
    public class ComponentConfigPanel : MonoBehaviour
    {
        [SerializeField]
        private bool m_IsInitialising = false;
        public bool isInitialising { get { return m_IsInitialising; } set { m_IsInitialising = value; } }

        [SerializeField]
        private ModelComponent.EModelComponentType m_ComponentType;
        public ModelComponent.EModelComponentType componentType { get { return m_ComponentType; } set { m_ComponentType = value; } }

        [SerializeField]
        private string m_ConfigType = string.Empty;
        public string configType { get { return m_ConfigType; } set { m_ConfigType = value; } }

        public virtual void OnEnable()
        {
            StartCoroutine(SetupCoroutine());
        }

        public virtual void OnDisable()
        {
        }

        public virtual void Start()
        {
        }

        public virtual void Update()
        {
        }

        /// <summary>
        /// Setup runs on the frame after enabling, at least 0.1 s later. If the GameObject is
        /// deactivated before then, Unity stops the coroutine and Setup does not run.
        /// </summary>
        System.Collections.IEnumerator SetupCoroutine()
        {
            yield return null;
            yield return new WaitForSeconds(0.1f);

            Setup();
        }

        public virtual void Setup()
        {
        }

        /// <summary>
        /// Doubles each single quote, so it's becomes it''s. A null stays null, which concatenates
        /// into the query as empty text.
        /// </summary>
        private static string EscapeSqlValue(string text)
        {
            return (text == null) ? null : text.Replace("'", "''");
        }

        /// <summary>
        /// The title, value and applied flag are escaped. The component id is an int, and the
        /// selected row is read at the time of the call.
        /// </summary>
        public void updateAttribs(string title, string value, string applied)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;
            {
                // Matches only rows that already exist for the selected component and current
                // model. A missing row is not inserted, so the write does nothing. The query runs
                // on the next frame, or before the next synchronous query if that comes first.
                string query = "update attribs set value = '" + EscapeSqlValue(value) + "' where applied = '" + EscapeSqlValue(applied) + "' AND title = '" + EscapeSqlValue(title) + "' AND configured_model_id = '" + selectedMotorComponentRowId.ToString() + "' AND model_id = (select value from sim_states where param = 'model_id')";
                applicationManager.ExecuteQueryAsync(query);
            }
        }

        /// <summary>
        /// The tag argument is not used; this builds the same statement as the three-argument
        /// overload.
        /// </summary>
        public void updateAttribs(string title, string value, string applied, string tag)
        {
            ApplicationManager applicationManager = ApplicationManager.instance;

            int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;
            {
                string query = "update attribs set value = '" + EscapeSqlValue(value) + "' where applied = '" + EscapeSqlValue(applied) + "' AND title = '" + EscapeSqlValue(title) + "' AND configured_model_id = '" + selectedMotorComponentRowId.ToString() + "' AND model_id = (select value from sim_states where param = 'model_id')";
                applicationManager.ExecuteQueryAsync(query);
            }
        }

        public json.query getComponentInformationQuery()
        {
            ApplicationManager applicationManager = ApplicationManager.instance;
            int selectedMotorComponentRowId = applicationManager.selectedComponentRowId;

            // Returns title/value rows for the listed display titles, sorted by title. It filters
            // by component only, not by model.
            string query = "SELECT title, value FROM attribs WHERE applied = 'true' AND title IN ('Make','Model','Capacity','Voltage','Weight','Chemistry','FlightWeight','Length','FlEqPinionGearTeeth','Type','Label1','Speed 4.8V','Speed 6V','Speed 8V','Torque 4.8V','Torque 6V','Torque 8V','Colour','Size','KV') AND configured_model_id = '" + selectedMotorComponentRowId.ToString() + "' ORDER BY title ASC";

            return applicationManager.ExecuteQuery(query);
        }
        public virtual void OnClickApply()
        {
        }
        public virtual void OnClickCancel()
        {
        }
        public virtual void OnConfigClose()
        {
        }
    }
}
