/*
 * Returns the first cell the predicate accepts, scanning in order, or null when none match or the
 * sequence is empty.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

#pragma warning disable

namespace Aoiti.Maps
{
    static class ProceduralMapGeneratorExtensions
    {
        public static Vector3Int? FirstOrDefaultNullable(
            this IEnumerable<Vector3Int> cells
            ,Func<Vector3Int, bool> predicate)
        {
            foreach (var cell in cells) 
                if (predicate(cell))
                    return cell;
            // Null rather than a zero vector, so a match at the origin stays distinguishable from
            // no match.
            return null;
        }
    }
}
