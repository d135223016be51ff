using System;
using UnityEngine;

namespace weldetro
{
	/// <summary>
	/// Script side of a dialog: drives the Dialog it sits with (Show/Hide/visible) and takes the
	/// results of the queries it starts.
	/// </summary>
	public class UIDialog : MonoBehaviour
	{
		[SerializeField] private Dialog m_Dialog = null;

		public UIDialog()
		{
		}

		/// <summary>
		/// The serialised Dialog, or the Dialog on the same object when none is set.
		/// </summary>
		public Dialog dialog
		{
			get
			{
				if (m_Dialog == null)
				{
					m_Dialog = GetComponent<Dialog>();
				}
				return m_Dialog;
			}
		}

		public virtual void Start()
		{
		}

		public virtual void Update()
		{
		}

		/// <summary>
		/// Callback of ApplicationManager.ExecuteQuery(tag, sql, callback); queryStr is the query JSON.
		/// </summary>
		public virtual void OnQueryResult(string tag, string queryStr)
		{
		}

		/// <summary>
		/// Called before the dialog is shown; brings the dialog to the front by moving it last among
		/// its siblings.
		/// </summary>
		public void OnOpen()
		{
			try
			{
				Dialog d = dialog;
				if (d)
				{
					d.transform.SetAsLastSibling();
				}
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
		}
	}
}
