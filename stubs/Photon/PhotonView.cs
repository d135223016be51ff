// Stand-in for PUN classic's Photon.MonoBehaviour, PhotonView, PhotonStream and PhotonMessageInfo.
using System.Collections.Generic;
using UnityEngine;

namespace Photon
{
	public class MonoBehaviour : UnityEngine.MonoBehaviour
	{
		/// <summary>The PhotonView on this GameObject, or null.</summary>
		public PhotonView photonView
		{
			get { return GetComponent<PhotonView>(); }
		}
	}
}

/// <summary>
/// Marks a networked object. PhotonNetwork.Instantiate sets the view id, the owner (the local
/// player) and the instantiation data; a view placed in a scene has owner 0 and belongs to the
/// master client.
/// </summary>
public class PhotonView : Photon.MonoBehaviour
{
	[SerializeField] private int m_ViewId;
	[SerializeField] private int m_OwnerId;
	[SerializeField] private object[] m_InstantiationData;

	public static PhotonView Get(Component component)
	{
		return component.GetComponent<PhotonView>();
	}

	public static PhotonView Get(GameObject gameObj)
	{
		return gameObj.GetComponent<PhotonView>();
	}

	public int viewID
	{
		get { return m_ViewId; }
	}

	public object[] instantiationData
	{
		get { return m_InstantiationData; }
	}

	/// <summary>True when the local player owns the view, or for a scene view on the master client.</summary>
	public bool isMine
	{
		get
		{
			return m_OwnerId == PhotonNetwork.player.ID || (m_OwnerId == 0 && PhotonNetwork.isMasterClient);
		}
	}

	/// <summary>The owning player; null for a view that the local player does not own.</summary>
	public PhotonPlayer owner
	{
		get { return m_OwnerId == PhotonNetwork.player.ID ? PhotonNetwork.player : null; }
	}

	internal void Set(int viewId, int ownerId, object[] data)
	{
		m_ViewId = viewId;
		m_OwnerId = ownerId;
		m_InstantiationData = data;
	}

	internal (int viewId, int ownerId, object[] data) Saved()
	{
		return (m_ViewId, m_OwnerId, m_InstantiationData);
	}
}

/// <summary>
/// When writing it records the values serialised, in order; when reading it gives back the values
/// it was made with, in order.
/// </summary>
public class PhotonStream
{
	private readonly bool m_Write;
	private readonly List<object> m_Data;
	private int m_ReadIndex;

	public PhotonStream(bool write, object[] incomingData)
	{
		m_Write = write;
		m_Data = incomingData == null ? new List<object>() : new List<object>(incomingData);
	}

	public bool isWriting
	{
		get { return m_Write; }
	}

	public bool isReading
	{
		get { return !m_Write; }
	}

	public void SendNext(object obj)
	{
		if (m_Write)
		{
			m_Data.Add(obj);
		}
	}

	/// <summary>The next value read, or null when writing or when nothing is left.</summary>
	public object ReceiveNext()
	{
		if (m_Write || m_ReadIndex >= m_Data.Count)
		{
			return null;
		}
		return m_Data[m_ReadIndex++];
	}

	public void Serialize(ref Vector3 obj)
	{
		if (m_Write)
		{
			m_Data.Add(obj);
		}
		else if (m_ReadIndex < m_Data.Count)
		{
			obj = (Vector3)m_Data[m_ReadIndex++];
		}
	}

	public void Serialize(ref Quaternion obj)
	{
		if (m_Write)
		{
			m_Data.Add(obj);
		}
		else if (m_ReadIndex < m_Data.Count)
		{
			obj = (Quaternion)m_Data[m_ReadIndex++];
		}
	}

	public object[] ToArray()
	{
		return m_Data.ToArray();
	}
}

public struct PhotonMessageInfo
{
}
