// Stand-in for the game: prop states, prop save data, valuables, destroy rewards and spawn bookkeeping.
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    /// <summary>
    /// Keeps prop and valuable data with plain local logic: prop persistence stores and restores a
    /// valuable's value under the given key plus ".VALUE" through the SaveManager service. A
    /// destroy trigger adds its score once and shows a points popup. The tracker drops destroyed
    /// objects before adding each new one.
    /// </summary>
    public enum PropState { HoldingFree, Held, Gone, Destroyed }

    public static class PropPersistence
    {
        public static string FormatAssetId(uint assetId) => assetId.ToString(CultureInfo.InvariantCulture);

        public static bool TryParseAssetId(string text, out uint assetId) =>
            uint.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out assetId);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TrySerializeCustomPropData(string key, NetworkPuppetProp prop)
        {
            if (prop == null || !Service.Get(out SaveManager save)) return false;
            ValuableObject valuable = prop.GetComponent<ValuableObject>();
            if (valuable != null) save.SetInt(key + ".VALUE", valuable.Value);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryDeserializeCustomPropData(string key, NetworkPuppetProp prop)
        {
            if (prop == null || !Service.Get(out SaveManager save)) return false;
            ValuableObject valuable = prop.GetComponent<ValuableObject>();
            if (valuable != null && save.TryGetInt(key + ".VALUE", out int value)) valuable.SetValue(value);
            return true;
        }
    }

    public class ValuableObject : NetworkBehaviour
    {
        [SerializeField] private int value;
        private uint recentInteractorNetId;

        public int Value => value;
        public uint RecentInteractorNetId => recentInteractorNetId;

        public void SetValue(int newValue) { value = newValue; }

        public void SetAndPropagateRecentInteractor(uint netId)
        {
            foreach (ValuableObject valuable in GetComponentsInChildren<ValuableObject>(true)) valuable.recentInteractorNetId = netId;
        }
    }

    public class PropDestroyTriggerEvent : NetworkBehaviour
    {
        [SerializeField] private int addScore;
        private bool triggered;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TriggerEvent()
        {
            if (triggered) return;
            triggered = true;
            if (GameManager.Instance != null) GameManager.Instance.ModifyRoundScore(addScore);
            ClientOnEventTriggered();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void ClientOnEventTriggered()
        {
            UIPopUp popUp = UIManager.Instance != null && UIManager.Instance.uiGame != null ? UIManager.Instance.uiGame.uiPopUp : null;
            if (popUp != null) popUp.SpawnPopUpPoints(addScore, transform.position);
        }
    }

    public class ProjectileData : ScriptableObject
    {
        public float maxTravelDistance;
    }

    public class RigidbodyConfig : MonoBehaviour
    {
        public bool isPlatformRideable;
    }

    public static class SpawnedObjectTracker
    {
        private static readonly List<GameObject> objects = new List<GameObject>();

        public static void RegisterObject(GameObject spawned)
        {
            objects.RemoveAll(o => o == null);
            objects.Add(spawned);
        }
    }
}
