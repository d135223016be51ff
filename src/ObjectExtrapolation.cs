/*
 * Syncs a networked object's local position and rotation through Photon. The owner sends its pose;
 * every other client snaps to each pose it receives and then keeps moving it forward at the last
 * measured velocity until the next update arrives. OnPhotonSerializeView sets the shared pose and
 * timing fields that Update reads.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

[RequireComponent(typeof(PhotonView))]
public class ObjectExtrapolation : Photon.MonoBehaviour
{
	private float lastTime;

	private Vector3 latestCorrectPos = Vector3.zero;

	private Vector3 lastMovement = Vector3.zero;

	private Quaternion latestCorrectRot = Quaternion.identity;

	private Quaternion lastMovementRot = Quaternion.identity;

	public void Awake()
	{
		if (base.photonView.isMine)
		{
			this.enabled = false;
		}
		this.latestCorrectPos = base.transform.position;
		this.latestCorrectRot = base.transform.rotation;
	}

	public void OnPhotonSerializeView(PhotonStream stream, PhotonMessageInfo info)
	{
		if (stream.isWriting)
		{
			Vector3 localPos = base.transform.localPosition;
			Quaternion localRot = base.transform.localRotation;
			stream.Serialize(ref localPos);
			stream.Serialize(ref localRot);
			return;
		}
		
		Vector3 receivedPos = Vector3.zero;
		Quaternion receivedRot = Quaternion.identity;
		stream.Serialize(ref receivedPos);
		stream.Serialize(ref receivedRot);
		// Velocity per second: going from (8,0,0) to (10,0,0) over 0.5 s gives (4,0,0).
		this.lastMovement = (receivedPos - this.latestCorrectPos) / (Time.time - this.lastTime);
		this.lastMovementRot = this.latestCorrectRot;
		this.lastTime = Time.time;
		this.latestCorrectPos = receivedPos;
		this.latestCorrectRot = receivedRot;
		base.transform.localPosition = this.latestCorrectPos;
	}

	public void Update()
	{
		
		// Movement is applied only while speed stays below about 31.6 units per second, since 31.6
		// squared is about 1000.
		if (this.lastMovement.sqrMagnitude < 1000)
		{
			base.transform.localPosition += this.lastMovement * Time.smoothDeltaTime;
		}
		base.transform.localRotation =  Util.extrapolate(0,  this.lastMovementRot, 1, this.latestCorrectRot, Time.time - this.lastTime);
		
	}
}
