// Stand-in for the game's PhysGrabObjectCollider (the game is not available here): marks a collider as part
// of a physics object.
using UnityEngine;

public class PhysGrabObjectCollider : MonoBehaviour
{
}
