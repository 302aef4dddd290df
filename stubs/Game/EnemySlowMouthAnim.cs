// Stand-in for the game's EnemySlowMouthAnim (the slow mouth enemy's animation part; the game is not available
// here): holds its jaws, eyes and head and the jaws' rest angles; Update has a plain empty body.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySlowMouthAnim : MonoBehaviour
{
	private EnemySlowMouth enemySlowMouth;
	private Transform upperJaw;
	private Transform lowerJaw;
	private float upperJawStartRot;
	private float lowerJawStartRot;
	private List<Transform> eyes = new List<Transform>();
	private Transform headTransform;

	private void Awake()
	{
		if (enemySlowMouth == null) enemySlowMouth = GetComponentInParent<EnemySlowMouth>();
		if (headTransform == null) headTransform = transform;
		if (upperJaw != null) upperJawStartRot = upperJaw.localEulerAngles.x;
		if (lowerJaw != null) lowerJawStartRot = lowerJaw.localEulerAngles.x;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update() { }
}
