/*
 * Declares the shapes of the settings, resolution, dialog layout, layer, multiplayer session and
 * query-result records as public fields whose names are the JSON keys. Nested records and lists
 * start non-null, so code can add to them at once without allocating.
 */
using System;
using System.Collections.Generic;

namespace weldetro.json
{
	/// <summary>
	/// Data exchanged with the native core and the database as JSON. Public fields only, as
	/// JsonUtility serialises them; nested objects and lists exist after construction.
	/// </summary>
	[Serializable]
	public class resolution_entry
	{
		public string label;
		public int width;
		public int height;
	}

	[Serializable]
	public class fsaa_entry
	{
		public string label;
		public int value;

		/// <summary>
		/// Declaring this constructor removes the parameterless one, so code must build each entry
		/// with both its label and its value.
		/// </summary>
		public fsaa_entry(string label, int value)
		{
			this.label = label;
			this.value = value;
		}
	}

	[Serializable]
	public class resolution_data
	{
		public List<resolution_entry> resolutions = new List<resolution_entry>();
		public List<fsaa_entry> availableFSAA = new List<fsaa_entry>();
	}

	[Serializable]
	public class models_physics_setup_data
	{
	}

	[Serializable]
	public class setup_wizard_data
	{
	}

	[Serializable]
	public class system_settings_data
	{
		public int screenWidth;
		public int screenHeight;
		public string renderQuality;
		public bool isFullscreen;
		public bool isStartWorkbench;
		public models_physics_setup_data modelsPhysicsSetupData = new models_physics_setup_data();
		/// <summary>
		/// Starts at -1, not 0, on a newly constructed object.
		/// </summary>
		public int startSceneId = -1;
		public setup_wizard_data setupWizardData = new setup_wizard_data();
	}

	[Serializable]
	public class dialog_data
	{
		public string name;
		public string path;
		public string anchor_position;
		/// <summary>
		/// Held as a number, not as a bool like isFullscreen or the session flags.
		/// </summary>
		public int visible;
		public float px_width;
		public float px_height;
		public float position_x;
		public float position_y;
		public float position_abs_x;
		public float position_abs_y;
		public int zorder;
	}

	[Serializable]
	public class scenery_data
	{
		public string sceneName;
	}

	[Serializable]
	public class layer_data
	{
		public int value;
		public string name;
	}

	[Serializable]
	public class model_layer_data
	{
		public layer_data layer = new layer_data();
		public List<layer_data> collidableLayers = new List<layer_data>();
	}

	[Serializable]
	public class session_players
	{
		public int count;
	}

	[Serializable]
	public class session
	{
		public string id;
		public string type;
		public string name;
		public string scenery;
		public int sceneryId;
		public int numCurrentPlayers;
		public int numMaxPlayers;
		public int latency;
		public bool canJoin;
		public bool isNight;
		public bool isRace;
		/// <summary>
		/// Players and spectators share one record type that holds only a count.
		/// </summary>
		public session_players players = new session_players();
		public session_players spectators = new session_players();
	}

	[Serializable]
	public class multiplayer
	{
		/// <summary>
		/// The field name, session, is also the JSON key of the list of sessions.
		/// </summary>
		public List<session> session = new List<session>();
	}

	[Serializable]
	public class fieldPair
	{
		public string name;
		public string value;
	}

	/// <summary>
	/// One row of a query result: its columns as name and value pairs, with every value held as a
	/// string.
	/// </summary>
	[Serializable]
	public class rows
	{
		public List<fieldPair> fieldPairs = new List<fieldPair>();
	}

	[Serializable]
	public class query
	{
		public List<rows> rows = new List<rows>();
	}
}
