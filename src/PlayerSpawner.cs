/*
 * Spawns the local player's networked ship through Photon and passes the team along as
 * instantiation data.
 */
#region Using Directives


using UnityEngine;

#endregion

#region Class PlayerSpawner

public class PlayerSpawner : MonoBehaviour
{
    #region Methods

    private void Start()
    {
        if (PhotonNetwork.connected == false)
        {
            return;
        }
    }

    public void CreateLocalPlayer(Team team)
    {
        // The team is cast to int so the instantiation data holds a plain number.
        object[] instantiationData = new object[] { (int)team };
        GameObject ship = PhotonNetwork.Instantiate("Ship", Vector3.zero, Quaternion.identity, 0, instantiationData);
    }

    #endregion
}

#endregion
