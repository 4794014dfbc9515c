namespace TortaBex;

/// <summary>
/// Settings of one licensed product. Endpoint is a value in the code, not a setting: the real
/// service's address is unknown, so it names a host that never resolves and the product stays
/// unlicensed. Only keys listed in TrustedPublicKeys (key id to RSA public key PEM) verify a lease
/// or an offline activation; none is trusted by default.
/// </summary>
public sealed record AuthOptions
{
    public Uri Endpoint { get; init; } = new("https://licensing.invalid/");
    public string ProductKey { get; init; } = "";
    public string? EditionKey { get; init; }
    public Uri? CallbackUri { get; init; }
    public string? AppVersion { get; init; }
    public IReadOnlyDictionary<string, string> TrustedPublicKeys { get; init; } = new Dictionary<string, string>();
    public bool TestMode { get; init; }
}

public sealed class SoftwareAuthException : Exception
{
    public SoftwareAuthException(string code, string message) : base(message) => Code = code;

    public SoftwareAuthException(string code, string message, int status) : this(code, message) => Status = status;

    public string Code { get; }

    /// <summary>
    /// The HTTP status of a refused request; 0 when the client refused on its own.
    /// </summary>
    public int Status { get; }
}
