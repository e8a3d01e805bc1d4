// Stand-in for the game: the player pawn and the parts it is built from.
using System;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

namespace YAPYAP
{
    public class Pawn : NetworkBehaviour
    {
        public static Pawn LocalInstance { get; private set; }

        [SerializeField] private float eyeHeight = 1.6f;

        public string PlayerId { get; set; }
        public string PlayerName { get; set; }
        public bool IsDead { get; set; }
        public bool IsExtracted { get; set; }
        public bool IsPolymorphed { get; set; }
        public int InputLock { get; set; }
        public Transform PolymorphFollower { get; set; }
        public PawnBlackboard Blackboard { get; } = new PawnBlackboard();
        public Vector3 AimDirection => Blackboard.AimDirection;
        public Vector3 LookOrigin => transform.position + transform.up * eyeHeight;

        private Rigidbody body;
        private PawnInventory inventory;
        private PawnHurtbox hurtbox;
        private PawnPropInteractions propInteractions;
        private PawnGrabInteractions grabInteractions;
        private PawnVoice voice;
        private InputProvider inputProvider;
        private PawnControllerStateMachine controllerStateMachine;

        public Rigidbody Rigidbody => Part(ref body);
        public PawnInventory Inventory => Part(ref inventory);
        public PawnHurtbox Hurtbox => Part(ref hurtbox);
        public PawnPropInteractions PropInteractions => Part(ref propInteractions);
        public PawnGrabInteractions GrabInteractions => Part(ref grabInteractions);
        public PawnVoice Voice => Part(ref voice);
        public InputProvider InputProvider => Part(ref inputProvider);
        public PawnControllerStateMachine ControllerStateMachine => Part(ref controllerStateMachine);

        private T Part<T>(ref T part) where T : Component
        {
            if (part == null) part = GetComponent<T>();
            return part;
        }

        public override void OnStartLocalPlayer() { LocalInstance = this; }

        private void OnDestroy() { if (LocalInstance == this) LocalInstance = null; }

        // A polymorphed pawn is carried along with what it has become.
        private void FixedUpdate() { if (IsPolymorphed && PolymorphFollower != null) SvTeleport(PolymorphFollower.position, false, false); }

        public void SvTeleport(Vector3 position, bool keepVelocity, bool keepAngularVelocity)
        {
            transform.position = position;
            if (Rigidbody == null) return;
            Rigidbody.position = position;
            if (!keepVelocity) Rigidbody.linearVelocity = Vector3.zero;
            if (!keepAngularVelocity) Rigidbody.angularVelocity = Vector3.zero;
        }
    }

    public class PawnBlackboard
    {
        public Vector3 AimDirection;
        public bool IsGrounded;
        public int IsHidingLocks;
        public float Stamina = 100f;
        public float MaxStamina = 100f;
    }

    public class PawnPropInteractions : NetworkBehaviour
    {
        private NetworkPuppetProp currentLeftHandNetworkProp;
        private NetworkPuppetProp currentRightHandNetworkProp;

        public NetworkPuppetProp CurrentLeftHandNetworkProp => currentLeftHandNetworkProp;
        public NetworkPuppetProp CurrentRightHandNetworkProp => currentRightHandNetworkProp;
        public NetworkPuppetProp NetworkCurrentLeftHandNetworkProp { get => currentLeftHandNetworkProp; set => currentLeftHandNetworkProp = value; }
        public NetworkPuppetProp NetworkCurrentRightHandNetworkProp { get => currentRightHandNetworkProp; set => currentRightHandNetworkProp = value; }
    }

    public class PawnGrabInteractions : NetworkBehaviour
    {
        public Rigidbody GrabbedRb { get; set; }
    }

    public class PawnVoice : NetworkBehaviour
    {
        public event Action<string> OnVoicePartial;

        public void ReceivePartial(string text) { OnVoicePartial?.Invoke(text); }
    }

    public class PawnControllerStateMachine : MonoBehaviour
    {
        public ControllerStateMoveJump MoveJumpState { get; } = new ControllerStateMoveJump();
        public ControllerGroundingComponent GroundingComponent => MoveJumpState.GroundingComponent;

        private void Start() { MoveJumpState.Initialize(GetComponent<Pawn>()); }

        private void FixedUpdate()
        {
            if (MoveJumpState.Pawn == null) return;
            MoveJumpState.FixedUpdateState();
            MoveJumpState.Pawn.Blackboard.IsGrounded = GroundingComponent.IsGrounded;
        }

        public CapsuleCollider GetActiveCapsuleCollider() => GetComponent<CapsuleCollider>();

        public Vector3 GetActiveCapsuleOrigin()
        {
            CapsuleCollider capsule = GetActiveCapsuleCollider();
            return capsule != null ? capsule.transform.TransformPoint(capsule.center) : transform.position;
        }

        public Vector3 GetCapsuleBottomPoint()
        {
            CapsuleCollider capsule = GetActiveCapsuleCollider();
            return capsule != null ? capsule.transform.TransformPoint(capsule.center + Vector3.down * (capsule.height * 0.5f)) : transform.position;
        }
    }

    public class PawnCamera : MonoBehaviour
    {
        [SerializeField] private Transform cameraFollowTarget;
        [SerializeField] private Transform camTransform;
        [SerializeField] private Transform lookRootYaw;
        [SerializeField] private bool firstPerson = true;
        [SerializeField] private float followSmoothTime = 0.05f;
        private Vector3 positionVelocity;
        private Pawn pawn;

        public bool IsFirstPerson { get; private set; }

        private void Start()
        {
            pawn = GetComponent<Pawn>();
            RefreshViewModeState();
        }

        public void RefreshViewModeState() { IsFirstPerson = firstPerson && (pawn == null || !pawn.IsPolymorphed); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTargets(Quaternion lookRotation)
        {
            if (lookRootYaw != null) lookRootYaw.rotation = Quaternion.Euler(0f, lookRotation.eulerAngles.y, 0f);
            if (camTransform != null) camTransform.rotation = lookRotation;
        }

        private void LateUpdate()
        {
            if (pawn == null || !pawn.isLocalPlayer) return;
            Vector3 aim = pawn.Blackboard.AimDirection;
            if (aim != Vector3.zero) UpdateTargets(Quaternion.LookRotation(aim));
            if (cameraFollowTarget != null && camTransform != null)
                cameraFollowTarget.position = Vector3.SmoothDamp(cameraFollowTarget.position, camTransform.position, ref positionVelocity, followSmoothTime);
        }
    }

    public class PawnMaterial : MonoBehaviour
    {
        public bool IsVisible { get; set; } = true;
        public Renderer[] Renderers { get; private set; }

        private void Awake() { Renderers = GetComponentsInChildren<Renderer>(true); }
    }

    public class PawnView : MonoBehaviour
    {
        [SerializeField] private Behaviour grounderFBBIK;

        public PawnMaterial PawnMaterial { get; private set; }
        public RootMotion.Dynamics.PuppetMaster PuppetMaster { get; private set; }
        public RootMotion.Dynamics.NetworkPuppetCustom NetworkPuppet { get; private set; }
        private Behaviour GrounderFBBIK => grounderFBBIK;

        private void Awake()
        {
            PawnMaterial = GetComponentInChildren<PawnMaterial>(true);
            PuppetMaster = GetComponentInChildren<RootMotion.Dynamics.PuppetMaster>(true);
            NetworkPuppet = GetComponentInChildren<RootMotion.Dynamics.NetworkPuppetCustom>(true);
        }
    }
}

namespace RootMotion.Dynamics
{
    public class PuppetMaster : MonoBehaviour
    {
        public class Muscle
        {
            public Rigidbody rigidbody;
            public Rigidbody additionalRigidbody;
        }

        public bool initiated;
        public Muscle[] muscles = new Muscle[0];
        public Transform targetRoot;
        private Vector3 readPosition;
        private Quaternion readRotation = Quaternion.identity;

        /// <summary>
        /// This stub moves only the target root, and moveToTarget only re-reads its pose; the
        /// muscle rigidbodies are never moved. PuppetMaster's Teleport also brings the puppet's
        /// muscles to the new position.
        /// </summary>
        public void Teleport(Vector3 position, Quaternion rotation, bool moveToTarget)
        {
            if (targetRoot == null) return;
            targetRoot.SetPositionAndRotation(position, rotation);
            if (moveToTarget) Read();
        }

        private void Read()
        {
            if (targetRoot == null) return;
            readPosition = targetRoot.position;
            readRotation = targetRoot.rotation;
        }
    }
}
