/*
 * Picks which roster id a mimic should look like: Peek normalises the roster and returns the id
 * under a cursor, and Advance moves that cursor on, wrapping at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lorrato.MutantEnemies.Core;

// Deterministically rotates mimic avatars through the current roster, dead first.
internal sealed class MimicAppearanceCycle
{
    private int[] _order = Array.Empty<int>();
    private bool[] _dead = Array.Empty<bool>();
    private int _cursor;

    internal int Peek(IReadOnlyList<int> ids, IReadOnlyList<bool> dead)
    {
        if (ids.Count != dead.Count) throw new ArgumentException("Player/death roster lengths differ.");
        // Zero ids are dropped and repeated ids keep their first occurrence. The stable sort then
        // puts dead rows first while keeping roster order within each group.
        var rows = ids.Select((id, index) => (Id: id, Dead: dead[index]))
            .Where(row => row.Id != 0).GroupBy(row => row.Id)
            .Select(group => group.First()).OrderBy(row => !row.Dead ? 1 : 0).ToArray();
        // Any change in membership, order or a single death flag restarts the rotation at index 0,
        // which is the first dead player if there is one.
        if (!_order.SequenceEqual(rows.Select(row => row.Id)) || !_dead.SequenceEqual(rows.Select(row => row.Dead)))
            { _order = rows.Select(row => row.Id).ToArray(); _dead = rows.Select(row => row.Dead).ToArray(); _cursor = 0; }
        // An empty roster yields 0.
        return _order.Length > 0 ? _order[_cursor % _order.Length] : 0;
    }

    internal void Advance() { if (_order.Length > 0) _cursor = (_cursor + 1) % _order.Length; }
}
