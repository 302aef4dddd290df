// Stand-in for the game's BatteryVisualLogic (the game is not available here): marks an item's battery
// display.
using UnityEngine;

public class BatteryVisualLogic : MonoBehaviour
{
}
