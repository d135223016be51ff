/*
 * Dialog whose Apply action only asks ApplicationManager to reset the model; Start and Update are
 * empty.
 */
using UnityEngine;

namespace weldetro {
	public class QuickFixedwing : UIDialog {
		public QuickFixedwing() {
		}

		public override void Start() {

		}

		public override void Update() {

		}

		public void ClickApply() {
			ApplicationManager app = ApplicationManager.instance;

			app.ResetModel();
		}
	}
}
