/*
 * Forwards each collision enter and stay callback on this object to the assigned Faultline's
 * ContactGround, and does nothing until Source is set.
 */
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations {
    /// <summary>Callbacks tell us which collider touched the floor.</summary>
    public sealed class FaultlineLandingSensor : MonoBehaviour {
        internal Faultline Source;
        private void OnCollisionEnter(Collision collision) { if (Source != null) Source.ContactGround(collision); }
        private void OnCollisionStay(Collision collision) { if (Source != null) Source.ContactGround(collision); }
    }
}
