// Stand-in for the game's ValuableObject (the game is not available here): loot with a size and a dollar
// value; the value is set once from its preset (read by name).
using System.Runtime.CompilerServices;
using UnityEngine;

public class ValuableObject : MonoBehaviour
{
	public ValuableVolume.Type volumeType = ValuableVolume.Type.Medium;
	public Value valuePreset;

	private bool dollarValueSet;
	private float dollarValueOriginal;
	private float dollarValueCurrent;

	private void Start()
	{
		if (SemiFunc.IsMasterClientOrSingleplayer()) DollarValueSetLogic();
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void DollarValueSetLogic()
	{
		if (dollarValueSet) return;
		dollarValueOriginal = valuePreset != null ? Mathf.Round(Random.Range(valuePreset.valueMin, valuePreset.valueMax)) : 100f;
		dollarValueCurrent = dollarValueOriginal;
		dollarValueSet = true;
	}
}
