/*
 * Defines how code reads and stores one saved credential.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace Licensing.Serialization;

internal interface ICredentialStore
{
    /// <summary>
    /// The result is nullable, so callers must handle having no saved credential.
    /// </summary>
    TortaBex.SavedCredential? GetSavedCredential();
    void SetSavedCredential(TortaBex.SavedCredential credential);
}
