// Stand-in for the native flight core's exchange structs: plain value types with the fields the scripts read and write.
namespace weldetro
{
	/// <summary>A vector (x, y, z) or a quaternion (x, y, z, w); a colour uses x, y, z, w as r, g, b, a.</summary>
	public struct WeldetroVec
	{
		public float x;
		public float y;
		public float z;
		public float w;

		public static WeldetroVec zero { get { return new WeldetroVec(); } }
	}

	public struct WeldetroTransform
	{
		public WeldetroVec position;
		public WeldetroVec orientation;
	}

	public struct WeldetroCameraData
	{
		public WeldetroTransform transform;
		public WeldetroVec up;
		public WeldetroVec forward;
		public WeldetroVec right;
		/// <summary>Vertical field of view in radians.</summary>
		public float yFOV;
	}

	/// <summary>State of one model; byte flags are 1 for true. States use the core's numbering (NONE 0, FLIGHT 5, WORKBENCH 6).</summary>
	public struct WeldetroModelData
	{
		public byte isVisible;
		public byte isReady;
		public WeldetroVec position;
		public WeldetroVec orientation;
		public int modelState;
		public int modelSubState;
		public WeldetroVec linearVelocity;
		public WeldetroVec angularVelocity;
	}

	/// <summary>Input buffers the scripts allocate and pass by ref.</summary>
	public struct WeldetroPlayerInputState
	{
		public float[] functions;
		public float[] axes;
		public float[] rawAxes;
		public float[] prevRawAxes;
		public int[] map;
		public int[] channel;
		public int[] values;
		public int[] buttons;
		public int[] reversed;
	}

	/// <summary>What the core reports each frame through PluginManager.GetCurrentState.</summary>
	public struct WeldetroState
	{
		public byte isModelLoading;
		public byte isSceneLoading;
		public WeldetroModelData modelData;
		public WeldetroCameraData cameraData;
		public WeldetroPlayerInputState playerInputState;
	}

	public struct WeldetroAudioListenerState
	{
	}

	public struct WeldetroInputState
	{
		public WeldetroAudioListenerState audioListenerState;
		public WeldetroPlayerInputState playerInputState;
		public WeldetroCameraData cameraData;
		public WeldetroTransform cameraTransform;
	}

	public struct WeldetroModelComponentData
	{
		public int id;
	}

	public struct WeldetroModelComponentsData
	{
		public int numComponents;
		public WeldetroModelComponentData[] componentData;
	}

	public struct WeldetroObjectTransform
	{
		public int id;
	}

	public struct WeldetroActorData
	{
	}

	public struct WeldetroCollision
	{
		public WeldetroVec positionA;
		public WeldetroVec positionB;
		public WeldetroVec contactPoint;
		public WeldetroVec normal;
		public WeldetroVec impulse;
		public float separation;
		public int id;
	}

	public struct WeldetroRaycastResult
	{
	}

	public struct WeldetroDebugLine
	{
		/// <summary>1 = draw.</summary>
		public int enabled;
		public WeldetroVec start;
		public WeldetroVec end;
		/// <summary>r, g, b, a in x, y, z, w.</summary>
		public WeldetroVec colour;
	}

	public struct WeldetroDebugData
	{
		public WeldetroDebugLine[] lines;
	}

	/// <summary>Network state pushed by the scripts; flags are 0/1, sceneryId -1 for none.</summary>
	public struct WeldetroNetworkState
	{
		public int isConnected;
		public int isInLobby;
		public int isInRoom;
		public int isJoiningRoom;
		public int isHost;
		public int sceneryId;
	}

	public struct WeldetroRigidBodyData
	{
		public int id;
		public WeldetroVec position;
		public WeldetroVec orientation;
	}

	public struct WeldetroRigidBodies
	{
		public int numRigidBodies;
		public WeldetroRigidBodyData[] bodies;
	}
}
