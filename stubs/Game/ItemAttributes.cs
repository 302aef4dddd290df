// Stand-in for the game's ItemAttributes (the game is not available here): links an item object to its
// Item asset; its instance name and whether it may be extracted (read by name).
using UnityEngine;

public class ItemAttributes : MonoBehaviour
{
	public Item item;

	private string instanceName;
	private bool blockExtraction;

	private void Start()
	{
		if (string.IsNullOrEmpty(instanceName)) instanceName = (item != null ? item.itemName : name) + "/" + GetInstanceID();
	}
}
