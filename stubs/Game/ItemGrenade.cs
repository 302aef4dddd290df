// Stand-in for the game's ItemGrenade (the game is not available here): a grenade; once armed its timer
// runs up to tickTime, then it detonates.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Events;

public class ItemGrenade : MonoBehaviour
{
	public float tickTime = 3f;
	public bool isSpawnedGrenade;
	public UnityEvent onDetonate = new UnityEvent();
	public Sound soundTick;

	private bool isActive;
	private float grenadeTimer;
	private PhotonView photonView;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Start()
	{
		photonView = GetComponent<PhotonView>();
		// A spawned grenade is armed at once.
		if (isSpawnedGrenade) TickStart();
	}

	private void Update()
	{
		if (!isActive) return;
		grenadeTimer += Time.deltaTime;
		if (grenadeTimer >= tickTime && SemiFunc.IsMasterClientOrSingleplayer()) TickEnd();
	}

	private void TickStart()
	{
		if (isActive) return;
		isActive = true;
		grenadeTimer = 0f;
	}

	private void TickEnd()
	{
		if (SemiFunc.IsMultiplayer()) photonView.RPC("TickEndRPC", RpcTarget.All);
		else TickEndRPC();
	}

	[PunRPC]
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void TickEndRPC()
	{
		isActive = false;
		onDetonate.Invoke();
		Destroy(gameObject);
	}
}
