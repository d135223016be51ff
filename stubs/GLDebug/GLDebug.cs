// Stand-in for the GLDebug line-drawing helper: nothing is drawn, the lines are kept for as long as they would show.
using System.Collections.Generic;
using UnityEngine;

public class GLDebug : MonoBehaviour
{
	public struct Line
	{
		public Vector3 start;
		public Vector3 end;
		public Color color;
		public float endTime;
		public int frame;
	}

	private static GLDebug _instance;
	private static readonly List<Line> s_Lines = new List<Line>();

	[SerializeField] private bool m_DisplayLines;

	static GLDebug()
	{
		EngineLoop.onReset += () =>
		{
			_instance = null;
			s_Lines.Clear();
		};
	}

	public static GLDebug instance
	{
		get
		{
			if (_instance == null)
			{
				_instance = FindObjectOfType<GLDebug>();
			}
			return _instance;
		}
	}

	/// <summary>
	/// The lines still showing: those drawn this frame, and older ones whose duration has not
	/// run out.
	/// </summary>
	public static List<Line> lines
	{
		get
		{
			s_Lines.RemoveAll(l => l.frame < Time.frameCount && Time.time >= l.endTime);
			return s_Lines;
		}
	}

	public bool displayLines
	{
		get { return m_DisplayLines; }
		set { m_DisplayLines = value; }
	}

	private void Awake()
	{
		_instance = this;
	}

	public static void DrawLine(Vector3 start, Vector3 end, Color color, float duration)
	{
		lines.Add(new Line { start = start, end = end, color = color, endTime = Time.time + duration, frame = Time.frameCount });
	}
}
