/*
 * Holds a menu caption that other objects change through SetText; QuickMenuButton writes its own
 * label on pointer enter and "Home Menu" on exit. All six QuickMenuEnter handlers set the same
 * caption. Reset is called on enable and after each level load.
 */
using UnityEngine;
using UnityEngine.UI;

[ExecuteInEditMode]
public class QuickMenu : MonoBehaviour {
	public Text m_MenuText;
	public GameObject m_HomeButton;

	public Vector2 m_Position = new Vector2(0, 0);
	public Vector2I m_PixelPosition = new Vector2I(0, 0);
	public GameObject homeButton {
		get { return m_HomeButton; }
		set { m_HomeButton = value; }
	}
	public void Reset() {
	}

	public void OnLevelWasLoaded(int level) {
		// A throwing Reset is logged by message only, so the level-load callback still returns
		// normally.
		try {
			this.Reset();
		} catch (System.Exception exc) {
			Debug.Log(exc.Message);
		}
	}

	public void SetText(string text) {
		m_MenuText.text = text;
	}

	void Awake() {
	}
	
	// Use this for initialization
	void Start () {
		// The isPlaying check keeps edit mode, where ExecuteInEditMode also runs Start, out of
		// this branch; DontDestroyOnLoad only keeps root objects, hence the parent test.
		if (Application.isPlaying && transform.parent == null) {
			DontDestroyOnLoad(this);
		}
	}

	public void QuickMenuEnter1() {
		m_MenuText.text = "Virtual Transmitter";
	}

	public void QuickMenuEnter2() {
		m_MenuText.text = "Virtual Transmitter";
	}

	public void QuickMenuEnter3() {
		m_MenuText.text = "Virtual Transmitter";
	}

	public void QuickMenuEnter4() {
		m_MenuText.text = "Virtual Transmitter";
	}

	public void QuickMenuEnter5() {
		m_MenuText.text = "Virtual Transmitter";
	}

	public void QuickMenuEnter6() {
		m_MenuText.text = "Virtual Transmitter";
	}

	void OnEnable() {
		this.Reset();
	}
}
