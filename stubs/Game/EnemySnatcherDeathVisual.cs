// Stand-in for the game's EnemySnatcherDeathVisual (the snatcher's death effect; the game is not available
// here): keeps its source, palette, timers, limbs and zap beam; lights, lightning and parts draw nothing here.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class EnemySnatcherDeathVisual : MonoBehaviour
{
	private enum State { BuildUp, Burst, Fade }

	private State currentState;
	private EnemySnatcher enemySnatcher;
	private Transform sourceTransform;
	private Vector3 direction;
	private Animator poseAnimator;
	private List<Transform> limbBones = new List<Transform>();
	private List<Transform> lightningLimbs = new List<Transform>();
	private List<GameObject> parts = new List<GameObject>();
	private float stateTimer;
	private float buildUpWeight;
	private GameObject objectZapBeam;
	private Vector3 objectZapOrigin;
	private Vector3 objectZapPoint;
	private float objectZapTimer;
	private Color pinkColor;
	private Color purpleColor;
	private Color lightningColor;
	private Color bodyColor;

	public void Setup(EnemySnatcher _enemySnatcher, Transform _source, Vector3 _direction)
	{
		enemySnatcher = _enemySnatcher;
		sourceTransform = _source;
		direction = _direction;
		poseAnimator = _source != null ? _source.GetComponentInChildren<Animator>() : null;
		limbBones.Clear();
		lightningLimbs.Clear();
		if (_source != null)
			foreach (Transform bone in _source.GetComponentsInChildren<Transform>()) { limbBones.Add(bone); lightningLimbs.Add(bone); }
		PaletteSetup();
		StateSet(State.BuildUp);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	public void PaletteSetup()
	{
		pinkColor = new Color(1f, 0.4f, 0.8f);
		purpleColor = new Color(0.4f, 0.1f, 0.6f);
		lightningColor = new Color(1f, 0.8f, 1f);
		bodyColor = new Color(0.2f, 0.05f, 0.25f);
	}

	private void Update()
	{
		stateTimer += Time.deltaTime;
		if (currentState == State.BuildUp)
		{
			buildUpWeight = Mathf.Clamp01(stateTimer / (enemySnatcher != null ? enemySnatcher.deathTime : 1f));
			SourceColorApply();
			DeathLightTick(buildUpWeight);
			LightningFadeTick();
			ObjectZapTick();
		}
		else if (currentState == State.Burst) StateBurst();
		else StateFade();
	}

	private void StateSet(State _state)
	{
		currentState = _state;
		stateTimer = 0f;
	}

	private void SourceColorApply() { }

	private void DeathLightTick(float _t) { }

	private void LightningFadeTick() { }

	private void LightningImpulseEmit(Vector3 _position, float _t) { }

	private void ObjectZapBeamCreate()
	{
		objectZapBeam = new GameObject("Object Zap Beam");
		objectZapBeam.transform.SetParent(transform, false);
	}

	// The beam shows while its timer runs.
	private void ObjectZapTick()
	{
		if (objectZapTimer > 0f) objectZapTimer -= Time.deltaTime;
		if (objectZapBeam != null) objectZapBeam.SetActive(objectZapTimer > 0f);
	}

	private void PartCreate(Renderer _renderer)
	{
		GameObject part = new GameObject("Part " + _renderer.name);
		part.transform.position = _renderer.transform.position;
		parts.Add(part);
	}

	private void StateBurst() { StateSet(State.Fade); }

	private void StateFade() { }
}
