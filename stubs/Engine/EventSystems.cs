// Stand-in for the Unity engine (UnityEngine.EventSystems): event system, pointer data, raycast results.
namespace UnityEngine.EventSystems
{
    public abstract class UIBehaviour : MonoBehaviour { }

    public sealed class EventSystem : UIBehaviour
    {
        public static EventSystem current { get; set; }
        public bool sendNavigationEvents { get; set; } = true;
        public GameObject currentSelectedGameObject { get; private set; }

        /// <summary>
        /// Only stores the object; Unity also sends deselect and select events when the selection
        /// changes.
        /// </summary>
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        private void OnEnable() => current = this;
        private void OnDisable() { if (current == this) current = null; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    public class PointerEventData : BaseEventData
    {
        public enum InputButton { Left }
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public InputButton button { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject { get; set; }
    }

    public interface IEventSystemHandler { }

    public interface IPointerEnterHandler : IEventSystemHandler
    {
        void OnPointerEnter(PointerEventData eventData);
    }
}
