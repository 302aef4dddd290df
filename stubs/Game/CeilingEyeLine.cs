// Stand-in for the game's CeilingEyeLine (the game is not available here): marks the ceiling eye's line
// renderer.
using UnityEngine;

public class CeilingEyeLine : MonoBehaviour
{
}
