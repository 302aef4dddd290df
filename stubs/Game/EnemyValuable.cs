// Stand-in for the game's EnemyValuable component (the game is not available here): the orb a dead
// enemy leaves; a valuable whose parts are kept as set.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemyValuable : MonoBehaviour
{
	public Transform innerTransform;
	public MeshRenderer outerMeshRenderer;
	public Transform speckBigTransform;
	public Transform speckSmallTransform;

	internal PhysGrabObjectImpactDetector impactDetector;

	[MethodImpl(MethodImplOptions.NoInlining)]
	void Start()
	{
		impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
	}
}
