namespace BroadcastMonitor.Core;

/// <summary>Product editions selected by the installer entitlements.</summary>
public enum ProductEdition
{
    /// <summary>
    /// Free is the default value.
    /// </summary>
    Free,
    Express,
    Professional,
    Syrono
}
