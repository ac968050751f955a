// Stand-in for the Unity engine: the UnityEngine.Rendering enums.
namespace UnityEngine.Rendering;

public enum ShadowCastingMode { Off, On }
public enum AmbientMode { Skybox = 0, Flat = 3 }
public enum DefaultReflectionMode { Skybox }
public enum ShaderPropertyType { Color, Vector, Float, Range, Texture }
public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
