/*
 * Empty MonoBehaviour: its constructor, Start and Update contain no code.
 */
using UnityEngine;
using UnityEngine.UI;

public class OptionsGroup : MonoBehaviour {
	public OptionsGroup() {
	}

	void Start () {
	
	}
	
	void Update () {
	
	}
}
