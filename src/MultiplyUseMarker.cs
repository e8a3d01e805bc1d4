/*
 * An empty component whose presence on a game object is its only content.
 */
using HarmonyLib;
using Mirror;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

internal sealed class MultiplyUseMarker : MonoBehaviour
{
}
