// Stand-in for the game's Item asset (the game is not available here): a shop item; its prefab, name,
// value and colours.
using UnityEngine;

public class Item : ScriptableObject
{
	public string itemName;
	public LocalizedAsset itemNameLocalized;
	public string description;
	public bool disabled;
	public int maxAmount = 1;
	public int maxAmountInShop = 1;
	public bool maxPurchase;
	public PrefabRef prefab;
	public Value value;
	public ColorPresets colorPreset;
}
