/*
 * Holds the state of one Dullahan head as mutable fields and has no behaviour of its own. Official
 * is true once Face is assigned, and Age gives the seconds elapsed on World.Now since Since.
 */
using System;
using System.Collections.Generic;
using Lorrato.MutantEnemies.Core;
using UnityEngine;

namespace Lorrato.MutantEnemies.Mutations
{
    internal sealed class DullahanHead
    {
        internal int Index, Shot;
        internal Transform Body, Jaw;
        internal Transform[] Eyes = new Transform[2];
        internal Renderer[] Face;
        internal Renderer[] EyeRenderers = new Renderer[2];
        internal LineRenderer Aim;
        internal DullahanHeadState State;
        internal double Since, WatchUntil;
        internal Vector3 From, Direction, Target, Rest, BounceFrom;
        internal Quaternion RestRotation, FromRotation, Glance = Quaternion.identity;
        internal float Stop, Speed, Travelled;
        internal bool Struck;
        internal PlayerAvatar Watching;
        /// <summary>
        /// Pushed is a set, so an id added twice is kept only once.
        /// </summary>
        internal readonly HashSet<int> Pushed = new HashSet<int>();
        internal Vector3 Last;
        internal bool Official => Face != null;
        internal float Age => (float)(World.Now - Since);
    }

}
