// Stand-in for DunGen (Aegis Dungeon generator): src/ only imports the namespace; the generated dungeon is a plain holder of the renderers that CullFactory's stand-in culls.
using UnityEngine;

namespace DunGen
{
    /// <summary>
    /// Empty in this stub, unlike DunGen's Dungeon, which holds the generated tiles and their
    /// doorway connections.
    /// </summary>
    public class Dungeon : MonoBehaviour
    {
    }
}
