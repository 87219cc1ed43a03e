namespace PelneNix.Core;

public sealed class Business
{
    public long Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// Stored as entered; Rules.NormaliseAbn and FormatAbn deal with spaces when it is checked or
    /// shown.
    /// </summary>
    public string Abn { get; set; } = "";
    public string ContactName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Suburb { get; set; } = "";
    /// <summary>
    /// When not blank, State and Postcode must pass Validators' address rules.
    /// </summary>
    public string State { get; set; } = "";
    public string Postcode { get; set; } = "";
    public string LogoPath { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
}
