// Stand-in for the engine's C# API (Godot): materials (StandardMaterial3D, ShaderMaterial, ParticleProcessMaterial).
namespace Godot;

public partial class Material : Resource
{
    public int RenderPriority { get; set; }
}

public partial class ShaderMaterial : Material { }

// Defaults are the engine's.
public partial class BaseMaterial3D : Material
{
    public enum TransparencyEnum { Disabled, Alpha, AlphaScissor, AlphaHash, AlphaDepthPrePass }
    public enum ShadingModeEnum { Unshaded, PerPixel, PerVertex }
    public enum DiffuseModeEnum { Burley, Lambert, LambertWrap, Toon }
    public enum SpecularModeEnum { SchlickGgx, Toon, Disabled }
    public enum BlendModeEnum { Mix, Add, Sub, Mul, PremultAlpha }
    public enum CullModeEnum { Back, Front, Disabled }
    public enum BillboardModeEnum { Disabled, Enabled, FixedY, Particles }
    public enum EmissionOperatorEnum { Add, Multiply }

    /// <summary>
    /// These are only stored here; in Godot each setter passes its value to the material's shader,
    /// and modes such as Transparency or ShadingMode rebuild that shader.
    /// </summary>
    public TransparencyEnum Transparency { get; set; }
    public ShadingModeEnum ShadingMode { get; set; } = ShadingModeEnum.PerPixel;
    public DiffuseModeEnum DiffuseMode { get; set; }
    public SpecularModeEnum SpecularMode { get; set; }
    public BlendModeEnum BlendMode { get; set; }
    public CullModeEnum CullMode { get; set; }
    public BillboardModeEnum BillboardMode { get; set; }
    public bool VertexColorUseAsAlbedo { get; set; }
    public Color AlbedoColor { get; set; } = new(1, 1, 1);
    public Texture2D AlbedoTexture { get; set; }
    public float Roughness { get; set; } = 1;
    public bool EmissionEnabled { get; set; }
    public Color Emission { get; set; } = new(0, 0, 0);
    public float EmissionEnergyMultiplier { get; set; } = 1;
    public EmissionOperatorEnum EmissionOperator { get; set; }
    public Texture2D EmissionTexture { get; set; }
    public Vector3 Uv1Offset { get; set; }
}

public partial class StandardMaterial3D : BaseMaterial3D { }

public partial class ParticleProcessMaterial : Material
{
    public enum EmissionShapeEnum { Point, Sphere, SphereSurface, Box, Points, DirectedPoints, Ring }

    public EmissionShapeEnum EmissionShape { get; set; }
    public Vector3 EmissionBoxExtents { get; set; } = new(1, 1, 1);
    public Vector3 Direction { get; set; } = new(1, 0, 0);
    public float Spread { get; set; } = 45;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }
    public Vector3 Gravity { get; set; } = new(0, -9.8f, 0);
    public float ScaleMin { get; set; } = 1;
    public float ScaleMax { get; set; } = 1;
    public Texture2D ScaleCurve { get; set; }
    public Texture2D ColorRamp { get; set; }
}
