// Stand-in for the game: the UI manager, score popups, the player's health bar and the inventory bar.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace YAPYAP
{
    public class UIManager : MonoBehaviour
    {
        public static UIManager Instance { get; private set; }

        public UIGame uiGame;

        private void Awake()
        {
            Instance = this;
            if (uiGame == null) uiGame = GetComponentInChildren<UIGame>(true);
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }

        public void OnInputModeChanged(InputMode mode)
        {
            if (EventSystem.current != null) EventSystem.current.sendNavigationEvents = mode == InputMode.Gamepad || mode == InputMode.ControllerSteamDeck;
        }
    }

    public class UIGame : MonoBehaviour
    {
        public UIPopUp uiPopUp;

        private void Awake() { if (uiPopUp == null) uiPopUp = GetComponentInChildren<UIPopUp>(true); }
    }

    public class UIPopUp : MonoBehaviour
    {
        private int shownPoints;
        private Vector3 shownAt;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SpawnPopUpPoints(int points, Vector3 position)
        {
            shownPoints = points;
            shownAt = position;
        }
    }

    public class UIPlayer : MonoBehaviour
    {
        [SerializeField] private Image hpBarFill;

        private void Update()
        {
            PawnHurtbox hurtbox = Pawn.LocalInstance != null ? Pawn.LocalInstance.Hurtbox : null;
            if (hpBarFill != null && hurtbox != null && hurtbox.MaxHealth > 0) hpBarFill.fillAmount = (float)hurtbox.Health / hurtbox.MaxHealth;
        }
    }

    public class UIInventory : MonoBehaviour
    {
        [SerializeField] private UIInventorySlot[] inventorySlots = new UIInventorySlot[0];
        private PawnInventory _playerInventory;

        private void Awake()
        {
            for (int i = 0; i < inventorySlots.Length; i++) inventorySlots[i].Initialize(i, this);
        }

        private void Update()
        {
            if (_playerInventory == null && Pawn.LocalInstance != null) _playerInventory = Pawn.LocalInstance.Inventory;
            RefreshInventoryDisplay();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void RefreshInventoryDisplay()
        {
            if (_playerInventory == null) return;
            for (int i = 0; i < inventorySlots.Length; i++)
            {
                if (i < _playerInventory.Items.Count) inventorySlots[i].SetItem(_playerInventory.Items[i]);
                else inventorySlots[i].ClearSlot();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsMouseOverUI()
        {
            RectTransform rect = transform as RectTransform;
            return rect != null && RectTransformUtility.RectangleContainsScreenPoint(rect, Input.mousePosition);
        }
    }

    public class UIInventorySlot : MonoBehaviour
    {
        public int SlotIndex { get; private set; }
        public InventoryItem CurrentItem { get; private set; }

        public void Initialize(int index, UIInventory inventory)
        {
            SlotIndex = index;
            ClearSlot();
        }

        public void SetItem(InventoryItem item) { CurrentItem = item; }

        public void ClearSlot() { CurrentItem = InventoryItem.Empty; }
    }
}
