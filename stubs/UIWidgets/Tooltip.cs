// Stand-in for the UIWidgets (Unitycoding) Tooltip: a count of the users showing it, which Close clears.
using UnityEngine;

namespace Unitycoding.UIWidgets
{
	public class Tooltip : MonoBehaviour
	{
		[SerializeField] private int m_ReferenceCount;

		/// <summary>How many users are showing the tooltip; above 0 means it is shown.</summary>
		public int referenceCount
		{
			get { return m_ReferenceCount; }
			set { m_ReferenceCount = value; }
		}

		public void Close()
		{
			m_ReferenceCount = 0;
		}
	}
}
