// Stand-in for the Unity engine: animation clips, curves, gradients and a small Animator state machine.
using System.Collections.Generic;
using System.Text;

namespace UnityEngine;

public enum AnimatorControllerParameterType { Float = 1, Int = 3, Bool = 4, Trigger = 9 }
/// <summary>
/// Only AlwaysAnimate exists here, where Unity also has CullUpdateTransforms and CullCompletely.
/// The stub's Update never reads cullingMode.
/// </summary>
public enum AnimatorCullingMode { AlwaysAnimate }

/// <summary>A named event at a time in a clip.</summary>
public sealed class AnimationEvent
{
    public string functionName = "";
    public string stringParameter = "";
    public int intParameter;
    public float time;
}

/// <summary>A clip: its length, whether it loops, and its events. The pose data is not kept.</summary>
public sealed class AnimationClip : Object
{
    /// <summary>
    /// length and isLooping can be set here, and length starts at 1 second. Unity's AnimationClip
    /// derives both from the clip's data and exposes them read-only.
    /// </summary>
    public float length { get; set; } = 1f;
    public bool isLooping { get; set; }
    public AnimationEvent[] events { get; set; } = new AnimationEvent[0];
}

/// <summary>A declared parameter of a controller.</summary>
public sealed class AnimatorControllerParameter
{
    public string name = "";
    public AnimatorControllerParameterType type;
    public float defaultFloat;
    public int defaultInt;
    public bool defaultBool;
    public int nameHash => Animator.StringToHash(name);
}

/// <summary>A controller: its clips (each one a state of the same name, the first the entry state), its
/// declared parameters, and which state each trigger starts.</summary>
public class RuntimeAnimatorController : Object
{
    public AnimationClip[] animationClips { get; set; } = new AnimationClip[0];
    public AnimatorControllerParameter[] parameters { get; set; } = new AnimatorControllerParameter[0];
    public Dictionary<string, string> triggerStates { get; } = new();
}

public struct AnimatorClipInfo
{
    public AnimationClip clip { get; internal set; }
    public float weight { get; internal set; }
}

public struct AnimatorStateInfo
{
    public int fullPathHash { get; internal set; }
    public int shortNameHash { get; internal set; }
    public float normalizedTime { get; internal set; }
    public float length { get; internal set; }
    public float speed { get; internal set; }
    public float speedMultiplier { get; internal set; }
    public bool loop { get; internal set; }
    public bool IsName(string name) { int h = Animator.StringToHash(name); return h == fullPathHash || h == shortNameHash; }
}

/// <summary>Keeps parameters, speed and the state being played (with cross-fades); Update advances time,
/// fires triggers into their states and returns finished one-shot clips to the entry state.</summary>
public class Animator : Behaviour
{
    RuntimeAnimatorController m_ctrl;
    readonly Dictionary<int, float> m_values = new();
    readonly HashSet<int> m_triggers = new();
    AnimationClip m_cur, m_next;
    float m_curTime, m_nextTime, m_fade, m_fadeTime;

    public float speed { get; set; } = 1f;
    public bool applyRootMotion { get; set; }
    public bool fireEvents { get; set; } = true;
    public AnimatorCullingMode cullingMode { get; set; }
    public int layerCount => m_ctrl != null ? 1 : 0;

    public RuntimeAnimatorController runtimeAnimatorController { get => m_ctrl; set { m_ctrl = value; Rebind(); } }
    public AnimatorControllerParameter[] parameters => m_ctrl != null ? (AnimatorControllerParameter[])m_ctrl.parameters.Clone() : new AnimatorControllerParameter[0];

    /// <summary>Unity's name hash: the CRC-32 of the UTF-8 name.</summary>
    public static int StringToHash(string name)
    {
        uint crc = 0xFFFFFFFF;
        foreach (byte b in Encoding.UTF8.GetBytes(name ?? ""))
        {
            crc ^= b;
            for (int k = 0; k < 8; k++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320 : crc >> 1;
        }
        return (int)~crc;
    }

    AnimatorControllerParameter Param(int hash)
    {
        if (m_ctrl != null) foreach (var p in m_ctrl.parameters) if (p.nameHash == hash) return p;
        return null;
    }

    void SetValue(string name, float value)
    {
        int h = StringToHash(name);
        if (m_ctrl == null) return;
        if (Param(h) == null) { Debug.LogWarning($"Parameter '{name}' does not exist."); return; }
        m_values[h] = value;
    }

    float GetValue(string name) => m_values.TryGetValue(StringToHash(name), out float v) ? v : 0f;

    public void SetFloat(string name, float value) => SetValue(name, value);
    /// <summary>
    /// The integer is stored as a float, so values larger in size than 16777216 lose precision when
    /// read back through GetInteger. Unity keeps integer parameters exact.
    /// </summary>
    public void SetInteger(string name, int value) => SetValue(name, value);
    public void SetBool(string name, bool value) => SetValue(name, value ? 1f : 0f);
    public float GetFloat(string name) => GetValue(name);
    public int GetInteger(string name) => (int)GetValue(name);
    public bool GetBool(string name) => GetValue(name) != 0f;

    public void SetTrigger(string name)
    {
        int h = StringToHash(name);
        if (m_ctrl == null) return;
        if (Param(h) == null) { Debug.LogWarning($"Parameter '{name}' does not exist."); return; }
        m_triggers.Add(h);
    }

    /// <summary>Parameters back to their defaults, the entry state from its start.</summary>
    public void Rebind()
    {
        m_values.Clear();
        m_triggers.Clear();
        if (m_ctrl != null)
            foreach (var p in m_ctrl.parameters)
                m_values[p.nameHash] = p.type == AnimatorControllerParameterType.Float ? p.defaultFloat
                    : p.type == AnimatorControllerParameterType.Int ? p.defaultInt : p.defaultBool ? 1f : 0f;
        m_cur = m_ctrl != null && m_ctrl.animationClips.Length > 0 ? m_ctrl.animationClips[0] : null;
        m_next = null; m_curTime = 0f;
    }

    AnimationClip State(int hash)
    {
        if (m_ctrl != null)
            foreach (var c in m_ctrl.animationClips)
                if (c != null && (StringToHash(c.name) == hash || StringToHash("Base Layer." + c.name) == hash)) return c;
        return null;
    }

    public bool HasState(int layer, int stateID) => layer == 0 && State(stateID) != null;
    public float GetLayerWeight(int layerIndex) => layerIndex == 0 ? 1f : 0f;
    public bool IsInTransition(int layerIndex) => layerIndex == 0 && m_next != null;

    public void Play(string stateName, int layer = -1, float normalizedTime = float.NegativeInfinity) => Play(StringToHash(stateName), layer, normalizedTime);
    public void Play(int stateNameHash, int layer = -1, float normalizedTime = float.NegativeInfinity)
    {
        AnimationClip c = State(stateNameHash);
        if (c == null) { Debug.LogWarning($"Animator.Play: state {stateNameHash} could not be found."); return; }
        m_cur = c; m_next = null;
        m_curTime = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime * c.length;
    }

    public void CrossFade(string stateName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
        => CrossFade(StringToHash(stateName), normalizedTransitionDuration, layer, normalizedTimeOffset);
    public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer = -1, float normalizedTimeOffset = float.NegativeInfinity)
    {
        AnimationClip c = State(stateHashName);
        if (c == null) { Debug.LogWarning($"Animator.CrossFade: state {stateHashName} could not be found."); return; }
        if (m_cur == null) { Play(stateHashName, layer, normalizedTimeOffset); return; }
        m_next = c;
        m_nextTime = float.IsNegativeInfinity(normalizedTimeOffset) ? 0f : normalizedTimeOffset * c.length;
        m_fadeTime = Mathf.Max(0f, normalizedTransitionDuration) * (m_cur != null ? m_cur.length : 1f);
        m_fade = 0f;
        if (m_fadeTime <= 0f) Finish();
    }

    void Finish() { m_cur = m_next; m_curTime = m_nextTime; m_next = null; }

    /// <summary>The player loop's animation step: every enabled Animator on an active object advances.</summary>
    internal static void StepAll(float deltaTime)
    {
        foreach (Animator a in FindObjectsOfType<Animator>()) if (a.enabled) a.Update(deltaTime);
    }

    /// <summary>Advances the animator by deltaTime seconds (times speed).</summary>
    public void Update(float deltaTime)
    {
        if (m_ctrl == null) return;
        float dt = deltaTime * speed;
        // Only triggers named in triggerStates are ever consumed, at most one per Update, in
        // dictionary order. Any other trigger stays set until Rebind. Unity instead consumes a
        // trigger when a transition that uses it fires.
        foreach (var kv in m_ctrl.triggerStates)
        {
            int h = StringToHash(kv.Key);
            if (!m_triggers.Remove(h)) continue;
            Play(kv.Value, 0, 0f);
            break;
        }
        m_curTime += dt;
        if (m_next != null)
        {
            m_nextTime += dt;
            m_fade += dt;
            if (m_fade >= m_fadeTime) Finish();
        }
        // A finished non-looping state drops back to the entry clip at time 0, with no transition.
        // Unity keeps such a state on its last frame unless a transition leaves it.
        if (m_next == null && m_cur != null && !m_cur.isLooping && m_curTime >= m_cur.length && m_ctrl.animationClips.Length > 0 && m_cur != m_ctrl.animationClips[0])
        {
            m_cur = m_ctrl.animationClips[0];
            m_curTime = 0f;
        }
    }

    static AnimatorStateInfo Info(AnimationClip c, float time) => c == null ? default : new AnimatorStateInfo
    {
        fullPathHash = StringToHash("Base Layer." + c.name), shortNameHash = StringToHash(c.name),
        normalizedTime = c.length > 0f ? time / c.length : 0f, length = c.length, speed = 1f, speedMultiplier = 1f, loop = c.isLooping
    };

    public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(m_cur, m_curTime) : default;
    public AnimatorStateInfo GetNextAnimatorStateInfo(int layerIndex) => layerIndex == 0 ? Info(m_next, m_nextTime) : default;

    float Weight => m_next == null || m_fadeTime <= 0f ? 0f : Mathf.Clamp01(m_fade / m_fadeTime);

    public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        => layerIndex == 0 && m_cur != null ? new[] { new AnimatorClipInfo { clip = m_cur, weight = 1f - Weight } } : new AnimatorClipInfo[0];
    public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex)
        => layerIndex == 0 && m_next != null ? new[] { new AnimatorClipInfo { clip = m_next, weight = Weight } } : new AnimatorClipInfo[0];
}

public struct Keyframe
{
    public float time, value;
    public Keyframe(float time, float value) { this.time = time; this.value = value; }
}

/// <summary>A curve through keys.</summary>
public sealed class AnimationCurve
{
    /// <summary>
    /// keys is a plain field that holds the caller's own array, so later edits to that array show
    /// through. Unity's keys property hands out a copy, which must be assigned back after editing.
    /// </summary>
    public Keyframe[] keys;
    public AnimationCurve(params Keyframe[] keys) => this.keys = keys;
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
        => new(new Keyframe(timeStart, valueStart), new Keyframe(timeEnd, valueEnd));
}

public struct GradientColorKey
{
    public Color color;
    public float time;
    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

public struct GradientAlphaKey
{
    public float alpha, time;
    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

/// <summary>Colour and alpha keys over 0..1.</summary>
public sealed class Gradient
{
    public GradientColorKey[] colorKeys = new GradientColorKey[0];
    public GradientAlphaKey[] alphaKeys = new GradientAlphaKey[0];
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
}
