// Stand-in for the game's ItemVehicle (the game is not available here): which parts of a vehicle's physics
// run.
using UnityEngine;

public class ItemVehicle : MonoBehaviour
{
	public bool enableMovementPhysics = true;
	public bool enableSteeringPhysics = true;
	public bool enableDriftPhysics = true;
	public bool enableAirbornePhysics = true;
	public bool enableStabilizationPhysics = true;
}
