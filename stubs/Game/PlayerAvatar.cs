// Stand-in for the game's PlayerAvatar (the game is not available here): a player's body, with the parts
// and state flags the mod reads (the private ones by name).
using Photon.Pun;
using UnityEngine;

public class PlayerAvatar : MonoBehaviour
{
	public PhotonView photonView;
	public PlayerVisionTarget PlayerVisionTarget;
	public PlayerHealth playerHealth;
	public PlayerLocalCamera localCamera;
	public PhysGrabber physGrabber;
	public PlayerAvatarVisuals playerAvatarVisuals;
	public Transform playerTransform;
	public RoomVolumeCheck RoomVolumeCheck;

	private PlayerTumble tumble;
	private PlayerDeathHead playerDeathHead;
	private bool isDisabled;
	private bool deadSet;
	private bool isTumbling;
	private bool isSprinting;
	private bool isMoving;
	private bool isCrouching;
	private bool isCrawling;
	private bool isGrounded = true;
	private Vector3 clientPosition;
	private Vector3 clientPositionCurrent;
	private float fallDamageResetTimer;
	private float flashlightFlickerMultiplier;

	private void Awake()
	{
		photonView = GetComponent<PhotonView>();
		playerHealth = GetComponent<PlayerHealth>();
		tumble = GetComponentInChildren<PlayerTumble>(true);
		playerTransform = transform;
	}

	private void Start()
	{
		clientPosition = clientPositionCurrent = transform.position;
		// The game lists every avatar on the director once it starts.
		if (GameDirector.instance != null && !GameDirector.instance.PlayerList.Contains(this))
			GameDirector.instance.PlayerList.Add(this);
	}

	// The local avatar follows the controller's body; the flags follow what the body does.
	private void Update()
	{
		PlayerController controller = PlayerController.instance;
		if (controller != null && controller.playerAvatarScript == this && !isDisabled) transform.position = controller.transform.position;
		clientPositionCurrent = transform.position;
		isMoving = (clientPositionCurrent - clientPosition).sqrMagnitude > 0.0001f;
		clientPosition = clientPositionCurrent;
	}

	private void OnDestroy()
	{
		if (GameDirector.instance != null) GameDirector.instance.PlayerList.Remove(this);
	}

	public void FallDamageResetSet(float time) { fallDamageResetTimer = time; }

	public void FlashlightFlicker(float multiplier) { flashlightFlickerMultiplier = multiplier; }

	public void Footstep(Materials.SoundType soundType, Vector3 position) { }

	public void ForceImpulse(Vector3 force)
	{
		// Only the local player's controller moves this body.
		if (PlayerController.instance != null && PlayerController.instance.playerAvatarScript == this)
			PlayerController.instance.ForceImpulse(force);
	}

	// Called by PlayerHealth when health reaches zero.
	internal void PlayerDeath(int enemyIndex)
	{
		deadSet = true;
		isDisabled = true;
		if (playerDeathHead != null) playerDeathHead.gameObject.SetActive(true);
	}

	internal void SetTumbling(bool value) { isTumbling = value; }
}
