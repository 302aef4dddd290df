// Stand-in for the game's ItemBattery (the game is not available here): an item's battery from 0 to 100;
// drains, receives and passes on charge.
using System.Runtime.CompilerServices;
using UnityEngine;

public class ItemBattery : MonoBehaviour
{
	public float batteryLife = 100f;
	public bool autoDrain = true;
	public bool isUnchargable;
	private float batteryDrainRate = 1f;

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		if (autoDrain && SemiFunc.IsMasterClientOrSingleplayer()) DrainContinuous(batteryDrainRate * Time.deltaTime, 1f);
	}

	public void SetBatteryLife(int _batteryLife) { batteryLife = Mathf.Clamp(_batteryLife, 0, 100); }

	// Returns what was taken in.
	public float ReceiveCharge(float _amount)
	{
		if (isUnchargable && batteryLife > 0f || _amount <= 0f) return 0f;
		float taken = Mathf.Min(_amount, 100f - batteryLife);
		batteryLife += taken;
		return taken;
	}

	private bool CanTransferChargeTo(ItemBattery _target) => _target != null && _target != this && !_target.isUnchargable && _target.batteryLife < 100f && batteryLife > 0f;

	// Takes the amount for this call (its callers scale it by the frame's time).
	private void DrainContinuous(float _rate, float _multiplier)
	{
		batteryLife = Mathf.Max(0f, batteryLife - _rate * _multiplier);
	}

	// Moves charge from this battery to the target; returns what the target took in.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public float TransferCharge(ItemBattery _target, float _chargeRate)
	{
		if (!CanTransferChargeTo(_target)) return 0f;
		float amount = Mathf.Min(_chargeRate * Time.deltaTime, batteryLife);
		float taken = _target.ReceiveCharge(amount);
		batteryLife -= taken;
		return taken;
	}
}
