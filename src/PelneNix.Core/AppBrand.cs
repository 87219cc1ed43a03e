namespace PelneNix.Core;

/// <summary>The product's name and version as shown to people and sent with an activation.</summary>
public static class AppBrand
{
    /// <summary>
    /// Being const, the value is compiled into every referencing assembly.
    /// </summary>
    public const string Version = "1.0.0";
}
