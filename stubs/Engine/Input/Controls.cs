// Stand-in for the Unity Input System (UnityEngine.InputSystem.Controls): axis, button, key, vector, stick and dpad controls holding a state set by the start or a test.
namespace UnityEngine.InputSystem.Controls
{
    public class AxisControl : InputControl<float>
    {
        float m_Value;

        public override float ReadValue() => m_Value;
        public virtual void SetValue(float value) { m_Value = value; }
    }

    public class ButtonControl : AxisControl
    {
        bool m_PressPending, m_ReleasePending;
        int m_PressFrame = -1, m_ReleaseFrame = -1;

        public ButtonControl() { layout = "Button"; }

        public bool isPressed => ReadValue() >= 0.5f;
        public bool wasPressedThisFrame => m_PressFrame == Time.frameCount;
        public bool wasReleasedThisFrame => m_ReleaseFrame == Time.frameCount;

        public override void SetValue(float value)
        {
            bool was = isPressed;
            base.SetValue(value);
            if (!was && isPressed) m_PressPending = true;
            if (was && !isPressed) m_ReleasePending = true;
        }

        public void Press() => SetValue(1f);
        public void Release() => SetValue(0f);

        internal void BeginFrame()
        {
            if (m_PressPending) m_PressFrame = Time.frameCount;
            if (m_ReleasePending) m_ReleaseFrame = Time.frameCount;
            m_PressPending = m_ReleasePending = false;
        }
    }

    public class KeyControl : ButtonControl
    {
        public KeyControl() { layout = "Key"; }
        public Key keyCode { get; internal set; }
    }

    public class Vector2Control : InputControl<Vector2>
    {
        public Vector2Control()
        {
            layout = "Vector2";
            x = AddChild("x", new AxisControl());
            y = AddChild("y", new AxisControl());
        }

        public AxisControl x { get; }
        public AxisControl y { get; }

        public override Vector2 ReadValue() => new Vector2(x.ReadValue(), y.ReadValue());
        public virtual void SetValue(Vector2 value)
        {
            x.SetValue(value.x);
            y.SetValue(value.y);
        }
    }

    public class StickControl : Vector2Control
    {
        /// <summary>
        /// Reads its axes raw, without the stick deadzone that Unity applies by default.
        /// </summary>
        public StickControl() { layout = "Stick"; }
    }

    public class DpadControl : Vector2Control
    {
        public DpadControl()
        {
            layout = "Dpad";
            up = AddChild("up", new ButtonControl());
            down = AddChild("down", new ButtonControl());
            left = AddChild("left", new ButtonControl());
            right = AddChild("right", new ButtonControl());
        }

        public ButtonControl up { get; }
        public ButtonControl down { get; }
        public ButtonControl left { get; }
        public ButtonControl right { get; }

        /// <summary>
        /// A diagonal reads (1, 1) here, where Unity normalizes it to about (0.71, 0.71).
        /// </summary>
        public override Vector2 ReadValue() => new Vector2(right.ReadValue() - left.ReadValue(), up.ReadValue() - down.ReadValue());
        public override void SetValue(Vector2 value)
        {
            right.SetValue(value.x > 0.5f ? 1f : 0f);
            left.SetValue(value.x < -0.5f ? 1f : 0f);
            up.SetValue(value.y > 0.5f ? 1f : 0f);
            down.SetValue(value.y < -0.5f ? 1f : 0f);
        }
    }
}
