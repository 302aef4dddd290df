// Stand-in for the game's EnemySpinny (the roulette wheel enemy's controller; the game is not available here):
// keeps its state, target, wheel and round flags; the wheel's angle, slices and colours are computed from its
// transform; the round's roll, explosion and state steps do what their names say.
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySpinny : MonoBehaviour
{
	public enum State { Spawn, Idle, Prepare, Spin, CloseMouth, Teleport, Dissipate, Despawn }

	public enum Colors { Black, Green, Pink, Purple, Red, Yellow }

	public State currentState = State.Spawn;
	public EnemySpinnyAnim enemySpinnyAnim;
	public Transform spinnyWheel;
	public Transform playerLockPoint;
	public Transform[] pieces;
	public Colors[] SliceColours = { Colors.Black, Colors.Green, Colors.Pink, Colors.Purple, Colors.Red, Colors.Yellow };
	public int extraSpins;
	public float targetAngleDegrees;
	internal Enemy enemy;
	private PlayerAvatar playerTarget;
	private bool effectDone;
	private bool jinglePlayed;
	private bool moneyToBeSpawned;
	private float stateTimer;
	private bool stateImpulse;

	private void Awake()
	{
		enemy = GetComponent<Enemy>();
		if (enemySpinnyAnim == null) enemySpinnyAnim = GetComponentInChildren<EnemySpinnyAnim>(true);
		// The prefab's wheel: one piece per slice, and the point a caught player is held at.
		if (spinnyWheel == null)
		{
			spinnyWheel = new GameObject("Spinny Wheel").transform;
			spinnyWheel.SetParent(transform, false);
			spinnyWheel.localPosition = Vector3.up;
		}
		if (pieces == null || pieces.Length == 0)
		{
			pieces = new Transform[SliceColours.Length];
			for (int i = 0; i < pieces.Length; i++)
			{
				pieces[i] = new GameObject("Piece " + i).transform;
				pieces[i].SetParent(spinnyWheel, false);
				pieces[i].localRotation = Quaternion.Euler(0f, 0f, i * 360f / pieces.Length);
			}
		}
		if (playerLockPoint == null)
		{
			playerLockPoint = new GameObject("Player Lock Point").transform;
			playerLockPoint.SetParent(transform, false);
			playerLockPoint.localPosition = new Vector3(0f, 1f, 1.5f);
		}
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void Update()
	{
		// A fresh spawn rests a moment, then idles.
		if (currentState != State.Spawn) return;
		if (stateImpulse) { stateImpulse = false; stateTimer = 1f; }
		stateTimer -= Time.deltaTime;
		if (stateTimer <= 0f) UpdateState(State.Idle);
	}

	private void UpdateState(State _state)
	{
		currentState = _state;
		stateImpulse = true;
		stateTimer = 0f;
	}

	// The wheel's turn about its own axis, in [0, 360).
	public float GetRotation360() { return Mathf.Repeat(spinnyWheel.localEulerAngles.z, 360f); }

	public (int, Colors) GetSliceAndColour(float _angle)
	{
		int count = SliceColours.Length;
		int index = Mathf.FloorToInt(Mathf.Repeat(_angle, 360f) / (360f / count)) % count;
		return (index, SliceColours[index]);
	}

	public Colors GetCurrentColorbyAngle(float _angle) { return GetSliceAndColour(_angle).Item2; }

	// An angle of -1 means the wheel's current angle.
	[MethodImpl(MethodImplOptions.NoInlining)]
	public Color GetCurrentColorColor(float _angle)
	{
		switch (GetCurrentColorbyAngle(_angle == -1f ? GetRotation360() : _angle))
		{
			case Colors.Green: return Color.green;
			case Colors.Pink: return new Color(1f, 0.4f, 0.7f);
			case Colors.Purple: return new Color(0.5f, 0.1f, 0.7f);
			case Colors.Red: return Color.red;
			case Colors.Yellow: return Color.yellow;
			default: return Color.black;
		}
	}

	// The round runs from the spin until the wheel teleports away (House Edge summons only then).
	public bool RouletteGoingOn() { return currentState == State.Spin || currentState == State.CloseMouth; }

	// Picks where the wheel stops and how many extra turns it makes first.
	[MethodImpl(MethodImplOptions.NoInlining)]
	private void GetAndSyncRandomRotation()
	{
		targetAngleDegrees = Random.Range(0f, 360f);
		extraSpins = Random.Range(2, 5);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private void InterruptExplosion() { effectDone = true; }

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnSpawn()
	{
		effectDone = jinglePlayed = moneyToBeSpawned = false;
		UpdateState(State.Spawn);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void OnDeath() { UpdateState(State.Despawn); }
}
