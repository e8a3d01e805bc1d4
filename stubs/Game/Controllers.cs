// Stand-in for the game: the pawn's movement controller, its move/jump state and components.
using System.Runtime.CompilerServices;
using UnityEngine;

namespace YAPYAP
{
    public abstract class ControllerState
    {
        public Pawn Pawn { get; private set; }

        public virtual void Initialize(Pawn pawn) { Pawn = pawn; }
        public virtual void FixedUpdateState() { }
    }

    public class ControllerStateMoveJump : ControllerState
    {
        public readonly ControllerGroundingComponent GroundingComponent = new ControllerGroundingComponent();
        public readonly ControllerRideHeightComponent RideHeightComponent = new ControllerRideHeightComponent();
        public readonly ControllerMovementComponent MovementComponent = new ControllerMovementComponent();
        public readonly ControllerJumpComponent JumpComponent = new ControllerJumpComponent();
        public readonly ControllerStaminaComponent StaminaComponent = new ControllerStaminaComponent();

        private BaseControllerComponent[] Components => new BaseControllerComponent[] { GroundingComponent, RideHeightComponent, MovementComponent, JumpComponent, StaminaComponent };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(Pawn pawn)
        {
            base.Initialize(pawn);
            foreach (BaseControllerComponent component in Components) component.Initialize(this);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateState()
        {
            foreach (BaseControllerComponent component in Components) component.FixedUpdateComponent();
            Rigidbody body = Pawn != null ? Pawn.Rigidbody : null;
            if (body != null) body.MoveRotation(Quaternion.Euler(0f, body.rotation.eulerAngles.y, 0f));
        }
    }

    public abstract class BaseControllerComponent
    {
        protected ControllerState State { get; private set; }
        protected Rigidbody Rigidbody => State != null && State.Pawn != null ? State.Pawn.Rigidbody : null;

        public virtual void Initialize(ControllerState state) { State = state; }
        public virtual void FixedUpdateComponent() { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyForce(Vector3 force) { if (Rigidbody != null) Rigidbody.AddForce(force, ForceMode.Force); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyForceAtPosition(Vector3 force, Vector3 position) { if (Rigidbody != null) Rigidbody.AddForceAtPosition(force, position, ForceMode.Force); }
    }

    public class ControllerGroundingComponent : BaseControllerComponent
    {
        public float groundCheckDistance = 2f;
        private Ray _groundRay;
        private RaycastHit _groundHit;
        private bool _didLastRayHit;
        private bool _isGrounded;
        private Vector3 _groundUp = Vector3.up;

        public bool IsGrounded => _isGrounded;
        public RaycastHit GroundHit => _groundHit;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool ComputeGroundHit()
        {
            if (Rigidbody == null) return false;
            _groundRay = new Ray(Rigidbody.position + Vector3.up * 0.5f, _groundRay.direction == Vector3.zero ? Vector3.down : _groundRay.direction);
            _didLastRayHit = Physics.Raycast(_groundRay, out _groundHit, groundCheckDistance, ~0, QueryTriggerInteraction.Ignore);
            return _didLastRayHit;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleGroundCheck()
        {
            _groundRay.direction = Vector3.down;
            bool hit = ComputeGroundHit();
            UpdateGroundState(hit, hit ? _groundHit.normal : Vector3.up);
        }

        private void UpdateGroundState(bool grounded, Vector3 up)
        {
            _isGrounded = grounded;
            _groundUp = up;
        }

        public void ForceUngrounded()
        {
            _isGrounded = false;
            _didLastRayHit = false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateComponent() { HandleGroundCheck(); }
    }

    public class ControllerRideHeightComponent : BaseControllerComponent
    {
        public float rideHeight = 1.5f;
        public float springStrength = 50f;
        public float springDamper = 5f;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void MaintainHeight(RaycastHit hit)
        {
            Vector3 velocity = Rigidbody.linearVelocity;
            float rayVelocity = Vector3.Dot(Vector3.down, velocity);
            float offset = hit.distance - rideHeight;
            float spring = offset * springStrength - rayVelocity * springDamper;
            ApplyForce(Vector3.down * spring);
            if (hit.point.y > Rigidbody.position.y) ApplyForce(-Physics.gravity);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateComponent()
        {
            ControllerStateMoveJump state = State as ControllerStateMoveJump;
            if (Rigidbody != null && state != null && state.GroundingComponent.IsGrounded) MaintainHeight(state.GroundingComponent.GroundHit);
        }
    }

    public class ControllerMovementComponent : BaseControllerComponent
    {
        public class Settings
        {
            public float walkSpeed = 4f;
            public float acceleration = 10f;
            public float leanFactor = 0.1f;
        }

        private Settings _settings = new Settings();
        private Vector3 _goalVel;
        private Vector3 _previousVelocity;
        private Vector3 _lastGroundedMoveInput;
        private Vector3 _targetDirection = Vector3.forward;
        private Vector3 _externalVelocity;

        public float AdditiveWalkSpeed { get; set; }
        public int RotationLock { get; set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private Vector3 AdjustInputToFaceCamera(Vector2 input)
        {
            Camera camera = CameraManager.Instance != null ? CameraManager.Instance.MainCamera : null;
            if (camera == null) return new Vector3(input.x, 0f, input.y);
            Vector3 forward = Vector3.ProjectOnPlane(camera.transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            return right * input.x + forward * input.y;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void HandleRotation(Vector3 direction)
        {
            if (RotationLock > 0) return;
            Vector3 flat = Vector3.ProjectOnPlane(direction, Vector3.up);
            if (flat.sqrMagnitude > 0.001f) Rigidbody.MoveRotation(Quaternion.LookRotation(flat, Vector3.up));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateComponent()
        {
            if (Rigidbody == null) return;
            InputProvider input = State.Pawn.InputProvider;
            Vector3 raw = input != null ? input.MoveInput : Vector3.zero;
            Vector3 move = AdjustInputToFaceCamera(new Vector2(raw.x, raw.z));
            if (move.sqrMagnitude > 0f) { _lastGroundedMoveInput = move; _targetDirection = move; }
            float speed = _settings.walkSpeed + AdditiveWalkSpeed;
            _goalVel = Vector3.MoveTowards(_goalVel, move * speed + _externalVelocity, _settings.acceleration * Time.fixedDeltaTime);
            Vector3 velocity = Rigidbody.linearVelocity;
            Vector3 change = Vector3.ProjectOnPlane(_goalVel - velocity, Vector3.up);
            _previousVelocity = velocity;
            ApplyForce(change * Rigidbody.mass / Time.fixedDeltaTime);
            HandleRotation(_targetDirection + Vector3.Cross(Vector3.up, change) * _settings.leanFactor);
        }
    }

    public class ControllerJumpComponent : BaseControllerComponent
    {
        public float jumpHeight = 1.2f;
        private Vector3 _gravitationalForce;
        private bool _jumpRequested;

        public void RequestJump() { _jumpRequested = true; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Initialize(ControllerState state)
        {
            base.Initialize(state);
            _gravitationalForce = Physics.gravity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void PerformJump()
        {
            float speed = Mathf.Sqrt(2f * jumpHeight * -Physics.gravity.y);
            Vector3 velocity = Rigidbody.linearVelocity;
            velocity.y = speed;
            Rigidbody.linearVelocity = velocity;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateComponent()
        {
            if (Rigidbody == null) return;
            if (_jumpRequested) { _jumpRequested = false; PerformJump(); }
            if (Rigidbody.linearVelocity.y < 0f) ApplyForce(_gravitationalForce * Rigidbody.mass);
        }
    }

    public class ControllerStaminaComponent : BaseControllerComponent
    {
        public class Settings
        {
            public float maxStamina = 100f;
            public float regenPerSecond = 20f;
        }

        private Settings _settings = new Settings();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void FixedUpdateComponent()
        {
            Pawn pawn = State != null ? State.Pawn : null;
            if (pawn == null || pawn.Blackboard == null) return;
            pawn.Blackboard.Stamina = Mathf.Min(pawn.Blackboard.MaxStamina, pawn.Blackboard.Stamina + _settings.regenPerSecond * Time.fixedDeltaTime);
        }
    }
}
