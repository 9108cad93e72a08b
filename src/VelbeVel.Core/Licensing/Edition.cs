namespace VelbeVel.Core.Licensing;

/// <summary>The edition an app runs as.</summary>
public enum Edition
{
    /// <summary>
    /// Free is the zero value, so a default Edition means the free edition.
    /// </summary>
    Free = 0,
    Business = 1,
}
