// Replacement for Mirror: the network manager's prefab list and the network clock.
using System.Collections.Generic;
using UnityEngine;

namespace Mirror
{
    public class NetworkManager : MonoBehaviour
    {
        public static NetworkManager singleton;

        public List<GameObject> spawnPrefabs = new();

        public virtual void Awake() => singleton = this;
    }

    public static class NetworkTime
    {
        public static double time => Time.timeAsDouble;
    }
}
