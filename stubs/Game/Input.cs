// Stand-in for the game: the input manager and the pawn's input provider, localisation, and the grimoire book.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;
using UnityEngine.InputSystem;

namespace YAPYAP
{
    public enum InputMode { KeyboardMouse, Gamepad, ControllerSteamDeck }

    public enum InputTarget { INTERACT, Sprint }

    public class InputManager : MonoBehaviour
    {
        [Serializable]
        public class InputIcon
        {
            public string path;
            public Sprite icon;
        }

        [SerializeField] private PlayerInput playerInput;
        [SerializeField] private List<InputIcon> inputDeviceIcons = new List<InputIcon>();
        private readonly List<object> inputFocusStack = new List<object>();

        public static InputManager Instance { get; private set; }
        public InputMode InputMode { get; set; }
        public bool HasFocus { get; set; } = true;
        public bool ToggleSprint { get; set; }
        public bool IsInputLocked => inputFocusStack.Count > 0;
        public InputAction UINavigateAction => Find("Navigate");
        public InputAction SubmitAction => Find("Submit");
        public InputAction CancelAction => Find("Cancel");
        public InputAction MoveAction => Find("Move");
        public InputAction GpMoveAction => Find("GpMove");

        private void Awake()
        {
            Instance = this;
            if (playerInput == null) playerInput = GetComponent<PlayerInput>();
            if (playerInput != null) playerInput.controlsChangedEvent.AddListener(OnControlsChanged);
        }

        private void OnControlsChanged(PlayerInput player)
        {
            InputMode = player.devices.Exists(device => device is Gamepad) ? InputMode.Gamepad : InputMode.KeyboardMouse;
            if (UIManager.Instance != null) UIManager.Instance.OnInputModeChanged(InputMode);
        }

        private InputAction Find(string name) => playerInput != null && playerInput.actions != null ? playerInput.actions.FindAction(name) : null;

        public InputAction GetActionByInputTarget(InputTarget target) => Find(target.ToString());

        public InputBinding GetDefaultBinding(InputAction action, InputMode mode)
        {
            string group = mode == InputMode.KeyboardMouse ? "Keyboard" : "Gamepad";
            foreach (InputBinding binding in action.bindings)
                if (binding.groups != null && binding.groups.Contains(group)) return binding;
            return action.bindings.Count > 0 ? action.bindings[0] : default;
        }

        public bool TryGetInputDisplay(InputBinding binding, InputAction action, out string text, out Sprite icon)
        {
            string path = binding.effectivePath;
            text = null;
            icon = null;
            if (string.IsNullOrEmpty(path)) return false;
            text = path.Substring(path.LastIndexOf('/') + 1);
            InputIcon entry = inputDeviceIcons.Find(i => i.path == path);
            if (entry != null) icon = entry.icon;
            return true;
        }

        public void AddToInputFocusStack(object owner) { if (!inputFocusStack.Contains(owner)) inputFocusStack.Add(owner); }
        public void RemoveFromInputFocusStack(object owner) { inputFocusStack.Remove(owner); }

        public void UpdateCursorState()
        {
            Cursor.lockState = IsInputLocked ? CursorLockMode.None : CursorLockMode.Locked;
            Cursor.visible = IsInputLocked;
        }
    }

    public class InputProvider : MonoBehaviour
    {
        private Vector3 _moveInput;
        private bool _sprintInput;

        public event Action<Vector3> OnMove;
        public Vector3 MoveInput => _moveInput;

        public bool GetSprintInput() => _sprintInput;
        public void ExternalSetSprintInput(bool sprint) { _sprintInput = sprint; }

        private void RaiseOnMove(Vector3 move) { OnMove?.Invoke(move); }

        private void Update()
        {
            InputManager manager = InputManager.Instance;
            if (manager == null || !manager.HasFocus || manager.IsInputLocked) return;
            InputAction move = manager.InputMode == InputMode.KeyboardMouse ? manager.MoveAction : manager.GpMoveAction;
            Vector2 value = move != null ? move.ReadValue<Vector2>() : Vector2.zero;
            Vector3 next = new Vector3(value.x, 0f, value.y);
            if (next != _moveInput) { _moveInput = next; RaiseOnMove(next); }
            InputAction sprint = manager.GetActionByInputTarget(InputTarget.Sprint);
            if (sprint == null) return;
            if (!manager.ToggleSprint) _sprintInput = sprint.IsPressed();
            else if (sprint.WasPressedThisFrame()) _sprintInput = !_sprintInput;
        }
    }

    public class LocalisationManager : MonoBehaviour
    {
        public Translator CurrentTranslator { get; private set; }
        public event Action<Translator> OnLanguageChanged;

        private void Awake() { Service.Register(this); }

        private void OnDestroy() { Service.Unregister(this); }

        public void SetTranslator(Translator translator)
        {
            CurrentTranslator = translator;
            OnLanguageChanged?.Invoke(translator);
        }
    }

    public class BookPageData : ScriptableObject
    {
        public string Title;
        public bool StartLocked;
        public NetworkPuppetWandProp AssociatedWand;
        public GameObject LeftPagePrefab;
        public GameObject RightPagePrefab;
    }

    public class BookPageRuntime
    {
        public BookPageRuntime(int id, BookPageData data)
        {
            Id = id;
            PageData = data;
        }

        public int Id { get; }
        public BookPageData PageData { get; }
    }

    public class BookController : NetworkBehaviour
    {
        [SerializeField] private List<BookPageData> _pageData = new List<BookPageData>();
        [SerializeField] private Transform leftPageRoot;
        [SerializeField] private Transform rightPageRoot;
        protected readonly List<BookPageRuntime> _allPages = new List<BookPageRuntime>();
        protected NetworkIdentity _currentIdentity;
        private int currentPage = -1;
        private GameObject currentLeftPageObj;
        private GameObject currentRightPageObj;
        private GameObject currentLeftBackPageObj;
        private GameObject currentRightBackPageObj;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(NetworkIdentity reader)
        {
            _currentIdentity = reader;
            _allPages.Clear();
            for (int i = 0; i < _pageData.Count; i++) if (_pageData[i] != null) _allPages.Add(new BookPageRuntime(_allPages.Count, _pageData[i]));
            OpenPage(0);
        }

        public void OpenPage(int id)
        {
            if (id < 0 || id >= _allPages.Count || id == currentPage) return;
            bool forward = id > currentPage;
            currentPage = id;
            if (forward) { SpawnRightBackPage(); SpawnLeftPage(); SpawnRightPage(); }
            else { SpawnLeftBackPage(); SpawnLeftPage(); SpawnRightPage(); }
        }

        private BookPageData Current => _allPages[currentPage].PageData;

        private GameObject Replace(GameObject old, GameObject prefab, Transform root)
        {
            if (old != null) Destroy(old);
            return prefab != null ? Instantiate(prefab, root != null ? root : transform) : null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnLeftPage() { currentLeftPageObj = Replace(currentLeftPageObj, Current.LeftPagePrefab, leftPageRoot); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnRightPage() { currentRightPageObj = Replace(currentRightPageObj, Current.RightPagePrefab, rightPageRoot); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnLeftBackPage() { currentLeftBackPageObj = Replace(currentLeftBackPageObj, Current.RightPagePrefab, leftPageRoot); }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SpawnRightBackPage() { currentRightBackPageObj = Replace(currentRightBackPageObj, Current.LeftPagePrefab, rightPageRoot); }
    }

    public class GrimoireController : BookController
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int CheckForWandPage()
        {
            Pawn pawn = _currentIdentity != null ? _currentIdentity.GetComponent<Pawn>() : null;
            NetworkPuppetProp held = pawn != null && pawn.PropInteractions != null ? pawn.PropInteractions.NetworkCurrentRightHandNetworkProp : null;
            if (held == null) return -1;
            string wand = held.name.Replace("(Clone)", "").Trim();
            foreach (BookPageRuntime page in _allPages)
                if (page.PageData.AssociatedWand != null && page.PageData.AssociatedWand.name == wand) return page.Id;
            return -1;
        }
    }
}
