// Stand-in for the Unity engine (UnityEngine): frame time, advanced by StandInEngine.PlayFrame.
namespace UnityEngine
{
    public static class Time
    {
        internal static float m_Time, m_DeltaTime, m_FixedTime;
        static float s_UnscaledTime, s_UnscaledDeltaTime, s_Realtime;
        static int s_FrameCount;

        public static float time => inFixedTimeStep ? m_FixedTime : m_Time;
        public static double timeAsDouble => time;
        public static float deltaTime => inFixedTimeStep ? fixedDeltaTime : m_DeltaTime;
        public static float unscaledTime => s_UnscaledTime;
        public static double unscaledTimeAsDouble => s_UnscaledTime;
        public static float unscaledDeltaTime => s_UnscaledDeltaTime;
        public static float fixedTime => m_FixedTime;
        public static double fixedTimeAsDouble => m_FixedTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;
        /// <summary>
        /// Counts the summed frame steps given to BeginFrame, not wall-clock time as in Unity.
        /// </summary>
        public static float realtimeSinceStartup => s_Realtime;
        public static int frameCount => s_FrameCount;
        public static bool inFixedTimeStep { get; internal set; }

        internal static void BeginFrame(float dt)
        {
            s_FrameCount++;
            s_UnscaledDeltaTime = dt;
            s_UnscaledTime += dt;
            s_Realtime += dt;
            // Takes the step as given, unlike Unity, which scales it by timeScale and caps it at
            // maximumDeltaTime.
            m_DeltaTime = dt;
            m_Time += m_DeltaTime;
        }

        // The clock of one process never goes back, so keepClock leaves it running across a reset of the scene.
        internal static void Reset(bool keepClock = false)
        {
            m_DeltaTime = s_UnscaledDeltaTime = 0f;
            if (!keepClock) { m_Time = m_FixedTime = s_UnscaledTime = s_Realtime = 0f; s_FrameCount = 0; }
            fixedDeltaTime = 0.02f;
            inFixedTimeStep = false;
        }
    }
}
