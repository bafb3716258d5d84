namespace RALVALIA.Core.Setup;

/// <summary>
/// Setup's saved record of one machine's verdict: the tier it was put in, what the
/// user was shown, and the measured numbers behind it.
/// </summary>
public sealed record ModelTierRecord
{
    /// <summary>The app version that wrote this record.</summary>
    public string? AppVersion { get; set; }
    /// <summary>The standard model's measured speed; null when not recorded.</summary>
    public double? StandardBenchSpeed { get; set; }
    /// <summary>The light fallback model's measured speed; null when not recorded.</summary>
    public double? LightBenchSpeed { get; set; }
    /// <summary>The worker-thread count the machine had.</summary>
    public int Threads { get; set; }
    /// <summary>The tier the result put the machine in.</summary>
    public ModelTier Tier { get; set; }
    /// <summary>The warning the user was shown.</summary>
    public ModelTierWarning Warning { get; set; }
    /// <summary>The reasoning note shown with the warning.</summary>
    public string? Reason { get; set; }
    /// <summary>Whether the machine was stepped down at runtime.</summary>
    public bool RuntimeStepDown { get; set; }
    /// <summary>When this record was measured; null when not recorded.</summary>
    public DateTimeOffset? MeasuredAt { get; set; }
}
