// Stand-in for the DunGen dungeon generator (not the real library): the Tile component only, no
// generation. A host builds a "generated" dungeon by adding Tile components to room objects (fixtures
// found with GetComponentInParent<Tile>() then count as inside the dungeon).
using UnityEngine;

namespace DunGen
{
    /// <summary>One room or corridor piece of a dungeon.</summary>
    public class Tile : MonoBehaviour { }
}
