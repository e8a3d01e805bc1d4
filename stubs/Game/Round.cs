// Stand-in for the game: the game manager (gold, round, score, spawning), the dungeon, its NPC spawner and tasks.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using YAPYAP.Map;

namespace YAPYAP
{
    /// <summary>
    /// Singletons are set in Awake, and starting a round chains from GameManager to DungeonManager
    /// to the NPC spawner, while ending a round destroys the spawned NPCs. Gold is read from the
    /// save at server start and written only by SaveGame. The level config comes from the override
    /// or from rounds played, clamped to the array. On the server, every check interval one
    /// weighted NPC spawns if it fits the tier, type and active caps and the power budget. That
    /// budget is minPowerLevel plus rounds, clamped to maxPowerLevel, minus the power already
    /// spawned: min 2, rounds 3 and max 12 give 5, or 1 after spawning power 4.
    /// </summary>
    public class GameManager : NetworkBehaviour
    {
        private struct InterestEvent
        {
            public Vector3 position;
            public float radius;
            public double until;
            public uint sourceNetId;
        }

        private readonly List<InterestEvent> interestEvents = new List<InterestEvent>();

        public static GameManager Instance { get; private set; }
        public int Gold { get; private set; }
        public int RoundScore { get; private set; }
        public int RoundMaxScore { get; set; } = 1000;
        public bool RoundActive { get; private set; }
        public bool RoundPlaying { get; set; }
        public int TotalRoundsPlayed { get; private set; }
        public int QuotaSessionsCompleted { get; set; }

        private void Awake() { Instance = this; }

        public override void OnStartServer()
        {
            base.OnStartServer();
            if (Service.Get<SaveManager>(out SaveManager save) && save.TryGetInt("GAME.GOLD", out int gold)) Gold = gold;
        }

        public void ModifyGold(int amount) { Gold += amount; }

        public void SaveGame()
        {
            if (!Service.Get<SaveManager>(out SaveManager save)) return;
            save.SetInt("GAME.GOLD", Gold);
            save.WriteCurrent();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ModifyRoundScore(int addScore) { RoundScore += addScore; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcOnScoreEvent(int points, NetworkIdentity source) { OnScoreEvent(source != null ? source.transform.position : Vector3.zero, points); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RpcOnScoreEvent(int points, Vector3 position) { OnScoreEvent(position, points); }

        public void OnScoreEvent(Vector3 position, int points)
        {
            UIPopUp popUp = UIManager.Instance != null && UIManager.Instance.uiGame != null ? UIManager.Instance.uiGame.uiPopUp : null;
            if (popUp != null) popUp.SpawnPopUpPoints(points, position);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateInterestEvent(Vector3 position, float radius, float duration, uint sourceNetId)
        {
            interestEvents.RemoveAll(e => e.until <= NetworkTime.time);
            interestEvents.Add(new InterestEvent { position = position, radius = radius, until = NetworkTime.time + duration, sourceNetId = sourceNetId });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvStartRound()
        {
            RoundActive = true;
            RoundScore = 0;
            TotalRoundsPlayed++;
            if (DungeonManager.Instance != null) DungeonManager.Instance.SvStartRound();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvEndRound()
        {
            RoundActive = false;
            RoundPlaying = false;
            if (DungeonNpcSpawner.Instance != null) DungeonNpcSpawner.Instance.Cleanup();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvResetRoundState()
        {
            RoundActive = false;
            RoundPlaying = false;
            RoundScore = 0;
            interestEvents.Clear();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryGetNetworkPrefabFromAssetId(uint assetId, ref NetworkIdentity prefab)
        {
            if (NetworkManager.singleton == null) return false;
            foreach (GameObject candidate in NetworkManager.singleton.spawnPrefabs)
            {
                NetworkIdentity identity = candidate != null ? candidate.GetComponent<NetworkIdentity>() : null;
                if (identity != null && identity.assetId == assetId) { prefab = identity; return true; }
            }
            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, bool track)
        {
            return Spawn(prefab, position, rotation, prefab != null ? prefab.transform.localScale : Vector3.one, track);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static GameObject SpawnNetworkPrefab(NetworkIdentity prefab, Vector3 position, Quaternion rotation, Vector3 scale, bool track)
        {
            return Spawn(prefab, position, rotation, scale, track);
        }

        private static GameObject Spawn(NetworkIdentity prefab, Vector3 position, Quaternion rotation, Vector3 scale, bool track)
        {
            if (prefab == null || !NetworkServer.active) return null;
            NetworkIdentity spawned = YapNetworkManager.SpawnNetworkPrefab(prefab, position, rotation, scale, track);
            return spawned != null ? spawned.gameObject : null;
        }
    }

    public class DungeonManager : NetworkBehaviour
    {
        [Serializable]
        public class LevelConfig
        {
            public DungeonSet dungeonSet;
            public int maxActiveNpcs = 6;
            public int minPowerLevel = 2;
            public int maxPowerLevel = 12;
            public int maxNpcTier = 3;
        }

        [SerializeField] private LevelConfig[] levelConfigs = { new LevelConfig() };
        private bool levelOverride;
        private int levelOverrideValue = -1;

        public static DungeonManager Instance { get; private set; }
        public bool NetworklevelOverride { get => levelOverride; set => levelOverride = value; }
        public int NetworklevelOverrideValue { get => levelOverrideValue; set => levelOverrideValue = value; }

        public LevelConfig CurrentLevelConfig
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                if (levelConfigs == null || levelConfigs.Length == 0) return null;
                int level = levelOverride && levelOverrideValue >= 0 ? levelOverrideValue : GameManager.Instance != null ? GameManager.Instance.TotalRoundsPlayed : 0;
                return levelConfigs[Mathf.Clamp(level, 0, levelConfigs.Length - 1)];
            }
        }

        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvStartRound()
        {
            if (DungeonNpcSpawner.Instance != null) DungeonNpcSpawner.Instance.Initialize();
            if (GameManager.Instance != null) GameManager.Instance.RoundPlaying = true;
        }
    }

    public class DungeonNpcSpawner : NetworkBehaviour
    {
        private class SpawnInfo
        {
            public NpcBehaviour npc;
            public int count;
        }

        [SerializeField] private float spawnCheckInterval = 10f;
        [SerializeField] private NpcBehaviour[] npcs = new NpcBehaviour[0];
        [SerializeField] private Transform[] spawnPoints = new Transform[0];
        private readonly Dictionary<NpcBehaviour, NpcBehaviour> instanceToPrefab = new Dictionary<NpcBehaviour, NpcBehaviour>();
        private readonly Dictionary<NpcBehaviour, int> npcTypeCounts = new Dictionary<NpcBehaviour, int>();
        private int spawnedPowerLevel;
        private float nextSpawnCheck;
        private bool initialized;

        public static DungeonNpcSpawner Instance { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake() { Instance = this; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void OnDestroy() { if (Instance == this) Instance = null; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize()
        {
            initialized = true;
            nextSpawnCheck = Time.time + spawnCheckInterval;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Cleanup()
        {
            foreach (NpcBehaviour npc in instanceToPrefab.Keys) if (npc != null) NetworkServer.Destroy(npc.gameObject);
            instanceToPrefab.Clear();
            npcTypeCounts.Clear();
            spawnedPowerLevel = 0;
            initialized = false;
        }

        private void Update()
        {
            if (!NetworkServer.active || !initialized || Time.time < nextSpawnCheck) return;
            nextSpawnCheck = Time.time + spawnCheckInterval;
            TrySpawn();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private int GetCurrentPowerLevel()
        {
            DungeonManager.LevelConfig config = DungeonManager.Instance != null ? DungeonManager.Instance.CurrentLevelConfig : null;
            if (config == null) return 0;
            int rounds = GameManager.Instance != null ? GameManager.Instance.TotalRoundsPlayed : 0;
            return Mathf.Clamp(config.minPowerLevel + rounds, config.minPowerLevel, config.maxPowerLevel);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private List<SpawnInfo> GetPossibleNpcs()
        {
            List<SpawnInfo> result = new List<SpawnInfo>();
            DungeonManager.LevelConfig config = DungeonManager.Instance != null ? DungeonManager.Instance.CurrentLevelConfig : null;
            if (config == null || instanceToPrefab.Count >= config.maxActiveNpcs) return result;
            int budget = GetCurrentPowerLevel() - spawnedPowerLevel;
            foreach (NpcBehaviour prefab in npcs)
            {
                if (prefab == null || prefab.tier > config.maxNpcTier || prefab.powerLevel > budget) continue;
                npcTypeCounts.TryGetValue(prefab, out int count);
                if (count < prefab.maxSpawnedAmount) result.Add(new SpawnInfo { npc = prefab, count = 1 });
            }
            return result;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private SpawnInfo SelectNpc(List<SpawnInfo> options)
        {
            float total = 0f;
            foreach (SpawnInfo option in options) total += option.npc.spawnWeight;
            float roll = UnityEngine.Random.value * total;
            foreach (SpawnInfo option in options)
            {
                roll -= option.npc.spawnWeight;
                if (roll <= 0f) return option;
            }
            return options.Count > 0 ? options[options.Count - 1] : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private bool TrySpawn()
        {
            if (!initialized) return false;
            List<SpawnInfo> options = GetPossibleNpcs();
            if (options.Count == 0) return false;
            SpawnInfo selected = SelectNpc(options);
            if (selected == null) return false;
            for (int i = 0; i < selected.count; i++) SpawnNpc(selected.npc);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnNpc(NpcBehaviour prefab)
        {
            Transform point = spawnPoints.Length > 0 ? spawnPoints[UnityEngine.Random.Range(0, spawnPoints.Length)] : transform;
            GameObject instance = Instantiate(prefab.gameObject, point.position, point.rotation);
            instance.SetActive(true);
            NetworkServer.Spawn(instance);
            NpcBehaviour npc = instance.GetComponent<NpcBehaviour>();
            instanceToPrefab[npc] = prefab;
            npcTypeCounts.TryGetValue(prefab, out int count);
            npcTypeCounts[prefab] = count + 1;
            spawnedPowerLevel += prefab.powerLevel;
        }
    }

    public class DungeonTasks : NetworkBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ServerOnTaskCompleted(int reward)
        {
            if (GameManager.Instance != null) GameManager.Instance.ModifyRoundScore(reward);
        }
    }
}

namespace YAPYAP.Map
{
    public class DungeonSet : ScriptableObject { }
}

namespace YAPYAP.Map.Extraction
{
    public class ExtractionZone : MonoBehaviour { }
}
