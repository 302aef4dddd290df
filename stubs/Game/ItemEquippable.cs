// Stand-in for the game's ItemEquippable (the game is not available here): an item a player can put in an
// inventory slot; keeps its owner and state.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemEquippable : MonoBehaviour
{
	private PlayerAvatar ownerPlayer;
	private int currentState;

	public bool IsEquipped() => currentState != 0;

	public PlayerAvatar GetOwnerPlayerAvatar() => ownerPlayer;

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void RequestEquip(int _spot, int _requestingPlayerId)
	{
		RPC_RequestEquip(_spot, _requestingPlayerId);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_RequestEquip(int _spot, int _requestingPlayerId)
	{
		ownerPlayer = null;
		if (GameDirector.instance != null)
			foreach (PlayerAvatar player in GameDirector.instance.PlayerList)
				if (player != null && player.photonView != null && player.photonView.ViewID == _requestingPlayerId) ownerPlayer = player;
		RPC_UpdateItemState(ownerPlayer != null ? 1 : 0);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void RPC_UpdateItemState(int state)
	{
		currentState = state;
		if (state == 0) ownerPlayer = null;
	}
}
