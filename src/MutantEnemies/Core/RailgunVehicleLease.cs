/*
 * Switches off an ItemVehicle's five physics toggles while a shot carries it, and Restore puts
 * back the values captured at construction; objects without a vehicle are left untouched.
 */
namespace Lorrato.MutantEnemies.Core;

internal sealed class RailgunVehicleLease {
    private readonly ItemVehicle _vehicle;
    private readonly bool[] _values;
    internal RailgunVehicleLease(PhysGrabObject obj) {
        _vehicle = obj.GetComponent<ItemVehicle>();
        // Snapshot order must match the indexes Restore reads.
        _values = _vehicle == null ? System.Array.Empty<bool>() : new[] { _vehicle.enableMovementPhysics, _vehicle.enableStabilizationPhysics, _vehicle.enableSteeringPhysics, _vehicle.enableDriftPhysics, _vehicle.enableAirbornePhysics };
        if(_vehicle == null) return;
        _vehicle.enableMovementPhysics = _vehicle.enableStabilizationPhysics = _vehicle.enableSteeringPhysics = _vehicle.enableDriftPhysics = _vehicle.enableAirbornePhysics = false;
    }
    internal void Restore() {
        if(_vehicle == null) return;
        _vehicle.enableMovementPhysics = _values[0]; _vehicle.enableStabilizationPhysics = _values[1]; _vehicle.enableSteeringPhysics = _values[2];
        _vehicle.enableDriftPhysics = _values[3]; _vehicle.enableAirbornePhysics = _values[4];
    }
}
