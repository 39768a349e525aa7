// Stand-in for Unity's particles, animation, audio, logging, Application and KeyCode (UnityEngine): plain state holders.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum ParticleSystemStopAction { None, Disable, Destroy, Callback }
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemScalingMode { Hierarchy, Local, Shape }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5, Mesh = 6, Circle = 10, Edge = 12 }
    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }
    public enum ParticleSystemRenderMode { Billboard, Stretch, HorizontalBillboard, VerticalBillboard, Mesh, None }
    public enum ParticleSystemSubEmitterType { Birth, Collision, Death, Trigger, Manual }

    public class ParticleSystem : Component
    {
        // The modules are views onto this system's state, as in Unity (structs whose setters write through).
        internal float m_duration = 5f, m_simulationSpeed = 1f, m_shapeRadius = 1f, m_shapeAngle = 25f;
        internal MinMaxCurve m_startLifetime = 5f, m_startSpeed = 5f, m_startSize = 1f, m_startDelay = 0f, m_gravity = 0f, m_rateOverTime = 10f, m_rateOverDistance = 0f;
        internal bool m_loop = true, m_playOnAwake = true, m_prewarm, m_emissionEnabled = true, m_shapeEnabled = true, m_collisionEnabled, m_triggerEnabled;
        internal int m_maxParticles = 1000;
        internal Color m_startColor = Color.white;
        internal ParticleSystemStopAction m_stopAction;
        internal ParticleSystemSimulationSpace m_space;
        internal ParticleSystemShapeType m_shapeType = ParticleSystemShapeType.Cone;
        internal Vector3 m_shapeScale = Vector3.one;
        internal List<Burst> m_bursts = new();
        internal List<(ParticleSystem system, ParticleSystemSubEmitterType type)> m_subEmitters = new();
        // Systems start playing as if played on awake; Play/Stop switch them.
        bool m_playing = true, m_emitting = true;
        int m_count;

        public bool isPlaying => m_playing;
        public bool isEmitting => m_emitting;
        public bool isStopped => !m_playing;
        public int particleCount => m_count;
        public float time { get; set; }
        public MainModule main => new(this);
        public EmissionModule emission => new(this);
        public ShapeModule shape => new(this);
        public CollisionModule collision => new(this);
        public TriggerModule trigger => new(this);
        public SubEmittersModule subEmitters => new(this);

        public void Play() => Play(true);
        public void Play(bool withChildren)
        {
            m_playing = m_emitting = true; time = 0;
            if (withChildren) foreach (ParticleSystem p in Children()) p.Play(false);
        }
        public void Stop() => Stop(true);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior = ParticleSystemStopBehavior.StopEmitting)
        {
            m_emitting = false; m_playing = false;
            if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear) m_count = 0;
            if (withChildren) foreach (ParticleSystem p in Children()) p.Stop(false, stopBehavior);
            // The stop action runs as soon as Stop is called, even when particles are left alive,
            // and Callback does nothing here; Unity applies the action only once the system has
            // stopped and all its particles have died, and Callback sends OnParticleSystemStopped.
            if (m_stopAction == ParticleSystemStopAction.Destroy) Destroy(gameObject);
            else if (m_stopAction == ParticleSystemStopAction.Disable) gameObject.SetActive(false);
        }
        /// <summary>
        /// withChildren is ignored here, so child systems keep playing; Unity pauses the children
        /// too when it is true.
        /// </summary>
        public void Pause(bool withChildren = true) => m_playing = false;
        /// <summary>
        /// withChildren is ignored here and only this system's count is zeroed; Unity clears the
        /// children too when it is true.
        /// </summary>
        public void Clear(bool withChildren = true) => m_count = 0;
        public void Emit(int count) { m_count = Math.Min(m_maxParticles, m_count + count); }
        public bool IsAlive(bool withChildren = true) => m_playing || m_count > 0;
        /// <summary>
        /// Only the time value moves here and no particles are spawned or aged; Unity actually runs
        /// the simulation forward.
        /// </summary>
        public void Simulate(float t, bool withChildren = true, bool restart = true) => time = restart ? t : time + t;
        IEnumerable<ParticleSystem> Children() => GetComponentsInChildren<ParticleSystem>(true).Where(p => p != this);

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant, constantMin, constantMax, curveMultiplier;
            public MinMaxCurve(float constant) { mode = ParticleSystemCurveMode.Constant; this.constant = constantMin = constantMax = constant; curveMultiplier = 1; }
            public MinMaxCurve(float min, float max) { mode = ParticleSystemCurveMode.TwoConstants; constant = max; constantMin = min; constantMax = max; curveMultiplier = 1; }
            public float Evaluate(float t) => mode == ParticleSystemCurveMode.TwoConstants ? Mathf.Lerp(constantMin, constantMax, t) : constant;
            // Unity's *Multiplier properties: the constant, or the upper constant; setting scales the curve.
            internal float Multiplier => mode == ParticleSystemCurveMode.TwoConstants ? constantMax : constant;
            internal MinMaxCurve WithMultiplier(float value)
            {
                float m = Multiplier, k = m == 0 ? 0 : value / m;
                MinMaxCurve c = this;
                if (m == 0) { c.constant = c.constantMax = value; c.constantMin = mode == ParticleSystemCurveMode.TwoConstants ? 0 : value; }
                else { c.constant *= k; c.constantMin *= k; c.constantMax *= k; }
                return c;
            }
            public static implicit operator MinMaxCurve(float constant) => new(constant);
        }
        public struct MinMaxGradient
        {
            public Color color, colorMin, colorMax;
            public MinMaxGradient(Color color) { this.color = colorMin = colorMax = color; }
            public static implicit operator MinMaxGradient(Color color) => new(color);
        }
        public struct Burst
        {
            public float time, probability, repeatInterval;
            public int cycleCount;
            public MinMaxCurve count;
            public Burst(float time, short count) : this(time, (float)count) { }
            public Burst(float time, float count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
            public Burst(float time, MinMaxCurve count) { this.time = time; this.count = count; cycleCount = 1; repeatInterval = 0.01f; probability = 1; }
            public short minCount { get => (short)count.constantMin; set => count.constantMin = value; }
            public short maxCount { get => (short)count.constantMax; set => count.constantMax = value; }
        }
        public struct MainModule
        {
            readonly ParticleSystem s;
            internal MainModule(ParticleSystem s) { this.s = s; }
            public float duration { get => s.m_duration; set => s.m_duration = value; }
            public bool loop { get => s.m_loop; set => s.m_loop = value; }
            public bool playOnAwake { get => s.m_playOnAwake; set => s.m_playOnAwake = value; }
            public bool prewarm { get => s.m_prewarm; set => s.m_prewarm = value; }
            public MinMaxCurve startDelay { get => s.m_startDelay; set => s.m_startDelay = value; }
            public MinMaxCurve startLifetime { get => s.m_startLifetime; set => s.m_startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.m_startSpeed; set => s.m_startSpeed = value; }
            public float startSpeedMultiplier { get => s.m_startSpeed.Multiplier; set => s.m_startSpeed = s.m_startSpeed.WithMultiplier(value); }
            public MinMaxCurve startSize { get => s.m_startSize; set => s.m_startSize = value; }
            public float startSizeMultiplier { get => s.m_startSize.Multiplier; set => s.m_startSize = s.m_startSize.WithMultiplier(value); }
            public MinMaxCurve gravityModifier { get => s.m_gravity; set => s.m_gravity = value; }
            /// <summary>
            /// Only the single color is kept here, so colorMin and colorMax read back equal to it;
            /// Unity keeps the whole gradient.
            /// </summary>
            public MinMaxGradient startColor { get => s.m_startColor; set => s.m_startColor = value.color; }
            public float simulationSpeed { get => s.m_simulationSpeed; set => s.m_simulationSpeed = value; }
            public int maxParticles { get => s.m_maxParticles; set => s.m_maxParticles = value; }
            public ParticleSystemStopAction stopAction { get => s.m_stopAction; set => s.m_stopAction = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.m_space; set => s.m_space = value; }
        }
        public struct EmissionModule
        {
            readonly ParticleSystem s;
            internal EmissionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_emissionEnabled; set => s.m_emissionEnabled = value; }
            public MinMaxCurve rateOverTime { get => s.m_rateOverTime; set => s.m_rateOverTime = value; }
            public MinMaxCurve rateOverDistance { get => s.m_rateOverDistance; set => s.m_rateOverDistance = value; }
            public int burstCount { get => s.m_bursts.Count; set { while (s.m_bursts.Count > value) s.m_bursts.RemoveAt(s.m_bursts.Count - 1); while (s.m_bursts.Count < value) s.m_bursts.Add(default); } }
            public void SetBursts(Burst[] bursts) { s.m_bursts = bursts.ToList(); }
            public void SetBursts(Burst[] bursts, int size) { s.m_bursts = bursts.Take(size).ToList(); }
            public int GetBursts(Burst[] bursts) { int n = Math.Min(bursts.Length, s.m_bursts.Count); s.m_bursts.CopyTo(0, bursts, 0, n); return n; }
            public Burst GetBurst(int index) => s.m_bursts[index];
            public void SetBurst(int index, Burst burst) => s.m_bursts[index] = burst;
        }
        public struct ShapeModule
        {
            readonly ParticleSystem s;
            internal ShapeModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_shapeEnabled; set => s.m_shapeEnabled = value; }
            public ParticleSystemShapeType shapeType { get => s.m_shapeType; set => s.m_shapeType = value; }
            public float radius { get => s.m_shapeRadius; set => s.m_shapeRadius = value; }
            public float angle { get => s.m_shapeAngle; set => s.m_shapeAngle = value; }
            public Vector3 scale { get => s.m_shapeScale; set => s.m_shapeScale = value; }
        }
        public struct CollisionModule
        {
            readonly ParticleSystem s;
            internal CollisionModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_collisionEnabled; set => s.m_collisionEnabled = value; }
        }
        public struct TriggerModule
        {
            readonly ParticleSystem s;
            internal TriggerModule(ParticleSystem s) { this.s = s; }
            public bool enabled { get => s.m_triggerEnabled; set => s.m_triggerEnabled = value; }
        }
        public struct SubEmittersModule
        {
            readonly ParticleSystem s;
            internal SubEmittersModule(ParticleSystem s) { this.s = s; }
            /// <summary>
            /// This is a plain property of each new module copy, so a value set here is gone on the
            /// next subEmitters read; Unity's setter writes through to the system.
            /// </summary>
            public bool enabled { get; set; }
            public int subEmittersCount => s.m_subEmitters.Count;
            public ParticleSystem GetSubEmitterSystem(int index) => s.m_subEmitters[index].system;
            public ParticleSystemSubEmitterType GetSubEmitterType(int index) => s.m_subEmitters[index].type;
            public void AddSubEmitter(ParticleSystem system, ParticleSystemSubEmitterType type, ParticleSystemSubEmitterProperties properties) => s.m_subEmitters.Add((system, type));
            public void RemoveSubEmitter(int index) => s.m_subEmitters.RemoveAt(index);
        }
    }
    [Flags] public enum ParticleSystemSubEmitterProperties { InheritNothing = 0, InheritEverything = 31, InheritColor = 1, InheritSize = 2, InheritRotation = 4, InheritLifetime = 8, InheritDuration = 16 }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
        public Mesh mesh { get; set; }
        public Material trailMaterial { get; set; }
        public float lengthScale { get; set; } = 2f;
        public float velocityScale { get; set; }
        public float minParticleSize { get; set; }
        public float maxParticleSize { get; set; } = 0.5f;
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
        public AnimatorControllerParameterType type { get; set; }
        public float defaultFloat { get; set; }
        public int defaultInt { get; set; }
        public bool defaultBool { get; set; }
        public int nameHash => Animator.StringToHash(name);
    }

    public class RuntimeAnimatorController : Object { }
    public class Avatar : Object { public bool isHuman { get; set; } = true; }

    public class Animator : Behaviour
    {
        readonly Dictionary<int, object> m_values = new();
        readonly Dictionary<HumanBodyBones, Transform> m_bones = new();
        readonly List<AnimatorControllerParameter> m_parameters = new();
        public float speed { get; set; } = 1f;
        public bool applyRootMotion { get; set; }
        public AnimatorCullingMode cullingMode { get; set; }
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public Avatar avatar { get; set; }
        public bool isHuman => avatar != null ? avatar.isHuman : m_bones.Count > 0;
        public bool isInitialized => true;
        public int layerCount => 1;
        public bool hasRootMotion => applyRootMotion;
        public AnimatorControllerParameter[] parameters => m_parameters.ToArray();
        public int parameterCount => m_parameters.Count;
        // Host-side: declares a controller parameter or a humanoid bone (not Unity API).
        public void AddParameter(string name, AnimatorControllerParameterType type) => m_parameters.Add(new AnimatorControllerParameter { name = name, type = type });
        public void SetBoneTransform(HumanBodyBones bone, Transform t) => m_bones[bone] = t;
        public Transform GetBoneTransform(HumanBodyBones bone) => m_bones.TryGetValue(bone, out Transform t) ? t : null;

        public static int StringToHash(string name) { unchecked { int h = 23; foreach (char c in name ?? "") h = h * 31 + c; return h; } }
        /// <summary>
        /// A parameter that was never set gives the type's default here without any warning; Unity
        /// logs a warning for a parameter that does not exist.
        /// </summary>
        T Get<T>(int id) => m_values.TryGetValue(id, out object v) && v is T t ? t : default;
        public void SetBool(string name, bool value) => m_values[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => m_values[id] = value;
        public bool GetBool(string name) => Get<bool>(StringToHash(name));
        public bool GetBool(int id) => Get<bool>(id);
        public void SetFloat(string name, float value) => m_values[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => m_values[id] = value;
        public float GetFloat(string name) => Get<float>(StringToHash(name));
        public float GetFloat(int id) => Get<float>(id);
        public void SetInteger(string name, int value) => m_values[StringToHash(name)] = value;
        public void SetInteger(int id, int value) => m_values[id] = value;
        public int GetInteger(string name) => Get<int>(StringToHash(name));
        public int GetInteger(int id) => Get<int>(id);
        /// <summary>
        /// The trigger stays true until ResetTrigger is called, because nothing here consumes it;
        /// in Unity a transition that uses the trigger resets it.
        /// </summary>
        public void SetTrigger(string name) => m_values[StringToHash(name)] = true;
        public void SetTrigger(int id) => m_values[id] = true;
        public void ResetTrigger(string name) => m_values[StringToHash(name)] = false;
        public void ResetTrigger(int id) => m_values[id] = false;
        /// <summary>
        /// Play, CrossFade and Update are empty here, so the Animator never changes state; Unity
        /// switches or blends to the named state.
        /// </summary>
        public void Play(string stateName, int layer = -1, float normalizedTime = 0f) { }
        public void CrossFade(string stateName, float transitionDuration, int layer = -1, float normalizedTime = 0f) { }
        public void Update(float deltaTime) { }
        public void Rebind() => m_values.Clear();
    }

    public class AudioClip : Object
    {
        public float length { get; set; }
        public int samples { get; set; }
        public int channels { get; set; } = 1;
        public int frequency { get; set; } = 44100;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, length = (float)lengthSamples / frequency };
    }

    public class AudioSource : Behaviour
    {
        float m_playStart = float.NegativeInfinity;
        public AudioClip clip { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool mute { get; set; }
        public float spatialBlend { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float time { get; set; }
        public float panStereo { get; set; }
        public int priority { get; set; } = 128;
        public float dopplerLevel { get; set; } = 1f;
        public float spread { get; set; }
        public int playCount { get; private set; }
        public bool isPlaying => clip != null && isActiveAndEnabled && (loop ? !float.IsNegativeInfinity(m_playStart) : Time.time - m_playStart < clip.length / Math.Max(0.01f, Math.Abs(pitch)));
        void Awake() { if (playOnAwake && clip != null) Play(); }
        public void Play() { m_playStart = Time.time; playCount++; }
        /// <summary>
        /// The delay is ignored here and playback counts from the current Time.time; Unity starts
        /// the clip only after the delay.
        /// </summary>
        public void Play(ulong delay) => Play();
        public void PlayDelayed(float delay) => Play();
        public void PlayOneShot(AudioClip shot) => playCount++;
        public void PlayOneShot(AudioClip shot, float volumeScale) => playCount++;
        public void Stop() => m_playStart = float.NegativeInfinity;
        /// <summary>
        /// Pause works the same as Stop here, so isPlaying turns false and the start point is lost;
        /// Unity keeps the playback position so that UnPause can resume.
        /// </summary>
        public void Pause() => Stop();
    }

    public class AudioListener : Behaviour { public static float volume { get; set; } = 1f; }

    public enum LogType { Error, Assert, Warning, Log, Exception }

    public static class Debug
    {
        // Host-side hook: every message logged through Debug (not Unity API).
        public static event Action<LogType, string> Logged;
        static void Write(LogType type, object message)
        {
            string text = message?.ToString() ?? "Null";
            Logged?.Invoke(type, text);
            (type is LogType.Log ? Console.Out : Console.Error).WriteLine($"[Unity {type}] {text}");
        }
        public static void Log(object message) => Write(LogType.Log, message);
        /// <summary>
        /// The context object is dropped here; Unity uses it to link the message to that object in
        /// the Editor.
        /// </summary>
        public static void Log(object message, Object context) => Write(LogType.Log, message);
        public static void LogWarning(object message) => Write(LogType.Warning, message);
        public static void LogWarning(object message, Object context) => Write(LogType.Warning, message);
        public static void LogError(object message) => Write(LogType.Error, message);
        public static void LogError(object message, Object context) => Write(LogType.Error, message);
        public static void LogException(Exception exception) => Write(LogType.Exception, exception);
        public static void LogException(Exception exception, Object context) => Write(LogType.Exception, exception);
        public static void LogFormat(string format, params object[] args) => Write(LogType.Log, string.Format(format, args));
        public static void LogWarningFormat(string format, params object[] args) => Write(LogType.Warning, string.Format(format, args));
        public static void LogErrorFormat(string format, params object[] args) => Write(LogType.Error, string.Format(format, args));
        public static void Assert(bool condition) { if (!condition) Write(LogType.Assert, "Assertion failed"); }
        public static void Assert(bool condition, object message) { if (!condition) Write(LogType.Assert, message); }
        public static void DrawLine(Vector3 start, Vector3 end, Color color = default, float duration = 0f) { }
        public static void DrawRay(Vector3 start, Vector3 dir, Color color = default, float duration = 0f) { }
        public static bool isDebugBuild => true;
    }

    public enum RuntimePlatform { WindowsPlayer = 2, LinuxPlayer = 13, OSXPlayer = 1, WindowsEditor = 7 }

    public static class Application
    {
        public static string streamingAssetsPath { get; set; } = System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        public static string persistentDataPath { get; set; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "unity-persistent");
        public static string dataPath { get; set; } = AppContext.BaseDirectory;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isBatchMode => true;
        public static bool isFocused { get; set; } = true;
        public static string version { get; set; } = "0.0.0";
        public static string unityVersion => "6000.0.0";
        /// <summary>
        /// The platform is always LinuxPlayer here, whatever the host is; Unity reports the
        /// platform it is actually running on.
        /// </summary>
        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;
        public static int targetFrameRate { get; set; } = -1;
        public static event Action quitting;
        /// <summary>
        /// Only the quitting event is raised here and the process keeps running; Unity shuts the
        /// player down.
        /// </summary>
        public static void Quit() => quitting?.Invoke();
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        Delete = 127, KeypadEnter = 271, UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
    }
}
