/*
 * Integer values shared with the native core for the application mode and the quality settings;
 * each member's number is written out, so reordering members keeps every cast to or from int the
 * same.
 */
namespace WeldetroTypes
{
	/// <summary>Application modes; the numbers are the core's.</summary>
	public enum ApplicationState
	{
		WELDETRO_STATE_NONE = 0,
		WELDETRO_STATE_START_MENU = 1,
		WELDETRO_STATE_WORK_BENCH = 2,
		WELDETRO_STATE_FLIGHT = 3,
		WELDETRO_STATE_PLAYBACK = 4
	}

	/// <summary>Unity quality-level indices; WELDETRO_RQ_* name the same levels.</summary>
	public enum ERenderQuality
	{
		E_RENDER_QUALITY_ULTRA_LOW = 0,
		E_RENDER_QUALITY_LOW = 1,
		E_RENDER_QUALITY_MEDIUM = 2,
		E_RENDER_QUALITY_HIGH = 3,
		E_RENDER_QUALITY_ULTRA_HIGH = 4,
		/// <summary>
		/// This is an alias of value 1, so Enum.GetName and ToString on 1 may return either name.
		/// </summary>
		WELDETRO_RQ_LOW = E_RENDER_QUALITY_LOW
	}

	public enum EShadows
	{
		E_SHADOWS_OFF = 0,
		E_SHADOWS_LOW = 1,
		E_SHADOWS_MEDIUM = 2,
		E_SHADOWS_HIGH = 3,
		E_SHADOWS_ULTRA_HIGH = 4
	}

	public enum ESmokeQuality
	{
		E_SMOKE_QUALITY_OFF = 0,
		E_SMOKE_QUALITY_LOW = 1,
		E_SMOKE_QUALITY_HIGH = 2,
		E_SMOKE_QUALITY_ULTRA_HIGH = 3
	}
}
