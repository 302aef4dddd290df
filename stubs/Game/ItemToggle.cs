// Stand-in for the game's ItemToggle (the game is not available here): an item's on/off state and who set
// it.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class ItemToggle : MonoBehaviour
{
	public bool toggleState;
	public bool autoTurnOffWhenEquipped;
	public int playerTogglePhotonID = -1;

	private bool disabled;
	private PhotonView photonView;

	private void Awake() { photonView = GetComponent<PhotonView>(); }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void ToggleItem(bool toggle, int player = -1)
	{
		if (disabled) return;
		if (SemiFunc.IsMultiplayer()) photonView.RPC("ToggleItemRPC", RpcTarget.All, toggle, player);
		else ToggleItemRPC(toggle, player, default);
	}

	[PunRPC]
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void ToggleItemRPC(bool toggle, int player, PhotonMessageInfo _info = default)
	{
		toggleState = toggle;
		playerTogglePhotonID = player;
	}
}
