// Stand-in for the game's PlayerAvatarRightArm (the game is not available here): the grabbing arm's
// transforms and poses.
using System.Collections.Generic;
using UnityEngine;

public class PlayerAvatarRightArm : MonoBehaviour
{
	public Transform rightArmTransform;
	public Transform rightArmParentTransform;
	public Transform grabberTransform;
	public Transform grabberTransformTarget;
	public Transform grabberClawParent;
	public List<Transform> grabberClawChildren = new List<Transform>();
	public Transform grabberOrb;
	public Vector3 basePose;
	public Vector3 grabberPose;
	public PhysGrabBeam physGrabBeam;
}
