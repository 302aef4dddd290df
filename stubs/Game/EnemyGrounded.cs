// Stand-in for the game's EnemyGrounded component (the game is not available here): whether the
// enemy's feet touch the ground, read each fixed step from the solid collider just beneath them.
using UnityEngine;

public class EnemyGrounded : MonoBehaviour
{
	internal bool grounded = true;

	void FixedUpdate()
	{
		grounded = false;
		foreach (RaycastHit hit in Physics.RaycastAll(transform.position + Vector3.up * 0.1f, Vector3.down, 0.25f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
			if (!hit.collider.transform.IsChildOf(transform.root)) grounded = true;
	}
}
