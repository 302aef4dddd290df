// Stand-in for the game's MenuSelectableElement (the game is not available here): marks a menu element the
// cursor can select.
using UnityEngine;

public class MenuSelectableElement : MonoBehaviour
{
}
