/*
 * Draws an integer percentage as a radial image fill plus an "N%" label. It refreshes at most once
 * per updateInterval seconds rather than every frame, so after progress is set the display can lag
 * by up to that interval.
 */
using UnityEngine;
using UnityEngine.UI;

namespace weldetro {
	public class ProgressPieChart : MonoBehaviour {
		[SerializeField] private Image m_FillImage = null;
		[SerializeField] private Text m_Text = null;
		[Range (0, 100)]
		private int m_Progress = 0;
		
		[SerializeField] private float m_NextUpdateTime = 0f;
		[SerializeField] private float m_UpdateInterval = 0.25f;

		public Image fillImage {
			get { return m_FillImage; }
            set { m_FillImage = value; }
		}
		public Text text {
			get { return m_Text; }
			set { m_Text = value; }
		}
		public int progress {
			get { return m_Progress; }
			set { m_Progress = value; }
		}
		public float nextUpdateTime {
			get { return m_NextUpdateTime; }
            set { m_NextUpdateTime = value; }
		}
		public float updateInterval {
			get { return m_UpdateInterval; }
			set { m_UpdateInterval = value; }
		}

		void Update () {
			if (this.nextUpdateTime < Time.time) {
				// Progress 40 gives fillAmount 0.4 and the text "40%"; dividing by 100f keeps this
				// in floating point, where int division would give 0.
				this.fillImage.fillAmount = this.progress / 100f;
				this.text.text = this.progress + "%";
				this.nextUpdateTime = Time.time + this.updateInterval;
			}
		}
	}
}
