namespace Licensing.Serialization
{
    /// <summary>
    /// Properties are init-only, and as a record two requests with the same values compare equal.
    /// </summary>
    internal sealed record ActivationRequest
    {
        /// <summary>
        /// Every object initializer must set Action; any other property left out stays null.
        /// </summary>
        public required string Action { get; init; }
        public string? ProductKey { get; init; }
        public string? EditionKey { get; init; }
        public string? InstallationId { get; init; }
        public string? DeviceName { get; init; }
        public string? AppVersion { get; init; }
        /// <summary>
        /// Nullable, so an unset flag stays null rather than reading as false.
        /// </summary>
        public bool? ManageInstallations { get; init; }
        public string? CallbackUri { get; init; }
        public string? CallbackState { get; init; }
        public string? DeviceCode { get; init; }
        public string? InstallationKey { get; init; }
        public string? LinkCode { get; init; }
    }
}
