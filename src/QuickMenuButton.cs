/*
 * Hover handler for a quick menu button: entering shows m_Text on the QuickMenu of the direct
 * parent, and leaving sets "Home Menu". With no parent, or no QuickMenu on it, both events do
 * nothing.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class QuickMenuButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler {
	public string m_Text = string.Empty;

	public QuickMenuButton() {
	}

	public void OnPointerEnter(PointerEventData eventData) {
		Transform parent = this.gameObject.transform.parent;
		if (parent) {
			QuickMenu quickMenu = parent.gameObject.GetComponent<QuickMenu>();
			if (quickMenu) {
				quickMenu.SetText(m_Text);
			}
		}
	}

	public void OnPointerExit(PointerEventData eventData) {
		Transform parent = this.gameObject.transform.parent;
		if (parent) {
			QuickMenu quickMenu = parent.gameObject.GetComponent<QuickMenu>();
			if (quickMenu) {
				quickMenu.SetText("Home Menu");
			}
		}
	}
}
