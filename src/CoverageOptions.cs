namespace BoneWinter;

/// <summary>
/// Settings of one snow generation, read by SnowCoverage while it builds; the defaults are the ones
/// its comments use.
/// </summary>
sealed class CoverageOptions
{
    /// <summary>Steepest slope, in degrees from horizontal, that still keeps snow.</summary>
    public float Angle = 60;
    /// <summary>Snow depth in world units (metres).</summary>
    public float Thickness = .05f;
    /// <summary>Milliseconds of generation work per frame.</summary>
    public float FrameBudget = 4;
    /// <summary>Keeps places under roofs bare.</summary>
    public bool PreventShelteredSnow = true;
    /// <summary>Metres above a surface below which geometry is not a roof.</summary>
    public float Clearance = .5f;
    /// <summary>Metres above a surface within which a roof still shelters it.</summary>
    public float RoofRange = 30;
    /// <summary>Metres over which snow thins out toward sheltered places; 0 gives a hard edge.</summary>
    public float Feather = .5f;
    /// <summary>Closes the open borders of snow with skirts down to the surface.</summary>
    public bool EdgeSkirts = true;
    /// <summary>Finest edge length, in metres, used where shelter edges are traced.</summary>
    public float Resolution = .5f;
    /// <summary>Scale of the surface noise, 0 (smooth) to 1.</summary>
    public float Roughness = .5f;
    /// <summary>Colliders count as roofs too.</summary>
    public bool UseColliders;
}
