/*
 * Subclass of ModelHangerPanel that declares only an empty constructor, Start and Update.
 */
using UnityEngine;
using UnityEngine.UI;

namespace weldetro {
	public class OnlineModelsPanel : ModelHangerPanel {
		public OnlineModelsPanel() {
		}

		private void Start() {
		}

		private void Update() {
		}
	}
}
