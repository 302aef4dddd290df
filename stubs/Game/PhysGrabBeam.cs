// Stand-in for the game's PhysGrabBeam (the game is not available here): the beam drawn to a grabbed
// object.
using UnityEngine;

public class PhysGrabBeam : MonoBehaviour
{
	public LineRenderer lineRenderer;
}
