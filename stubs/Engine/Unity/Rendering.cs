// Stand-in for UnityEngine.Rendering's enums (the engine is the host; written from the mod's callers only).
namespace UnityEngine.Rendering {
public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
public enum IndexFormat { UInt16, UInt32 }
public enum GraphicsDeviceType { Null, Direct3D11, Direct3D12, OpenGLCore, OpenGLES3, Vulkan, Metal }
}
