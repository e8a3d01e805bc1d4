// Stand-in for the game: NPCs, their hurtbox, navigation agent and state machines, and the frog's reward drop.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.AI;

namespace YAPYAP
{
    public interface IPlayerControllableNpc { }

    public class NpcStateMachine : NetworkBehaviour { }

    public class NpcAIAgent : MonoBehaviour
    {
        private NavMeshAgent agent;

        public bool IsStopped { get; private set; }

        private NavMeshAgent Usable
        {
            get
            {
                if (agent == null) agent = GetComponent<NavMeshAgent>();
                return agent != null && agent.enabled && agent.isOnNavMesh ? agent : null;
            }
        }

        public void Stop() { IsStopped = true; if (Usable != null) Usable.isStopped = true; }
        public void Resume() { IsStopped = false; if (Usable != null) Usable.isStopped = false; }
        public void ResetPath() { if (Usable != null) Usable.ResetPath(); }
    }

    public class NpcHurtbox : NetworkBehaviour
    {
        [SerializeField] private int _maxHealth = 100;
        private int _health;

        public int Health => _health;
        public int Network_health { get => _health; set => _health = value; }

        private void Awake() { _health = _maxHealth; }

        public void TakeDamage(int damage) { _health = Mathf.Max(0, _health - Mathf.Max(0, damage)); }
    }

    public class NpcBehaviour : NetworkBehaviour
    {
        public int maxSpawnedAmount = 2;
        public int tier = 1;
        public float spawnWeight = 1f;
        public int powerLevel = 1;
        public NetworkIdentity npcHolderObjectToSpawn;
        public NpcStateMachine stateMachine;
        [SerializeField] private int npcKillScore = 10;
        [SerializeField] private bool countTowardsTasks = true;
        [SerializeField] private bool forceUprightOnNavigationDisabled = true;
        [SerializeField] private float baseWalkSpeed = 2f;
        [SerializeField] private float baseRunSpeed = 4f;
        [SerializeField] private float externalVelocityDecay = 8f;
        private Vector3 _externalVelocity;
        private bool isKilled;
        private float speed;
        private Rigidbody body;
        private NavMeshAgent agent;
        private NpcAIAgent aiAgent;

        public bool IsKilled => isKilled;
        public bool IsPolymorphed { get; set; }
        public bool CollisionHitThisFrame { get; set; }
        public float Networkspeed { get => speed; set => speed = value; }
        public float BaseWalkSpeed => baseWalkSpeed;
        public float BaseRunSpeed => baseRunSpeed;
        public Rigidbody Rigidbody => body != null ? body : body = GetComponent<Rigidbody>();
        public NavMeshAgent Agent => agent != null ? agent : agent = GetComponent<NavMeshAgent>();
        public NpcAIAgent AIAgent => aiAgent != null ? aiAgent : aiAgent = GetComponent<NpcAIAgent>();

        public bool IsKinematic
        {
            get => Rigidbody != null && Rigidbody.isKinematic;
            set { if (Rigidbody != null) Rigidbody.isKinematic = value; }
        }

        protected virtual void Awake() { if (stateMachine == null) stateMachine = GetComponentInChildren<NpcStateMachine>(); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnStartServer()
        {
            base.OnStartServer();
            isKilled = false;
            if (Agent != null) Agent.speed = baseWalkSpeed;
        }

        public void SetWalkRunSpeed(float walk, float run)
        {
            baseWalkSpeed = walk;
            baseRunSpeed = run;
            if (Agent != null) Agent.speed = walk;
        }

        public void PauseNavigation()
        {
            if (AIAgent != null) AIAgent.Stop();
            else if (Agent != null && Agent.enabled && Agent.isOnNavMesh) Agent.isStopped = true;
        }

        public void ResumeNavigation()
        {
            if (AIAgent != null) AIAgent.Resume();
            else if (Agent != null && Agent.enabled && Agent.isOnNavMesh) Agent.isStopped = false;
        }

        public void AddForce(Vector3 force) { _externalVelocity += force / (Rigidbody != null ? Rigidbody.mass : 1f); }

        public void OnHit(int damage, Vector3 direction, bool stagger, NetworkIdentity attacker)
        {
            if (isKilled || IsPolymorphed) return;
            CollisionHitThisFrame = stagger;
            AddForce(direction);
            NpcHurtbox hurtbox = GetComponent<NpcHurtbox>();
            if (hurtbox == null) return;
            hurtbox.TakeDamage(damage);
            if (hurtbox.Health <= 0) SvKill(false, attacker);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SvKill(bool despawn, NetworkIdentity killer)
        {
            if (isKilled) return;
            isKilled = true;
            PauseNavigation();
            if (stateMachine != null) stateMachine.enabled = false;
            GameManager game = GameManager.Instance;
            if (countTowardsTasks && npcKillScore > 0 && game != null)
            {
                game.ModifyRoundScore(npcKillScore);
                game.RpcOnScoreEvent(npcKillScore, netIdentity);
            }
            if (despawn) NetworkServer.Destroy(gameObject);
        }

        public void SvFallZoneDestroy() { SvKill(true, null); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Update()
        {
            NavMeshAgent navigation = Agent;
            if (navigation != null && navigation.enabled) Networkspeed = navigation.velocity.magnitude;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void LateUpdate() { CollisionHitThisFrame = false; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void FixedUpdate()
        {
            NavMeshAgent navigation = Agent;
            if (isKilled || navigation == null) return;
            if (_externalVelocity != Vector3.zero)
            {
                if (Rigidbody != null && !Rigidbody.isKinematic) Rigidbody.AddForce(_externalVelocity, ForceMode.VelocityChange);
                else if (navigation.enabled && navigation.isOnNavMesh) navigation.Warp(transform.position + _externalVelocity * Time.fixedDeltaTime);
                _externalVelocity = Vector3.MoveTowards(_externalVelocity, Vector3.zero, externalVelocityDecay * Time.fixedDeltaTime);
            }
            if (!navigation.enabled)
            {
                if (forceUprightOnNavigationDisabled && Rigidbody != null) Rigidbody.MoveRotation(Quaternion.Euler(0f, transform.eulerAngles.y, 0f));
                return;
            }
            if (!navigation.isOnNavMesh) navigation.Warp(transform.position);
        }
    }
}

namespace YAPYAP.Npc.Frog
{
    public class FrogStateMachine : NpcStateMachine
    {
        [Serializable]
        public class Reward
        {
            public NetworkIdentity item;
            public float weight = 1f;
        }

        [SerializeField] private Reward[] rewards = new Reward[0];
        [SerializeField] private Vector3 dropOffset = new Vector3(0f, 0.5f, 0.5f);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DropRewardItem()
        {
            if (!NetworkServer.active || rewards.Length == 0) return;
            float total = 0f;
            foreach (Reward entry in rewards) total += Mathf.Max(0f, entry.weight);
            float roll = UnityEngine.Random.value * total;
            Reward reward = rewards[rewards.Length - 1];
            foreach (Reward entry in rewards)
            {
                roll -= Mathf.Max(0f, entry.weight);
                if (roll <= 0f) { reward = entry; break; }
            }
            NetworkIdentity item = reward.item;
            if (item == null) return;
            GameManager.SpawnNetworkPrefab(item, transform.TransformPoint(dropOffset), transform.rotation, true);
        }
    }
}
