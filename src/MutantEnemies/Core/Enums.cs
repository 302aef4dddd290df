namespace Lorrato.MutantEnemies.Core {
    /// <summary>
    /// What a native enemy is doing, as PhaseRules reads it from the controller's state name.
    /// </summary>
    public enum Phase { Unknown, Dormant, Noticed, Hunting, Attacking, Searching, Stunned, Gone, Idle, Aware }

    public enum AmbushMode { Native, Hidden, Seek, Climb, Tell, Leap, StartToShow, RunToPlayer }

    public enum CablePhase { Casting, Bound, Pinned, Gone }

    /// <summary>
    /// Garden is the Abductor's name for the enemy hand-off; the begin payload accepts Garden..Isolation.
    /// </summary>
    public enum CarryGoal { Enemy, Truck, Pit, Isolation, Garden = Enemy }

    public enum DullahanHeadState { Orbit, Tell, Flight, Returning, Dropped, Spent }

    /// <summary>
    /// State sync clamps the mode id to 0..4: keep five values.
    /// </summary>
    public enum EyeStalkerMode { Stalking, DormantAmbush, AmbushOpening, Ambushing, WarpOut }

    public enum FusebellIgnition { Bell, Chain, Timer }

    public enum GravekeeperMode { Stalk, WaitForOpening, ApproachOrb, CarryOrb, Ritual, HideFreeze, SmokeEscape }

    public enum HerculesAttackMode { Idle, CloseDistance, LeapSlam, ThrowMonster }

    public enum MimicSinkKind { Cart, Extraction, ScoutForEntrance }

    /// <summary>
    /// Every state from Stalk onward counts as revealed (NecromancerMimic.Receive).
    /// </summary>
    public enum MimicState { Blend, Fetch, Carry, Wait, Stalk, Tell, Attack }

    public enum MindwardBarrierMode { Personal, Expanded, Collapsed, Neutralized = Collapsed, Dormant }

    public enum RailgunScavengeKind { Weapon, Valuable, DetachedDoor, CartOrVehicle }

    /// <summary>
    /// Sent as 0..4 in a doll's instantiation data.
    /// </summary>
    public enum RobeSiteKind { Extraction, Junction, SideRoom, Travel, Valuables }

    public enum SkullblasterMode { Idle, Charging, Firing, Cooldown, SnapFlank }

    public enum SnatchChoice { None, Player, Cart }

    public enum StatuesQuarry { Cart, Valuable, Player }

    public enum SwitchbladeAction { Idle, Draw, Dash, ReversalTell, ReversalDash }
}

namespace Lorrato.MutantEnemies.Mutations {
    /// <summary>
    /// State events carry 0..22 (Spawn..PhaseShift); Stunned is set on each client and never sent.
    /// </summary>
    public enum BigBangAction {
        Spawn, Patrol, Investigate, Pursue, Recover, Airborne, Dead,
        Headbutt, HeadbuttTell, Roll, RollTell, Scatter, ScatterTell, NovaFire, NovaTell,
        Volley, VolleyTell, BreachLeap, BreachTell, SlamTell, BigBangTell, Bombardment, PhaseShift, Stunned,
        BombBarrage, GroundSlam, GunWalk, Ultimate, Attack, Idle, Retreat
    }
}

namespace Lorrato.MergedEnemyMod {
    /// <summary>
    /// Sent as 0..5 in a hazard RPC.
    /// </summary>
    public enum WesleyMutationKind { Hydroshock, Flashpoint, Scrambler, Crossfire, Barrage, Effigy }
}
