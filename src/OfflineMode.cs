/// <summary>
/// Switches Photon into offline mode as soon as this component awakes.
/// </summary>
public class OfflineMode : UnityEngine.MonoBehaviour
{
    public OfflineMode()
    {
    }

    private void Awake()
    {
        PhotonNetwork.offlineMode = true;
    }
}
