/*
 * Holds one star's position, size, color and alpha as plain floats.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal struct GalaxyStar
    {
        internal float X, Y, Z, Size, R, G, B, Alpha;
    }
}
