/*
 * Shows an elapsed and a remaining time, given as float seconds, on two text labels rewritten
 * every frame. Callers set currentTime and totalTime; nothing here advances the clock.
 */
using System;
using UnityEngine;
using UnityEngine.UI;

public class PlayerTimer : MonoBehaviour {
	[SerializeField] private Text m_StartTimeText = null;
	[SerializeField] private Text m_EndTimeText = null;
	[SerializeField] private float m_CurrentTime = 0f;
	[SerializeField] private float m_TotalTime = 1f;
	public float currentTime {
		get { return m_CurrentTime; }
		set { m_CurrentTime = value; }
	}
	public float totalTime {
		get { return m_TotalTime; }
		set { m_TotalTime = value; }
	}

	void Start () {
	
	}
	
	void Update () {
		float startTime = m_CurrentTime;
		float endTime = (m_TotalTime - m_CurrentTime);

		//calculate extrapolated time from float seconds
		TimeSpan timeSpan = System.TimeSpan.FromSeconds(startTime);
		// Only the Minutes and Seconds parts are shown, so 3725 seconds (1 h 2 min 5 s) displays
		// as 2:05.
		m_StartTimeText.text = string.Format("{0:D1}:{1:D2}", timeSpan.Minutes, timeSpan.Seconds);

		timeSpan = System.TimeSpan.FromSeconds(endTime);
		m_EndTimeText.text = "-" + string.Format("{0:D1}:{1:D2}", timeSpan.Minutes, timeSpan.Seconds);
	}
}
