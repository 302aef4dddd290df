// Stand-in for the game's PhysGrabObject (the game is not available here): a physics object players can
// grab; keeps its body, grab state and the timed overrides (mass, gravity, kinematic, grab disable).
using System.Collections.Generic;
using UnityEngine;

public class PhysGrabObject : MonoBehaviour
{
	public Rigidbody rb;
	public Vector3 centerPoint;
	public Vector3 midPointOffset;
	public Vector3 boundingBox = Vector3.one;
	public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();
	public List<Transform> colliders = new List<Transform>();
	public bool grabbed;
	public bool dead;
	public bool spawned;
	public bool overrideTagsAndLayers = true;
	public float massOriginal = 1f;
	public float enemyInteractTimer;

	private PhysGrabObjectImpactDetector impactDetector;
	internal PlayerAvatar lastPlayerGrabbing;
	private bool isMaster;
	private bool isGun;
	private bool isMelee;
	private float timerAlterMass;
	private float alterMassValue;
	private float timerZeroGravity;
	private float timerKinematic;
	private float timerGrabDisable;
	private float timerIndestructible;
	private float timerBreakEffects;
	private float timerDeactivate;

	private void Awake()
	{
		if (rb == null) rb = GetComponent<Rigidbody>();
		if (rb != null) massOriginal = rb.mass;
		impactDetector = GetComponent<PhysGrabObjectImpactDetector>();
		isGun = GetComponent<ItemGun>() != null;
		isMelee = GetComponent<ItemMelee>() != null;
		isMaster = SemiFunc.IsMasterClientOrSingleplayer();
		centerPoint = transform.position + midPointOffset;
	}

	// The object lists where its colliders are, as its prefab does.
	private void Start()
	{
		spawned = true;
		foreach (Collider collider in GetComponentsInChildren<Collider>(true))
			if (!colliders.Contains(collider.transform)) colliders.Add(collider.transform);
	}

	private void Update()
	{
		centerPoint = transform.TransformPoint(midPointOffset);
		float dt = Time.deltaTime;
		if (timerGrabDisable > 0f) timerGrabDisable -= dt;
		if (timerIndestructible > 0f) timerIndestructible -= dt;
		if (timerBreakEffects > 0f) timerBreakEffects -= dt;
		if (enemyInteractTimer > 0f) enemyInteractTimer -= dt;
		if (timerDeactivate > 0f && (timerDeactivate -= dt) <= 0f) OverrideDeactivateReset();
	}

	private void FixedUpdate()
	{
		if (rb == null) return;
		float dt = Time.fixedDeltaTime;
		if (timerAlterMass > 0f) { rb.mass = alterMassValue; if ((timerAlterMass -= dt) <= 0f) ResetMass(); }
		if (timerZeroGravity > 0f) { rb.useGravity = false; if ((timerZeroGravity -= dt) <= 0f) rb.useGravity = true; }
		if (timerKinematic > 0f) { rb.isKinematic = true; if ((timerKinematic -= dt) <= 0f) rb.isKinematic = false; }
	}

	public void OverrideMass(float value, float time = 0.1f)
	{
		alterMassValue = value;
		timerAlterMass = time;
		if (rb != null) rb.mass = value;
	}

	public void ResetMass()
	{
		timerAlterMass = 0f;
		if (rb != null) rb.mass = massOriginal;
	}

	public void OverrideZeroGravity(float time = 0.1f)
	{
		timerZeroGravity = time;
		if (rb != null) rb.useGravity = false;
	}

	public void OverrideKinematic(float time = 0.1f)
	{
		timerKinematic = time;
		if (rb != null) rb.isKinematic = true;
	}

	public void OverrideGrabDisable(float time) { timerGrabDisable = time; }
	public void OverrideIndestructible(float time = 0.1f) { timerIndestructible = time; }
	public void ResetIndestructible() { timerIndestructible = 0f; }
	public void OverrideBreakEffects(float time) { timerBreakEffects = time; }

	public void OverrideDeactivate(float time = 0.1f)
	{
		timerDeactivate = time;
		foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = false;
	}

	public void OverrideDeactivateReset()
	{
		timerDeactivate = 0f;
		foreach (Collider c in GetComponentsInChildren<Collider>(true)) c.enabled = true;
	}

	public void Teleport(Vector3 position, Quaternion rotation)
	{
		transform.position = position;
		transform.rotation = rotation;
		if (rb != null) { rb.position = position; rb.rotation = rotation; }
		centerPoint = transform.TransformPoint(midPointOffset);
	}

	public void DestroyPhysGrabObject()
	{
		dead = true;
		Destroy(gameObject);
	}
}
