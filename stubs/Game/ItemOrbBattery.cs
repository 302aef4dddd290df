// Stand-in for the game's ItemOrbBattery (the game is not available here): marks the recharge orb item.
using UnityEngine;

public class ItemOrbBattery : MonoBehaviour
{
}
