// Stand-in for the game's ValuableVolume (the game is not available here): a place loot of a given size
// can lie; the sizes are ordered small to large.
using UnityEngine;

public class ValuableVolume : MonoBehaviour
{
	public enum Type { Small, Medium, Big, Wide, Tall }
}
