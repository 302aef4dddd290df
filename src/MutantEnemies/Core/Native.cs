/*
 * Looks up reflection handles to non-public fields, methods and one property getter of game types
 * through Harmony's AccessTools, once when the class is first used, so other code can read, write,
 * call or patch members it cannot reach by name. Each handle is a static readonly member and may
 * be null, because AccessTools returns null when a name does not resolve. Verify turns the null
 * handles into a list of readable names that a caller can report. Get, Read, SnapSpring and
 * TriggerGrabReleaseShake wrap frequent accesses so that a null handle or a null owner gives a
 * fallback or no action instead of an exception.
 */
namespace Lorrato.MutantEnemies.Core;

using System;
using System.Reflection;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Static field initializers run in their textual order before the class is first used. A handle
/// can therefore only depend on handles declared above it, as the delegate built from
/// RigGrabReleaseShake does. A failed lookup does not stop initialization; it only leaves that one
/// handle null.
/// </summary>
internal static class Native
{
    /// <summary>
    /// Each FieldInfo is read with GetValue and written with SetValue, passing an instance of the
    /// declaring type as owner. A wrong owner type makes those calls throw, so the typeof here
    /// fixes what callers must pass. The name strings must match the game's member names exactly,
    /// including case.
    /// </summary>
    internal static readonly FieldInfo PlayerDisabled = AccessTools.Field(typeof(PlayerAvatar), "isDisabled");
    internal static readonly FieldInfo EnemyDead = AccessTools.Field(typeof(EnemyHealth), "dead");
    internal static readonly FieldInfo EnemyDeadImpulse = AccessTools.Field(typeof(EnemyHealth), "deadImpulse");
    internal static readonly FieldInfo EnemyBody = AccessTools.Field(typeof(Enemy), "Rigidbody");
    internal static readonly FieldInfo EnemyTarget = AccessTools.Field(typeof(Enemy), "TargetPlayerAvatar");
    internal static readonly FieldInfo ParentSpawned = AccessTools.Field(typeof(EnemyParent), "Spawned");
    /// <summary>
    /// MethodInfo handles are found by name alone, with no parameter types given. They can be
    /// invoked with MethodInfo.Invoke on an instance of the declaring type or handed to Harmony as
    /// patch targets.
    /// </summary>
    internal static readonly MethodInfo LoopSourceCreate = AccessTools.Method(typeof(Sound), "LoopSourceCreate");
    internal static readonly MethodInfo LoopSourceSet = AccessTools.Method(typeof(Sound), "LoopSourceSet");
    internal static readonly MethodInfo BatteryDrain = AccessTools.Method(typeof(ItemBattery), "DrainContinuous");
    internal static readonly MethodInfo BatteryCanTransfer = AccessTools.Method(typeof(ItemBattery), "CanTransferChargeTo");
    internal static readonly FieldInfo ItemInstanceName = AccessTools.Field(typeof(ItemAttributes), "instanceName");
    internal static readonly FieldInfo ValuablePriceSet = AccessTools.Field(typeof(ValuableObject), "dollarValueSet");
    internal static readonly FieldInfo ValuableOriginalPrice = AccessTools.Field(typeof(ValuableObject), "dollarValueOriginal");
    internal static readonly FieldInfo ValuableCurrentPrice = AccessTools.Field(typeof(ValuableObject), "dollarValueCurrent");
    internal static readonly FieldInfo PlayerHitPoints = AccessTools.Field(typeof(PlayerHealth), "health");
    internal static readonly FieldInfo ItemBlockExtraction = AccessTools.Field(typeof(ItemAttributes), "blockExtraction");
    internal static readonly MethodInfo GrenadeArm = AccessTools.Method(typeof(ItemGrenade), "TickStart");
    internal static readonly MethodInfo GrenadeDetonate = AccessTools.Method(typeof(ItemGrenade), "TickEnd");
    internal static readonly FieldInfo ParentEnemy = AccessTools.Field(typeof(EnemyParent), "Enemy");
    internal static readonly FieldInfo EnemyGroundSensor = AccessTools.Field(typeof(Enemy), "Grounded");
    internal static readonly FieldInfo EnemyNavigation = AccessTools.Field(typeof(Enemy), "NavMeshAgent");
    internal static readonly FieldInfo NavigationAgent = AccessTools.Field(typeof(EnemyNavMeshAgent), "Agent");
    internal static readonly FieldInfo RigBody = AccessTools.Field(typeof(EnemyRigidbody), "rb");
    internal static readonly FieldInfo RigWarpDisable = AccessTools.Field(typeof(EnemyRigidbody), "warpDisableTimer");
    internal static readonly MethodInfo SlowWalkerState = AccessTools.Method(typeof(EnemySlowWalker), "UpdateState");
    internal static readonly FieldInfo RigFootOffset = AccessTools.Field(typeof(EnemyRigidbody), "yOffset");
    internal static readonly FieldInfo EnemyFeetOnGround = AccessTools.Field(typeof(EnemyGrounded), "grounded");
    internal static readonly FieldInfo PlayerOnObject = AccessTools.Field(typeof(PlayerCollisionGrounded), "onPhysObject");
    internal static readonly FieldInfo PlayerTumbling = AccessTools.Field(typeof(PlayerAvatar), "isTumbling");
    internal static readonly FieldInfo PlayerSprinting = AccessTools.Field(typeof(PlayerAvatar), "isSprinting");
    internal static readonly FieldInfo PlayerMoving = AccessTools.Field(typeof(PlayerAvatar), "isMoving");
    internal static readonly FieldInfo PlayerCrouching = AccessTools.Field(typeof(PlayerAvatar), "isCrouching");
    internal static readonly FieldInfo PlayerCrawling = AccessTools.Field(typeof(PlayerAvatar), "isCrawling");
    internal static readonly FieldInfo AvatarGrounded = AccessTools.Field(typeof(PlayerAvatar), "isGrounded");
    internal static readonly FieldInfo ActiveFlames = AccessTools.Field(typeof(SemiZuperFlames), "flamesActive");
    internal static readonly FieldInfo PropLightOff = AccessTools.Field(typeof(PropLight), "turnedOff");
    internal static readonly FieldInfo PlayerDead = AccessTools.Field(typeof(PlayerAvatar), "deadSet");
    internal static readonly FieldInfo AvatarTumble = AccessTools.Field(typeof(PlayerAvatar), "tumble");
    internal static readonly FieldInfo TumbleBody = AccessTools.Field(typeof(PlayerTumble), "rb");
    /// <summary>
    /// The handle names in this group differ from the game type they point into. The labels in
    /// Verify give the game's own type and member names, and those labels are the reliable way to
    /// map one to the other.
    /// </summary>
    internal static readonly MethodInfo PonySeesPlayer = AccessTools.Method(typeof(EnemySnatcher), "PlayerVisible");
    /// <summary>
    /// PropertyGetter yields the getter method of the property, not a FieldInfo. Reading the
    /// property therefore means invoking this MethodInfo on an instance rather than calling
    /// GetValue.
    /// </summary>
    internal static readonly MethodInfo PonyOnCeiling = AccessTools.PropertyGetter(typeof(EnemySnatcher), "CeilingAttached");
    internal static readonly MethodInfo PonyTongueOrigin = AccessTools.Method(typeof(EnemySnatcher), "TongueOriginTransform");
    internal static readonly MethodInfo PonyTellPlayer = AccessTools.Method(typeof(EnemySnatcher), "SetStateTongueAttackTellPlayer");
    internal static readonly MethodInfo PonyTellProp = AccessTools.Method(typeof(EnemySnatcher), "SetStateTongueAttackTellPhysObject");
    internal static readonly MethodInfo HurtScan = AccessTools.Method(typeof(HurtCollider), "ColliderCheck");
    internal static readonly MethodInfo HurtCanHit = AccessTools.Method(typeof(HurtCollider), "CanHit");
    internal static readonly MethodInfo EnemyParentSpawn = AccessTools.Method(typeof(EnemyParent), "Spawn");
    internal static readonly MethodInfo SpinnySelect = AccessTools.Method(typeof(EnemySpinny), "GetAndSyncRandomRotation");
    internal static readonly MethodInfo SpinnyInterruptExplosion = AccessTools.Method(typeof(EnemySpinny), "InterruptExplosion");
    internal static readonly FieldInfo SpinnyEffectDone = AccessTools.Field(typeof(EnemySpinny), "effectDone");
    internal static readonly FieldInfo SpinnyJinglePlayed = AccessTools.Field(typeof(EnemySpinny), "jinglePlayed");
    internal static readonly FieldInfo SpinnyMoneyPending = AccessTools.Field(typeof(EnemySpinny), "moneyToBeSpawned");
    internal static readonly MethodInfo RugratUpdateState = AccessTools.Method(typeof(EnemyValuableThrower), "UpdateState");
    internal static readonly FieldInfo RugratValuable = AccessTools.Field(typeof(EnemyValuableThrower), "valuableTarget");
    internal static readonly FieldInfo ObjectImpact = AccessTools.Field(typeof(PhysGrabObject), "impactDetector");
    internal static readonly FieldInfo EnemyObjectHurtDisabled = AccessTools.Field(typeof(EnemyHealth), "objectHurtDisableTimer");
    internal static readonly FieldInfo ShadowSlapTime = AccessTools.Field(typeof(EnemyShadow), "slapStartTimeNetwork");
    internal static readonly FieldInfo HiddenTarget = AccessTools.Field(typeof(EnemyHidden), "playerTarget");
    internal static readonly FieldInfo HiddenRotation = AccessTools.Field(typeof(EnemyHidden), "rotationTarget");
    internal static readonly MethodInfo HiddenState = AccessTools.Method(typeof(EnemyHidden), "UpdateState");
    internal static readonly MethodInfo HiddenTargetRpc = AccessTools.Method(typeof(EnemyHidden), "UpdatePlayerTargetRPC");
    internal static readonly FieldInfo ShadowStuckTarget = AccessTools.Field(typeof(EnemyShadow), "stuckAttackTarget");
    internal static readonly FieldInfo ShadowStuckAttacking = AccessTools.Field(typeof(EnemyShadow), "isStuckAttacking");
    internal static readonly MethodInfo ShadowState = AccessTools.Method(typeof(EnemyShadow), "UpdateState");
    internal static readonly MethodInfo ShadowTarget = AccessTools.Method(typeof(EnemyShadow), "UpdatePlayerTarget");
    internal static readonly FieldInfo GnomeDestinations = AccessTools.Field(typeof(EnemyGnomeDirector), "destinations");
    internal static readonly FieldInfo GnomeDirectorIndex = AccessTools.Field(typeof(EnemyGnome), "directorIndex");
    internal static readonly MethodInfo GnomeSetupSingle = AccessTools.Method(typeof(EnemyGnomeDirector), "SetupSingle");
    internal static readonly FieldInfo NavigationSpeed = AccessTools.Field(typeof(EnemyNavMeshAgent), "DefaultSpeed");
    internal static readonly FieldInfo NavigationAcceleration = AccessTools.Field(typeof(EnemyNavMeshAgent), "DefaultAcceleration");
    internal static readonly FieldInfo OoglyGrabbed = AccessTools.Field(typeof(EnemyOogly), "grabbedPlayer");
    internal static readonly FieldInfo OoglyStateTimerMax = AccessTools.Field(typeof(EnemyOogly), "stateTimerMax");
    internal static readonly FieldInfo OoglyStateStart = AccessTools.Field(typeof(EnemyOogly), "stateStart");
    internal static readonly FieldInfo OoglyAttacksRemaining = AccessTools.Field(typeof(EnemyOogly), "attacksRemaining");
    internal static readonly FieldInfo OoglyWrestleOutOfRangeTimer = AccessTools.Field(typeof(EnemyOogly), "wrestleOutOfRangeTimer");
    internal static readonly FieldInfo OoglyWrestleLosTimer = AccessTools.Field(typeof(EnemyOogly), "wrestleLineOfSightLostTimer");
    internal static readonly MethodInfo OoglyWrestle = AccessTools.Method(typeof(EnemyOogly), "StateWrestlePlayer");
    internal static readonly MethodInfo OoglyWrestlePhysics = AccessTools.Method(typeof(EnemyOogly), "WrestlePlayerPhysics");
    internal static readonly MethodInfo OoglySetTarget = AccessTools.Method(typeof(EnemyOogly), "SetTarget");
    internal static readonly FieldInfo InvestigatePosition = AccessTools.Field(typeof(EnemyStateInvestigate), "onInvestigateTriggeredPosition");
    internal static readonly FieldInfo InvestigatePathOnly = AccessTools.Field(typeof(EnemyStateInvestigate), "onInvestigateTriggeredPathfindOnly");
    internal static readonly FieldInfo HeartGasOwner = AccessTools.Field(typeof(EnemyHeartHuggerGasChecker), "enemyHeartHugger");
    internal static readonly FieldInfo HeartGasVelocity = AccessTools.Field(typeof(EnemyHeartHuggerGasChecker), "velocity");
    internal static readonly FieldInfo HeartGasSize = AccessTools.Field(typeof(EnemyHeartHuggerGasChecker), "scaleTarget");
    internal static readonly FieldInfo HeartGasLifetime = AccessTools.Field(typeof(EnemyHeartHuggerGasChecker), "lifeTimeMax");
    internal static readonly FieldInfo HeartGuiderOwner = AccessTools.Field(typeof(EnemyHeartHuggerGasGuider), "enemyHeartHugger");
    internal static readonly FieldInfo HeartGuiderPlayer = AccessTools.Field(typeof(EnemyHeartHuggerGasGuider), "player");
    internal static readonly FieldInfo HeartPlayers = AccessTools.Field(typeof(EnemyHeartHugger), "playersInGas");
    internal static readonly FieldInfo HeartStateTimer = AccessTools.Field(typeof(EnemyHeartHugger), "stateTimer");
    internal static readonly FieldInfo HeartLookActive = AccessTools.Field(typeof(EnemyHeartHugger), "lookAtActiveTimer");
    internal static readonly FieldInfo PhysObjectDead = AccessTools.Field(typeof(PhysGrabObject), "dead");
    internal static readonly FieldInfo HeadHeld = AccessTools.Field(typeof(EnemyHeadGrabber), "headTarget");
    internal static readonly FieldInfo HeadHeldActive = AccessTools.Field(typeof(EnemyHeadGrabber), "headTargetActive");
    internal static readonly FieldInfo VoiceAvatar = AccessTools.Field(typeof(PlayerVoiceChat), "playerAvatar");
    internal static readonly FieldInfo AvatarVisuals = AccessTools.Field(typeof(PlayerAvatar), "playerAvatarVisuals");
    internal static readonly FieldInfo AvatarDeathHead = AccessTools.Field(typeof(PlayerAvatar), "playerDeathHead");
    internal static readonly FieldInfo AvatarGrabber = AccessTools.Field(typeof(PlayerAvatar), "physGrabber");
    internal static readonly FieldInfo GrabberObject = AccessTools.Field(typeof(PhysGrabber), "grabbedPhysGrabObject");
    internal static readonly FieldInfo ObjectInCart = AccessTools.Field(typeof(PhysGrabObjectImpactDetector), "inCart");
    internal static readonly FieldInfo CartInside = AccessTools.Field(typeof(PhysGrabCart), "inCart");
    internal static readonly FieldInfo HingeBroken = AccessTools.Field(typeof(PhysGrabHinge), "broken");
    internal static readonly FieldInfo HingeDead = AccessTools.Field(typeof(PhysGrabHinge), "dead");
    internal static readonly FieldInfo HingeClosed = AccessTools.Field(typeof(PhysGrabHinge), "closed");
    internal static readonly FieldInfo HingeJoint = AccessTools.Field(typeof(PhysGrabHinge), "joint");
    internal static readonly FieldInfo HingeCloseDisableTimer = AccessTools.Field(typeof(PhysGrabHinge), "closeDisableTimer");
    internal static readonly MethodInfo HingeOpenImpulse = AccessTools.Method(typeof(PhysGrabHinge), "OpenImpulse");
    internal static readonly FieldInfo ExtractionState = AccessTools.Field(typeof(ExtractionPoint), "currentState");
    internal static readonly FieldInfo RoomInExtraction = AccessTools.Field(typeof(RoomVolumeCheck), "inExtractionPoint");
    internal static readonly FieldInfo RoomInTruck = AccessTools.Field(typeof(RoomVolumeCheck), "inTruck");
    internal static readonly FieldInfo LevelPointInStartRoom = AccessTools.Field(typeof(LevelPoint), "inStartRoom");
    internal static readonly FieldInfo PlayerHealthMaterial = AccessTools.Field(typeof(PlayerHealth), "healthMaterial");
    internal static readonly FieldInfo PlayerHealthGradient = AccessTools.Field(typeof(PlayerHealth), "healthMaterialColor");
    internal static readonly FieldInfo EnemyStunState = AccessTools.Field(typeof(Enemy), "StateStunned");
    internal static readonly FieldInfo NavigationVelocity = AccessTools.Field(typeof(EnemyNavMeshAgent), "AgentVelocity");
    internal static readonly FieldInfo GrenadeActive = AccessTools.Field(typeof(ItemGrenade), "isActive");
    internal static readonly FieldInfo SpringLastRotation = AccessTools.Field(typeof(SpringQuaternion), "lastRotation");
    internal static readonly FieldInfo SpringVelocity = AccessTools.Field(typeof(SpringQuaternion), "springVelocity");
    /// <summary>
    /// This handle is the source of the delegate on the next line, so it must stay declared above
    /// it.
    /// </summary>
    internal static readonly MethodInfo RigGrabReleaseShake = AccessTools.Method(typeof(EnemyRigidbody), "GrabReleaseShake");
    /// <summary>
    /// AccessTools.MethodDelegate builds an open-instance delegate whose single argument is the
    /// EnemyRigidbody the method runs on, so calls skip the argument array that MethodInfo.Invoke
    /// needs. The conditional keeps a null MethodInfo from reaching MethodDelegate. When the lookup
    /// failed, the delegate stays null and TriggerGrabReleaseShake does nothing. The delegate is
    /// private and is not listed in Verify; its source handle is.
    /// </summary>
    private static readonly Action<EnemyRigidbody>? RigGrabReleaseShakeCall = RigGrabReleaseShake == null ? null : AccessTools.MethodDelegate<Action<EnemyRigidbody>>(RigGrabReleaseShake);
    /// <summary>
    /// Handles continue below. Each one gets a matching v call in Verify; a handle added here
    /// without such a call would fail silently, with no name in the report.
    /// </summary>
    internal static readonly FieldInfo EnemyHealthCurrent = AccessTools.Field(typeof(EnemyHealth), "healthCurrent");
    internal static readonly MethodInfo HeadGrabberUpdateState = AccessTools.Method(typeof(EnemyHeadGrabber), "UpdateState");
    internal static readonly FieldInfo HeadGrabberRotationTarget = AccessTools.Field(typeof(EnemyHeadGrabber), "horizontalRotationTarget");
    internal static readonly FieldInfo HeadGrabberDestination = AccessTools.Field(typeof(EnemyHeadGrabber), "agentDestination");
    internal static readonly FieldInfo HeadGrabberAnimAnimator = AccessTools.Field(typeof(EnemyHeadGrabberAnim), "animator");
    internal static readonly MethodInfo SpinnyUpdateState = AccessTools.Method(typeof(EnemySpinny), "UpdateState");
    internal static readonly FieldInfo SpinnyTarget = AccessTools.Field(typeof(EnemySpinny), "playerTarget");
    internal static readonly FieldInfo StunOverrideDisableTimer = AccessTools.Field(typeof(EnemyStateStunned), "overrideDisableTimer");
    internal static readonly FieldInfo RigPhysGrabObject = AccessTools.Field(typeof(EnemyRigidbody), "physGrabObject");
    internal static readonly FieldInfo EnemyValuableImpact = AccessTools.Field(typeof(EnemyValuable), "impactDetector");
    internal static readonly FieldInfo TumblerTarget = AccessTools.Field(typeof(EnemyTumbler), "targetPlayer");
    internal static readonly FieldInfo RoundAllExtractionsCompleted = AccessTools.Field(typeof(RoundDirector), "allExtractionPointsCompleted");
    internal static readonly FieldInfo RoundExtractionPoints = AccessTools.Field(typeof(RoundDirector), "extractionPointList");
    internal static readonly FieldInfo CeilingEyeStateTimer = AccessTools.Field(typeof(EnemyCeilingEye), "stateTimer");
    internal static readonly FieldInfo CeilingEyeStateImpulse = AccessTools.Field(typeof(EnemyCeilingEye), "stateImpulse");
    internal static readonly MethodInfo CeilingEyeUpdateState = AccessTools.Method(typeof(EnemyCeilingEye), "UpdateState");
    internal static readonly MethodInfo CeilingEyeUpdatePosition = AccessTools.Method(typeof(EnemyCeilingEye), "UpdatePositionRPC");
    internal static readonly FieldInfo CeilingEyeAnimAnimator = AccessTools.Field(typeof(EnemyCeilingEyeAnim), "animator");
    internal static readonly FieldInfo RugratPlayerTarget = AccessTools.Field(typeof(EnemyValuableThrower), "playerTarget");
    internal static readonly FieldInfo RugratStateTimer = AccessTools.Field(typeof(EnemyValuableThrower), "stateTimer");
    internal static readonly FieldInfo RugratStateImpulse = AccessTools.Field(typeof(EnemyValuableThrower), "stateImpulse");
    internal static readonly FieldInfo RigDisableFollowPos = AccessTools.Field(typeof(EnemyRigidbody), "disableFollowPositionTimer");
    internal static readonly FieldInfo RigDisableFollowRot = AccessTools.Field(typeof(EnemyRigidbody), "disableFollowRotationTimer");
    internal static readonly FieldInfo HurtColliderDeathPit = AccessTools.Field(typeof(HurtCollider), "deathPit");
    internal static readonly FieldInfo EnemyDisableChaseTimer = AccessTools.Field(typeof(Enemy), "DisableChaseTimer");
    internal static readonly FieldInfo VisionDisableTimer = AccessTools.Field(typeof(EnemyVision), "DisableTimer");

    /// <summary>
    /// Returns a new list holding the Verify label of each handle that is null, in the order
    /// checked here. An empty list means every listed handle resolved. The method only reads the
    /// handles, so repeated calls give the same result, and it does not throw for a missing member.
    /// </summary>
    internal static List<string> Verify()
    {
        // The local function v captures this list and appends to it. A new list is created on each
        // call, so callers may keep or change what they receive.
        var missing = new List<string>();
        // Each call pairs a handle with its label by hand. The label is only text for the report
        // and is never used for lookup. A wrong label misnames a failure without changing which
        // member was looked up, so when adding a handle, its lookup string and this label must be
        // kept in step.
        v(PlayerDisabled, "PlayerAvatar.isDisabled");
        v(EnemyDead, "EnemyHealth.dead");
        v(EnemyDeadImpulse, "EnemyHealth.deadImpulse");
        v(EnemyBody, "Enemy.Rigidbody");
        v(EnemyTarget, "Enemy.TargetPlayerAvatar");
        v(ParentSpawned, "EnemyParent.Spawned");
        v(LoopSourceCreate, "Sound.LoopSourceCreate");
        v(LoopSourceSet, "Sound.LoopSourceSet");
        v(BatteryDrain, "ItemBattery.DrainContinuous");
        v(BatteryCanTransfer, "ItemBattery.CanTransferChargeTo");
        v(ItemInstanceName, "ItemAttributes.instanceName");
        v(ValuablePriceSet, "ValuableObject.dollarValueSet");
        v(ValuableOriginalPrice, "ValuableObject.dollarValueOriginal");
        v(ValuableCurrentPrice, "ValuableObject.dollarValueCurrent");
        v(PlayerHitPoints, "PlayerHealth.health");
        v(ItemBlockExtraction, "ItemAttributes.blockExtraction");
        v(GrenadeArm, "ItemGrenade.TickStart");
        v(GrenadeDetonate, "ItemGrenade.TickEnd");
        v(ParentEnemy, "EnemyParent.Enemy");
        v(EnemyGroundSensor, "Enemy.Grounded");
        v(EnemyNavigation, "Enemy.NavMeshAgent");
        v(NavigationAgent, "EnemyNavMeshAgent.Agent");
        v(RigBody, "EnemyRigidbody.rb");
        v(RigFootOffset, "EnemyRigidbody.yOffset");
        v(EnemyFeetOnGround, "EnemyGrounded.grounded");
        v(PlayerOnObject, "PlayerCollisionGrounded.onPhysObject");
        v(PlayerTumbling, "PlayerAvatar.isTumbling");
        v(PlayerSprinting, "PlayerAvatar.isSprinting");
        v(PlayerMoving, "PlayerAvatar.isMoving");
        v(PlayerCrouching, "PlayerAvatar.isCrouching");
        v(PlayerCrawling, "PlayerAvatar.isCrawling");
        v(AvatarGrounded, "PlayerAvatar.isGrounded");
        v(ActiveFlames, "SemiZuperFlames.flamesActive");
        v(PropLightOff, "PropLight.turnedOff");
        v(PlayerDead, "PlayerAvatar.deadSet");
        v(AvatarTumble, "PlayerAvatar.tumble");
        v(TumbleBody, "PlayerTumble.rb");
        v(PonySeesPlayer, "EnemySnatcher.PlayerVisible");
        // PonyOnCeiling holds the property getter from PropertyGetter, so its label names the
        // property rather than a field.
        v(PonyOnCeiling, "EnemySnatcher.CeilingAttached");
        v(PonyTongueOrigin, "EnemySnatcher.TongueOriginTransform");
        v(PonyTellPlayer, "EnemySnatcher.SetStateTongueAttackTellPlayer");
        v(PonyTellProp, "EnemySnatcher.SetStateTongueAttackTellPhysObject");
        v(HurtScan, "HurtCollider.ColliderCheck");
        v(HurtCanHit, "HurtCollider.CanHit");
        v(EnemyParentSpawn, "EnemyParent.Spawn");
        v(SpinnySelect, "EnemySpinny.GetAndSyncRandomRotation");
        v(SpinnyInterruptExplosion, "EnemySpinny.InterruptExplosion");
        v(SpinnyEffectDone, "EnemySpinny.effectDone");
        v(SpinnyJinglePlayed, "EnemySpinny.jinglePlayed");
        v(SpinnyMoneyPending, "EnemySpinny.moneyToBeSpawned");
        v(RugratUpdateState, "EnemyValuableThrower.UpdateState");
        v(RugratValuable, "EnemyValuableThrower.valuableTarget");
        v(ObjectImpact, "PhysGrabObject.impactDetector");
        v(EnemyObjectHurtDisabled, "EnemyHealth.objectHurtDisableTimer");
        v(ShadowSlapTime, "EnemyShadow.slapStartTimeNetwork");
        v(HiddenTarget, "EnemyHidden.playerTarget");
        v(HiddenRotation, "EnemyHidden.rotationTarget");
        v(HiddenState, "EnemyHidden.UpdateState");
        v(HiddenTargetRpc, "EnemyHidden.UpdatePlayerTargetRPC");
        v(ShadowStuckTarget, "EnemyShadow.stuckAttackTarget");
        v(ShadowStuckAttacking, "EnemyShadow.isStuckAttacking");
        v(ShadowState, "EnemyShadow.UpdateState");
        v(ShadowTarget, "EnemyShadow.UpdatePlayerTarget");
        v(GnomeDestinations, "EnemyGnomeDirector.destinations");
        v(GnomeDirectorIndex, "EnemyGnome.directorIndex");
        v(GnomeSetupSingle, "EnemyGnomeDirector.SetupSingle");
        v(NavigationSpeed, "EnemyNavMeshAgent.DefaultSpeed");
        v(NavigationAcceleration, "EnemyNavMeshAgent.DefaultAcceleration");
        v(OoglyGrabbed, "EnemyOogly.grabbedPlayer");
        v(OoglyStateTimerMax, "EnemyOogly.stateTimerMax");
        v(OoglyStateStart, "EnemyOogly.stateStart");
        v(OoglyAttacksRemaining, "EnemyOogly.attacksRemaining");
        v(OoglyWrestleOutOfRangeTimer, "EnemyOogly.wrestleOutOfRangeTimer");
        v(OoglyWrestleLosTimer, "EnemyOogly.wrestleLineOfSightLostTimer");
        v(OoglyWrestle, "EnemyOogly.StateWrestlePlayer");
        v(OoglyWrestlePhysics, "EnemyOogly.WrestlePlayerPhysics");
        v(OoglySetTarget, "EnemyOogly.SetTarget");
        v(InvestigatePosition, "EnemyStateInvestigate.onInvestigateTriggeredPosition");
        v(InvestigatePathOnly, "EnemyStateInvestigate.onInvestigateTriggeredPathfindOnly");
        v(HeartGasOwner, "EnemyHeartHuggerGasChecker.enemyHeartHugger");
        v(HeartGasVelocity, "EnemyHeartHuggerGasChecker.velocity");
        v(HeartGasSize, "EnemyHeartHuggerGasChecker.scaleTarget");
        v(HeartGasLifetime, "EnemyHeartHuggerGasChecker.lifeTimeMax");
        v(HeartGuiderOwner, "EnemyHeartHuggerGasGuider.enemyHeartHugger");
        v(HeartGuiderPlayer, "EnemyHeartHuggerGasGuider.player");
        v(HeartPlayers, "EnemyHeartHugger.playersInGas");
        v(HeartStateTimer, "EnemyHeartHugger.stateTimer");
        v(HeartLookActive, "EnemyHeartHugger.lookAtActiveTimer");
        v(PhysObjectDead, "PhysGrabObject.dead");
        v(HeadHeld, "EnemyHeadGrabber.headTarget");
        v(HeadHeldActive, "EnemyHeadGrabber.headTargetActive");
        v(VoiceAvatar, "PlayerVoiceChat.playerAvatar");
        v(AvatarVisuals, "PlayerAvatar.playerAvatarVisuals");
        v(AvatarDeathHead, "PlayerAvatar.playerDeathHead");
        v(AvatarGrabber, "PlayerAvatar.physGrabber");
        v(GrabberObject, "PhysGrabber.grabbedPhysGrabObject");
        v(ObjectInCart, "PhysGrabObjectImpactDetector.inCart");
        v(CartInside, "PhysGrabCart.inCart");
        v(HingeBroken, "PhysGrabHinge.broken");
        v(HingeDead, "PhysGrabHinge.dead");
        v(HingeClosed, "PhysGrabHinge.closed");
        v(HingeJoint, "PhysGrabHinge.joint");
        v(HingeCloseDisableTimer, "PhysGrabHinge.closeDisableTimer");
        v(HingeOpenImpulse, "PhysGrabHinge.OpenImpulse");
        v(ExtractionState, "ExtractionPoint.currentState");
        v(RoomInExtraction, "RoomVolumeCheck.inExtractionPoint");
        v(RoomInTruck, "RoomVolumeCheck.inTruck");
        v(LevelPointInStartRoom, "LevelPoint.inStartRoom");
        v(PlayerHealthMaterial, "PlayerHealth.healthMaterial");
        v(PlayerHealthGradient, "PlayerHealth.healthMaterialColor");
        // These checks no longer follow declaration order; the report lists names in the order of
        // these calls, not in the order of the fields above.
        v(RigWarpDisable, "EnemyRigidbody.warpDisableTimer");
        v(SlowWalkerState, "EnemySlowWalker.UpdateState");
        v(EnemyStunState, "Enemy.StateStunned");
        v(NavigationVelocity, "EnemyNavMeshAgent.AgentVelocity");
        v(GrenadeActive, "ItemGrenade.isActive");
        v(SpringLastRotation, "SpringQuaternion.lastRotation");
        v(SpringVelocity, "SpringQuaternion.springVelocity");
        // Only the MethodInfo is checked here. If it is null, the private delegate built from it
        // is null too, so this entry also covers the case where TriggerGrabReleaseShake does
        // nothing.
        v(RigGrabReleaseShake, "EnemyRigidbody.GrabReleaseShake");
        v(EnemyHealthCurrent, "EnemyHealth.healthCurrent");
        v(HeadGrabberUpdateState, "EnemyHeadGrabber.UpdateState");
        v(HeadGrabberRotationTarget, "EnemyHeadGrabber.horizontalRotationTarget");
        v(HeadGrabberDestination, "EnemyHeadGrabber.agentDestination");
        v(HeadGrabberAnimAnimator, "EnemyHeadGrabberAnim.animator");
        v(SpinnyUpdateState, "EnemySpinny.UpdateState");
        v(SpinnyTarget, "EnemySpinny.playerTarget");
        v(StunOverrideDisableTimer, "EnemyStateStunned.overrideDisableTimer");
        v(RigPhysGrabObject, "EnemyRigidbody.physGrabObject");
        v(EnemyValuableImpact, "EnemyValuable.impactDetector");
        v(TumblerTarget, "EnemyTumbler.targetPlayer");
        v(RoundAllExtractionsCompleted, "RoundDirector.allExtractionPointsCompleted");
        v(RoundExtractionPoints, "RoundDirector.extractionPointList");
        v(CeilingEyeStateTimer, "EnemyCeilingEye.stateTimer");
        v(CeilingEyeStateImpulse, "EnemyCeilingEye.stateImpulse");
        v(CeilingEyeUpdateState, "EnemyCeilingEye.UpdateState");
        v(CeilingEyeUpdatePosition, "EnemyCeilingEye.UpdatePositionRPC");
        v(CeilingEyeAnimAnimator, "EnemyCeilingEyeAnim.animator");
        v(RugratPlayerTarget, "EnemyValuableThrower.playerTarget");
        v(RugratStateTimer, "EnemyValuableThrower.stateTimer");
        v(RugratStateImpulse, "EnemyValuableThrower.stateImpulse");
        v(RigDisableFollowPos, "EnemyRigidbody.disableFollowPositionTimer");
        v(RigDisableFollowRot, "EnemyRigidbody.disableFollowRotationTimer");
        v(HurtColliderDeathPit, "HurtCollider.deathPit");
        v(EnemyDisableChaseTimer, "Enemy.DisableChaseTimer");
        v(VisionDisableTimer, "EnemyVision.DisableTimer");
        // The list is returned after all checks have run. The caller decides what to do with the
        // missing names; nothing in this method turns any feature off.
        return missing;

        // Takes object? so both FieldInfo and MethodInfo handles pass through one helper. A null
        // test is the whole check, so a handle that resolved to a member with the right name but
        // an unexpected type or signature still counts as present.
        void v(object? member, string name)
        {
            // A null handle is the only failure recorded, and entries are not merged; a label
            // listed twice would appear twice.
            if (member == null) missing.Add(name);
        }
    }

    /// <summary>
    /// Yields the field's bool value, or fallback when the handle is null, the owner is null, or
    /// the stored value is not a bool. For example, Get(PlayerDisabled, avatar) returns the
    /// avatar's flag; if isDisabled failed to resolve, it returns false, or true when called with
    /// fallback: true. Callers use this to choose which way a missing member should fail. The owner
    /// test compares as object, so it is a plain reference null check, not UnityEngine.Object's
    /// overloaded check for destroyed objects.
    /// </summary>
    internal static bool Get(FieldInfo? field, object? owner, bool fallback = false) =>
        field == null || owner == null || field.GetValue(owner) is not bool value ? fallback : value;

    /// <summary>
    /// Returns the field value cast with as, so a value of another type comes back as null. That
    /// result is the same as for a null handle, a null owner or a null stored value, and callers
    /// cannot tell these cases apart. The class constraint is what allows the as cast and the null
    /// result. For example, if the field holds a T it is returned unchanged; if it holds something
    /// else, the result is null.
    /// </summary>
    internal static T? Read<T>(FieldInfo? field, object? owner) where T : class =>
        field != null && owner != null ? field.GetValue(owner) as T : null;

    /// <summary>
    /// Takes object? so a value fetched through reflection can be passed without a cast first.
    /// Anything that is not a SpringQuaternion, including null, is ignored.
    /// </summary>
    internal static void SnapSpring(object? spring, Quaternion rotation)
    {
        if (spring is not SpringQuaternion value) return;
        // Writes the given rotation into lastRotation, and the next line zeroes springVelocity.
        // Each write is skipped on its own when its handle is null, so if one handle is missing,
        // only the other field changes.
        SpringLastRotation?.SetValue(value, rotation);
        SpringVelocity?.SetValue(value, Vector3.zero);
    }

    /// <summary>
    /// Calls GrabReleaseShake on rig through the delegate built in the static initializer. Nothing
    /// happens when rig is null or when the method was not found, so callers need no checks of
    /// their own.
    /// </summary>
    internal static void TriggerGrabReleaseShake(EnemyRigidbody? rig)
    {
        if (rig != null) RigGrabReleaseShakeCall?.Invoke(rig);
    }
}
