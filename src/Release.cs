/*
 * Declares the Mirror messages and small enums used by the release features. ReleasePlayerState
 * carries one pawn's class, paid amount, stamina and shield values. ReleaseRequest names a
 * merchant, a target, an action code and two integers. ReleaseEvent is a general event with a kind
 * code, two integers, three uint ids, a pose, a velocity, a double deadline and text.
 * UpgradeRequest and UpgradeState pair a merchant or pawn with a token, and the state reports hp,
 * speed and inventory levels with an open flag and result text.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Mirror;
using System;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.UI;
using YAPYAP;

namespace YAPYAPExpanded
{
    internal struct ReleasePlayerState : NetworkMessage
    {
        internal uint Pawn;
        internal int Class;
        internal int Paid;
        internal int Stamina;
        internal int ShieldLevel;
        internal float Shield;
    }

    internal struct ReleaseRequest : NetworkMessage
    {
        internal uint Merchant;
        internal uint Target;
        internal int Action;
        internal int Value;
        internal int Expected;
    }

    internal struct ReleaseEvent : NetworkMessage
    {
        internal int Kind;
        internal int A, B;
        internal uint Owner, Target, Other;
        internal Vector3 Position;
        internal Vector3 Velocity;
        internal Quaternion Rotation;
        internal double Until;
        internal string Text;
    }

    // ReleaseEvent.Kind values with a name; ReleaseNetwork.ReceiveEvent routes 4 to PortalSystem.
    internal static class ReleaseKind
    {
        internal const int PortalPair = 4;
    }

    // ReleaseRequest.Action values with a name; ReleaseNetwork routes 21 to PortalSystem.RequestPass.
    internal static class ReleaseAction
    {
        internal const int PortalPass = 21;
    }

    // 0 Vacuum, 1 Rift, 2 IgnisRain, 3 FishRain, 4 SlipperyYuk, 5 Orbit
    internal enum ExtraId
    {
        Vacuum,
        Rift,
        IgnisRain,
        FishRain,
        SlipperyYuk,
        Orbit
    }

    internal struct MerchantButtonPrompt
    {
        internal Sprite Icon;
        internal string Text;
    }

    /// <summary>
    /// None is member 0, so an unset or default class value reads as None.
    /// </summary>
    internal enum PlayerClass
    {
        None,
        Mage,
        Scout,
        Heavy,
        Scavenger
    }

    internal struct UpgradeRequest : NetworkMessage
    {
        internal uint Merchant;
        internal uint Token;
        internal int Kind;
        internal int Expected;
    }

    internal struct UpgradeState : NetworkMessage
    {
        internal uint Pawn;
        internal uint Token;
        internal int Hp;
        internal int Speed;
        internal int Inventory;
        internal bool Open;
        internal string Result;
    }
}
