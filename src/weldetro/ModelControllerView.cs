namespace weldetro
{
	/// <summary>
	/// The networked view of a ModelController: its PhotonView tells whether this client owns it.
	/// </summary>
	public class ModelControllerView : Photon.MonoBehaviour
	{
	}
}
