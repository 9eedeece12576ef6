/*
 * Three room access states, from locked by progression to open, with explicit values.
 */
using UnityEngine;

namespace Landenia
{
    public enum RoomAccessState
    {
        LockedByProgression = 0,
        AvailableForRepair = 1,
        Open = 2
    }
}
