// Stand-in for the game: network prefab spawning, random entity spawners, NPC holders and NPC attack states.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public class YapNetworkManager : NetworkManager
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static NetworkIdentity SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, Vector3 scale, bool track)
        {
            if (prefab == null) return null;
            GameObject spawned = Instantiate(prefab.gameObject, position, rotation);
            spawned.transform.localScale = scale;
            spawned.SetActive(true);
            NetworkServer.Spawn(spawned);
            if (track) SpawnedObjectTracker.RegisterObject(spawned);
            return spawned.GetComponent<NetworkIdentity>();
        }
    }

    public class RandomEntitySpawnTableSO : ScriptableObject
    {
        public RandomEntitySpawner.SpawnEntity[] Entities = new RandomEntitySpawner.SpawnEntity[0];
    }

    public class RandomEntitySpawner : NetworkBehaviour
    {
        [Serializable]
        public class SpawnEntity
        {
            public GameObject prefab;
            public float chance;
        }

        [SerializeField] private RandomEntitySpawnTableSO spawnTable;
        [SerializeField] private SpawnEntity[] spawnEntities = new SpawnEntity[0];

        public override void OnStartServer()
        {
            base.OnStartServer();
            SpawnEntity[] entries = spawnTable != null ? spawnTable.Entities : spawnEntities;
            float total = 0f;
            foreach (SpawnEntity entry in entries) if (entry != null && entry.chance > 0f) total += entry.chance;
            float roll = UnityEngine.Random.value * total;
            foreach (SpawnEntity entry in entries)
            {
                if (entry == null || entry.chance <= 0f) continue;
                roll -= entry.chance;
                if (roll < 0f) { SpawnObject(entry); return; }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject SpawnObject(SpawnEntity entity)
        {
            if (entity.prefab == null) return null;
            GameObject spawned = Instantiate(entity.prefab, transform.position, transform.rotation);
            spawned.SetActive(true);
            if (spawned.GetComponent<NetworkIdentity>() != null) NetworkServer.Spawn(spawned);
            return spawned;
        }
    }

    public class UsEnemySpawner : NetworkBehaviour
    {
        [SerializeField] private NetworkIdentity usEnemyPrefab;

        public List<GameObject> SpawnUsEnemies(int count)
        {
            List<GameObject> spawned = new List<GameObject>();
            for (int i = 0; i < count; i++)
            {
                NetworkIdentity enemy = YapNetworkManager.SpawnNetworkPrefab(usEnemyPrefab, transform.position, transform.rotation, Vector3.one, true);
                if (enemy != null) spawned.Add(enemy.gameObject);
            }
            return spawned;
        }
    }

    public class StateNpcAttackComponent : MonoBehaviour
    {
        [SerializeField] private HitboxBase hitboxPrefab;
        private NpcBehaviour _npcBehaviour;

        private void Awake() { _npcBehaviour = GetComponentInParent<NpcBehaviour>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitboxBase SpawnHitbox()
        {
            if (hitboxPrefab == null || _npcBehaviour == null) return null;
            HitboxBase hitbox = Instantiate(hitboxPrefab, transform.position, transform.rotation);
            hitbox.Initialize(_npcBehaviour.netIdentity, null);
            return hitbox;
        }
    }

    public class StateNpcAttackOnTargetComponent : MonoBehaviour
    {
        [SerializeField] private HitboxBase hitboxPrefab;
        private NpcBehaviour _npcBehaviour;

        private void Awake() { _npcBehaviour = GetComponentInParent<NpcBehaviour>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public HitboxBase SpawnHitbox(Transform target)
        {
            if (hitboxPrefab == null || _npcBehaviour == null || target == null) return null;
            HitboxBase hitbox = Instantiate(hitboxPrefab, target.position, Quaternion.LookRotation(target.position - transform.position));
            hitbox.Initialize(_npcBehaviour.netIdentity, null);
            return hitbox;
        }
    }
}

namespace YAPYAP.Utilities
{
    public static class Utility
    {
        public static Bounds GetWorldBounds(Transform root)
        {
            Bounds bounds = new Bounds(root.position, Vector3.zero);
            bool found = false;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>())
            {
                if (found) bounds.Encapsulate(renderer.bounds);
                else { bounds = renderer.bounds; found = true; }
            }
            if (found) return bounds;
            foreach (Collider collider in root.GetComponentsInChildren<Collider>())
            {
                if (found) bounds.Encapsulate(collider.bounds);
                else { bounds = collider.bounds; found = true; }
            }
            return bounds;
        }
    }
}
