using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using YAPYAP;

namespace YAPYAPExpanded;

// Destroys the managed standalone spell data together with the wand object.
internal sealed class ManagedWandState : MonoBehaviour
{
    internal readonly List<Object> Data = new List<Object>();

    /// <summary>
    /// The created SpellData objects are not parented to the wand, so they would outlive it unless
    /// destroyed here.
    /// </summary>
    private void OnDestroy()
    {
        foreach (Object data in Data)
        {
            if (data != null)
            {
                Destroy(data);
            }
        }
    }
}
