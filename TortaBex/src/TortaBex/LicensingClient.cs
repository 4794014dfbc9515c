/*
 * Manages a product's license state from two sources: an online device link backed by signed
 * leases, and a permanent offline activation exchanged as files. Every public operation that reads
 * or changes the saved credential, the verified license or the pending link takes the single-slot
 * semaphore first. Online state flows from the link or check responses through
 * SaveTokenlessLicense, which verifies the data before anything is persisted. Offline state flows
 * from ExportOfflineRequestAsync to ImportOfflineActivationAsync and finally to
 * ExportOfflineReleaseAsync. Time checks use Now(), which never goes below the last trusted server
 * time or the persisted last-seen time.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using Licensing.Serialization;

namespace TortaBex;
public sealed class LicensingClient:IDisposable {
 /// <summary>
 /// The credential store is the only persistence. Every change to _saved in this class is paired
 /// with a SetSavedCredential call.
 /// </summary>
 readonly AuthOptions _options; readonly AuthServiceClient _http; readonly ICredentialStore _store; readonly TimeProvider _clock;
 /// <summary>
 /// _lastServerUtc plus the monotonic elapsed time since _lastServerTicks forms a lower bound for
 /// the current time. _offlineUntil is the moment the verified license stops allowing saves.
 /// </summary>
 SavedCredential _saved; LicenseInfo? _license; DateTimeOffset _offlineUntil; DateTimeOffset _lastServerUtc; long _lastServerTicks; LinkRequest? _pendingLink;
 /// <summary>
 /// Serialises access to the saved state. Network calls run inside it, except the token redemption
 /// in RedeemLinkAsync.
 /// </summary>
 readonly SemaphoreSlim _gate=new(1,1);
 public LicensingClient(AuthOptions options):this(options,null,null,TimeProvider.System) {}
 internal LicensingClient(AuthOptions options,HttpMessageHandler? handler,string? stateDirectory,TimeProvider clock,ICredentialStore? store=null) {
  // The endpoint must be an absolute HTTPS URI with no user info, query or fragment.
  if(!options.Endpoint.IsAbsoluteUri||options.Endpoint.Scheme!=Uri.UriSchemeHttps||options.Endpoint.UserInfo.Length!=0||options.Endpoint.Query.Length!=0||options.Endpoint.Fragment.Length!=0)throw new ArgumentException("InvalidEndpoint");
  if(string.IsNullOrWhiteSpace(options.ProductKey))throw new ArgumentException("MissingProductKey");
  // A callback URI is optional. When given, it must be absolute, must not use HTTP, HTTPS or one
  // reserved custom scheme, and must carry no query, fragment or user info.
  var cb=options.CallbackUri;if(cb is not null&&(!cb.IsAbsoluteUri||cb.Scheme==Uri.UriSchemeHttp||cb.Scheme==Uri.UriSchemeHttps||cb.Scheme=="djpauth"||cb.Query.Length!=0||cb.Fragment.Length!=0||cb.UserInfo.Length!=0))throw new ArgumentException("InvalidCallbackUri");
  // Copying the trusted keys means later edits to the caller's dictionary cannot change which
  // signing keys are accepted.
  _options=options with{TrustedPublicKeys=new Dictionary<string,string>(options.TrustedPublicKeys)};_clock=clock;_http=new(options.Endpoint,handler);_store=store??new FileCredentialStore(options,stateDirectory);
  // The trusted-time floor starts at the local clock until a server time is received.
  _saved=_store.GetSavedCredential();_store.SetSavedCredential(_saved);_lastServerUtc=clock.GetUtcNow();_lastServerTicks=clock.GetTimestamp();
  // A stored permanent activation takes precedence, and any online lease is then ignored.
  if(_saved.Offline?.Activation is not null){VerifyStoredOffline();return;}
  // A stored lease is accepted only if now falls in [IssuedAt-300, ExpiresAt). For example,
  // IssuedAt 1000 and ExpiresAt 4600 give seconds 700 through 4599. A verification failure simply
  // leaves the client unlicensed.
  if(_saved.Lease is not null&&_saved.AccessToken is not null){try{var p=LeaseVerifier.VerifyLease(_saved.Lease,_options,_saved.InstallationId);var t=Now();if(t.ToUnixTimeSeconds()>=p.IssuedAt-300&&t.ToUnixTimeSeconds()<p.ExpiresAt){_license=p.License;_offlineUntil=DateTimeOffset.FromUnixTimeSeconds(p.ExpiresAt);StoreLastSeen();}}catch(Exception e)when(e is SoftwareAuthException or CryptographicException or FormatException or JsonException){_license=null;}}}
 /// <summary>
 /// Null for permanent offline, or when there is no lease or no verified license.
 /// </summary>
 public LicenseInfo? License=>_license;public DateTimeOffset? OfflineValidUntil=>IsPermanentOffline||_saved.Lease is null||_license is null?null:_offlineUntil;
 public bool IsLinked=>_saved.AccessToken is not null||IsPermanentOffline;
 /// <summary>
 /// Permanent offline uses MinValue as "now", so only the license fields matter. Online use also
 /// requires now before both _offlineUntil and any license expiry. A rolled-back clock makes Now()
 /// MaxValue, which fails both comparisons.
 /// </summary>
 public bool CanSave{get{var n=IsPermanentOffline?DateTimeOffset.MinValue:Now();var l=_license;return l is{Valid:true,Status:"authorized"}&&n<_offlineUntil&&(l.ExpiresAt is null||n<l.ExpiresAt);}}
 /// <summary>
 /// Time left until the earlier of license expiry and _offlineUntil, never negative. For example,
 /// expiry 11:30, _offlineUntil 12:00 and now 11:00 give 30 minutes.
 /// </summary>
 public TimeSpan? AuthorizationRemaining=>CanSave?IsPermanentOffline?null:((_license?.ExpiresAt is{}expiry&&expiry<_offlineUntil?expiry:_offlineUntil)-Now()) is var left&&left>TimeSpan.Zero?left:TimeSpan.Zero:TimeSpan.Zero;
 /// <summary>
 /// Returns MaxValue as a rollback signal when the wall clock is more than five minutes behind
 /// LastSeenUtc. Otherwise it returns the latest of the wall clock, the server-time floor and
 /// LastSeenUtc. With LastSeenUtc at 10:00, a wall clock of 9:57 yields at least 10:00, while 9:54
 /// yields MaxValue.
 /// </summary>
 DateTimeOffset Now(){var n=_clock.GetUtcNow();if(_saved.LastSeenUtc is{}seen&&n<seen.AddMinutes(-5))return DateTimeOffset.MaxValue;var floor=_lastServerUtc+_clock.GetElapsedTime(_lastServerTicks);var current=n>floor?n:floor;return _saved.LastSeenUtc is{}last&&last>current?last:current;}
 /// <summary>
 /// Persists the trusted "now" so a later run can detect a backward clock. It throws instead of
 /// persisting the rollback signal.
 /// </summary>
 void StoreLastSeen(){if(IsPermanentOffline)return;var now=Now();if(now==DateTimeOffset.MaxValue)throw new SoftwareAuthException("ClockMovedBackward","The current UTC time is before the latest trusted server time. Investigation is required.",0);_saved=_saved with{LastSeenUtc=now};_store.SetSavedCredential(_saved);}
 public async Task<LinkRequest> StartLinkAsync(bool manageInstallations=true,CancellationToken cancellation=default){
  await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(IsPermanentOffline)throw new SoftwareAuthException("OfflineLicenseAlreadyInstalled","This product is already linked in permanent offline mode. Online device linking is not used.",0);
   // A callback state of 24 random bytes becomes 48 lowercase hex characters, and exists only when
   // a callback URI is configured.
   string? callbackState=_options.CallbackUri is null?null:Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24));
   // The response must point to HTTPS on the configured endpoint's authority, expire within 1 to
   // 600 seconds, poll every 5 to 60 seconds, and carry a 64-character device code. StartedAt is a
   // monotonic timestamp, and the new request replaces any earlier pending link.
   var r=await _http.SendAsync<LinkRequest>(new(){Action="linkStart",ProductKey=_options.ProductKey,EditionKey=_options.EditionKey,InstallationId=_saved.InstallationId,DeviceName=Environment.MachineName,AppVersion=_options.AppVersion,ManageInstallations=manageInstallations,CallbackUri=_options.CallbackUri?.OriginalString,CallbackState=callbackState},null,cancellation).ConfigureAwait(false);if(r.VerificationUri.Scheme!=Uri.UriSchemeHttps||r.VerificationUri.Authority!=_options.Endpoint.Authority||r.VerificationUri.UserInfo.Length!=0||r.ExpiresIn is <=0 or>600||r.Interval is<5 or>60||!Regex.IsMatch(r.DeviceCode,"^[A-Za-z0-9_-]{64}$"))throw new SoftwareAuthException("InvalidLinkResponse","The licensing service returned incomplete link information.",0);r.CallbackState=callbackState;r.StartedAt=_clock.GetTimestamp();_pendingLink=r;return r;
  }finally{_gate.Release();}
 }
 /// <summary>
 /// Hands the verification address to the operating system's default handler.
 /// </summary>
 public static void OpenBrowser(LinkRequest link)=>System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(link.VerificationUri.AbsoluteUri){UseShellExecute=true});
 /// <summary>
 /// Matches the callback's scheme, authority and path against the configured URI. The query must
 /// hold exactly two distinct parts: the bare word "code" and "state=" followed by the pending
 /// state, in either order. For example, "?state=ab&amp;code" passes for state ab. The method only
 /// reports a match and does not redeem the link.
 /// </summary>
 public bool AcceptCallback(Uri uri){var pending=_pendingLink;if(pending is null||_options.CallbackUri is null||!uri.IsAbsoluteUri||uri.Fragment.Length!=0||uri.GetLeftPart(UriPartial.Path)!=_options.CallbackUri.GetLeftPart(UriPartial.Path))return false;var pairs=uri.Query.TrimStart('?').Split('&',StringSplitOptions.RemoveEmptyEntries);if(pairs.Length!=2)return false;var names=new[]{"code","state="+pending.CallbackState};return pairs.Distinct(StringComparer.Ordinal).Count()==2&&pairs.All(p=>names.Contains(p,StringComparer.Ordinal))&&_clock.GetElapsedTime(pending.StartedAt).TotalSeconds<pending.ExpiresIn;}
 /// <summary>
 /// Sleeps one interval before each redemption attempt. "SlowDown" adds five seconds to every later
 /// wait, so an interval of 5 becomes 10.
 /// </summary>
 public async Task<LicenseInfo> CompleteLinkAsync(CancellationToken cancellation=default){
  var pending=ActivePendingLink();
  var state=new ActivationRequest{Action="linkToken",DeviceCode=pending.DeviceCode,InstallationId=_saved.InstallationId,CallbackState=pending.CallbackState};
  var wait=TimeSpan.FromSeconds(pending.Interval);
  // Expiry is judged on the monotonic timestamp, so wall-clock changes do not stretch or shorten
  // the window.
  while(_clock.GetElapsedTime(pending.StartedAt).TotalSeconds<pending.ExpiresIn){

   await Task.Delay(wait,_clock,cancellation).ConfigureAwait(false);
   try{return await RedeemLinkAsync(pending,state,cancellation).ConfigureAwait(false);}
   catch(SoftwareAuthException e) when(e.Code is"AuthorizationPending"or"SlowDown"){if(e.Code=="SlowDown")wait+=TimeSpan.FromSeconds(5);}
  }
  throw new SoftwareAuthException("LinkExpired","The pending product link expired. Start a fresh link request.",0);
 }
 /// <summary>
 /// Polls once for the pending link; null while the account owner has not approved it yet.
 /// </summary>
 public async Task<LicenseInfo?> CheckLinkAsync(CancellationToken cancellation=default){
  var pending=ActivePendingLink();
  try{return await RedeemLinkAsync(pending,new ActivationRequest{Action="linkToken",DeviceCode=pending.DeviceCode,InstallationId=_saved.InstallationId,CallbackState=pending.CallbackState},cancellation).ConfigureAwait(false);}
  catch(SoftwareAuthException e) when(e.Code is"AuthorizationPending"or"SlowDown"){return null;}
 }
 /// <summary>
 /// The token request runs before the gate is taken, so other operations are not blocked while it
 /// is in flight.
 /// </summary>
 async Task<LicenseInfo> RedeemLinkAsync(LinkRequest pending,ActivationRequest state,CancellationToken cancellation){
    var token=await _http.SendAsync<TokenResponse>(state,null,cancellation).ConfigureAwait(false);
    await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{
     // A newer StartLinkAsync call replaces _pendingLink, so a response for an older request is
     // discarded.
     if(!ReferenceEquals(_pendingLink,pending))throw new SoftwareAuthException("LinkExpired","The pending product link is no longer the active request. Start a fresh request.",0);
    // The license is verified and saved before the access token is stored. If verification throws,
    // no token is kept.
    if(IsPermanentOffline){_pendingLink=null;throw new SoftwareAuthException("OfflineOnlyAccount","This product is already linked in permanent offline mode. Online device linking is not used.",0);}SaveTokenlessLicense(token.License,token.ServerTime,token.OfflineLease);_saved=_saved with{AccessToken=token.AccessToken};_store.SetSavedCredential(_saved);_pendingLink=null;return token.License;
    }finally{_gate.Release();}
 }
 /// <summary>
 /// Clears an expired request so later calls report expiry without another network attempt.
 /// </summary>
 LinkRequest ActivePendingLink(){if(_pendingLink is null||_clock.GetElapsedTime(_pendingLink.StartedAt).TotalSeconds>=_pendingLink.ExpiresIn){_pendingLink=null;throw new SoftwareAuthException("LinkExpired","The pending product link expired. Start a fresh link request.",0);}return _pendingLink;}
 void SaveTokenlessLicense(LicenseInfo l,DateTimeOffset serverTime,SignedLease? lease){
  // Clears the license first, so any throw below leaves the client unlicensed. The server time
  // must not predate 1970 and must lie within five minutes of the local clock.
  _license=null;LeaseVerifier.ValidateLicense(l,_options);if(serverTime<DateTimeOffset.UnixEpoch||(serverTime-_clock.GetUtcNow()).Duration()>TimeSpan.FromMinutes(5))throw new SoftwareAuthException("ClockMovedBackward","The current UTC time is before the latest trusted server time. Investigation is required.",0);
  // Without a lease, validity runs from server time for CheckAfterSeconds clamped to 1..3600. For
  // example, 0 gives one second. A lease replaces that end with its own expiry, after checking it
  // was issued no more than 5 s after server time, expires later, and carries an equal license.
  // License expiry can only shorten the result. The lease is persisted only for a valid license.
  var validUntil=serverTime.AddSeconds(Math.Clamp(l.CheckAfterSeconds,1,3600));if(lease is not null){var payload=LeaseVerifier.VerifyLease(lease,_options,_saved.InstallationId);if(payload.IssuedAt>serverTime.ToUnixTimeSeconds()+5||payload.ExpiresAt<=serverTime.ToUnixTimeSeconds()||payload.License!=l)throw new SoftwareAuthException("TamperedLicense","The installed lease does not match the returned license.",0);validUntil=DateTimeOffset.FromUnixTimeSeconds(payload.ExpiresAt);}if(l.ExpiresAt is{}expiry&&expiry<validUntil)validUntil=expiry;_lastServerUtc=serverTime>_clock.GetUtcNow()?serverTime:_clock.GetUtcNow();_lastServerTicks=_clock.GetTimestamp();_saved=_saved with{Lease=l.Valid?lease:null,LastSeenUtc=_lastServerUtc};_store.SetSavedCredential(_saved);_offlineUntil=validUntil;_license=l;
 }
 public async Task<LicenseInfo> RefreshAsync(CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(IsPermanentOffline)throw new SoftwareAuthException("OfflineOnlyAccount","This installation uses permanent offline authorization. It has no account access token or online lease.",0);if(_saved.AccessToken is null)throw new SoftwareAuthException("NotSaved","This installation is not linked to a license account.",0);
   // "InstallationMissing" falls through to the unlink below. Any other error propagates and
   // leaves the saved token untouched.
   try{var response=await _http.SendAsync<CheckResponse>(new(){Action="check"},_saved.AccessToken,cancellation).ConfigureAwait(false);SaveTokenlessLicense(response.License,response.ServerTime,response.OfflineLease);return response.License;}catch(SoftwareAuthException e)when(e.Code=="InstallationMissing"){}
   // Drops the token and lease locally and returns the cleared license value.
   _license=null;_saved=_saved with{AccessToken=null,Lease=null};_store.SetSavedCredential(_saved);return _license!;
  }finally{_gate.Release();}
 }
 /// <summary>
 /// Permanent offline returns the local clock without contacting the server.
 /// </summary>
 public async Task<DateTimeOffset> CheckClockAsync(CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{
  if(IsPermanentOffline)return _clock.GetUtcNow();
  // A server time more than five minutes from the local clock discards the license and lease but
  // keeps the access token.
  var time=await _http.GetServerTimeAsync(cancellation).ConfigureAwait(false);if((time-_clock.GetUtcNow()).Duration()>TimeSpan.FromMinutes(5)){_license=null;_saved=_saved with{Lease=null};_store.SetSavedCredential(_saved);throw new SoftwareAuthException("ClockMovedBackward","A trusted licensing-server clock response differs by more than five minutes. Investigation is required.",0);}
  // Advances the trusted floor to the later of the server time and the local time, and persists
  // it.
  _lastServerUtc=time>_clock.GetUtcNow()?time:_clock.GetUtcNow();_lastServerTicks=_clock.GetTimestamp();_saved=_saved with{LastSeenUtc=_lastServerUtc};_store.SetSavedCredential(_saved);
  return time;
 }finally{_gate.Release();}}
 /// <summary>
 /// Permanent offline only wakes daily. Online runs refresh and then sleep until the license's
 /// NextCheckAt. After an error, it retries at a future NextCheckAt if one is known, otherwise
 /// after two minutes. Cancellation ends the loop quietly.
 /// </summary>
 public async Task MonitorAsync(Action<Exception>? onError=null,CancellationToken cancellation=default){while(!cancellation.IsCancellationRequested){try{if(IsPermanentOffline){await Task.Delay(TimeSpan.FromHours(24),_clock,cancellation).ConfigureAwait(false);continue;}var retryAt=(await RefreshAsync(cancellation).ConfigureAwait(false)).NextCheckAt;await Task.Delay(retryAt-Now(),_clock,cancellation).ConfigureAwait(false);}catch(OperationCanceledException){return;}catch(Exception e){onError?.Invoke(e);var now=Now();await Task.Delay(_license is{NextCheckAt:{}retryAt}&&retryAt>now?retryAt-now:TimeSpan.FromMinutes(2),_clock,cancellation).ConfigureAwait(false);}}}
 public Task<InstallationList> ListInstallationsAsync(bool pendingLink=false,CancellationToken cancellation=default)=>ChangeInstallationAsync(null,pendingLink,cancellation);
 public Task<InstallationList> ReleaseInstallationAsync(string installationKey,bool pendingLink=false,CancellationToken cancellation=default)=>ChangeInstallationAsync(installationKey,pendingLink,cancellation);
 /// <summary>
 /// A null key lists installations, and any other key releases that installation. In pending mode,
 /// the pending link's callback state acts as the bearer token and its user code is sent. Otherwise
 /// the saved access token is required.
 /// </summary>
 async Task<InstallationList> ChangeInstallationAsync(string? key,bool pending,CancellationToken cancellation){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(IsPermanentOffline)throw new SoftwareAuthException("OfflineOnlyAccount","This product is permanently offline-licensed; use the offline release process.",0);string? token=pending?_pendingLink?.CallbackState:null;if(!pending){if(_saved.AccessToken is null)throw new SoftwareAuthException("NotSaved","This installation has no account access token.",0);token=_saved.AccessToken;}return await _http.SendAsync<InstallationList>(new(){Action=key is null?"installations":"releaseInstallation",ProductKey=_options.ProductKey,InstallationId=_saved.InstallationId,DeviceName=Environment.MachineName,LinkCode=pending?_pendingLink?.UserCode:null,InstallationKey=key},token!,cancellation).ConfigureAwait(false);}finally{_gate.Release();}}
 public async Task DeactivateAsync(CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(IsPermanentOffline)throw new SoftwareAuthException("OfflineOnlyAccount","This product is permanently offline-licensed; use the offline release process.",0);
  // A server that no longer knows this installation is treated as already deactivated. Other
  // failures skip the local reset below.
  try{if(_saved.AccessToken is not null)await _http.SendAsync<JsonElement>(new(){Action="deactivate"},_saved.AccessToken,cancellation).ConfigureAwait(false);}catch(SoftwareAuthException e)when(e.Code=="InstallationMissing"){}
  _license=null;_saved=_saved with{AccessToken=null,Lease=null};_store.SetSavedCredential(_saved);
 }finally{_gate.Release();}}
 /// <summary>
 /// Taking the gate ensures the answer never reflects a half-applied update.
 /// </summary>
 public async Task<bool> IsAuthorizedAsync(CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{return CanSave;}finally{_gate.Release();}}
 /// <summary>Throws unless a verified license remains usable now.</summary>
 public async Task EnsureAuthorizedAsync(CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{EnforceClock();StoreLastSeen();}finally{_gate.Release();}}
 /// <summary>
 /// Authorization is checked before writing and again just before the temp file replaces the
 /// target, so a license that lapses mid-write blocks the replacement. The hidden temp file sits
 /// beside the target, is flushed to disk, and is removed on any failure.
 /// </summary>
 void EnforceClock(){if(!CanSave)throw new SoftwareAuthException("UnauthorizedState","This installation is disabled or its verified license has expired.",0);}public async Task SaveFileAsync(string path,ReadOnlyMemory<byte> content,CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{EnforceClock();StoreLastSeen();var full=Path.GetFullPath(path);var directory=Path.GetDirectoryName(full)!;var temp=Path.Combine(directory,"."+Guid.NewGuid().ToString("N")+".tmp");try{using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,8192,FileOptions.Asynchronous)){await stream.WriteAsync(content,cancellation).ConfigureAwait(false);await stream.FlushAsync(cancellation).ConfigureAwait(false);stream.Flush(true);}cancellation.ThrowIfCancellationRequested();EnforceClock();File.Move(temp,full,true);}finally{if(File.Exists(temp))File.Delete(temp);}}finally{_gate.Release();}}public void Dispose(){_http.Dispose();_gate.Dispose();}
/// <summary>
/// Depends only on an activation being stored, not on it verifying. A stored but invalid activation
/// still blocks online linking.
/// </summary>
public bool IsPermanentOffline=>_saved.Offline?.Activation is not null;
 public bool HasOfflineRelease=>_saved.LastRelease is not null;
/// <summary>
/// Base64url without padding. Decoding pads back to a multiple of four, so "abc" becomes "abc=".
/// </summary>
static string B64(byte[] b)=>Convert.ToBase64String(b).TrimEnd('=').Replace('+','-').Replace('/','_');static byte[]B64(string s)=>Convert.FromBase64String(s.Replace('-','+').Replace('_','/').PadRight((s.Length+3)/4*4,'='));
/// <summary>
/// Caps payload and signature lengths, and accepts only signing keys listed in the trusted set by
/// key id.
/// </summary>
PermanentPayload Verify(SignedLease x){var o=_saved.Offline??throw new SoftwareAuthException("UnsupportedOfflineLicense","No permanent activation request exists locally.",0);if(x.Payload.Length>32*1024||x.Signature.Length>2048||!_options.TrustedPublicKeys.TryGetValue(x.KeyId,out var pem))throw new SoftwareAuthException("UnsupportedOfflineLicense","The activation file uses an untrusted signing key.",0);using var rsa=RSA.Create();rsa.ImportFromPem(pem);
 // Requires a key of at least 2048 bits and an RSA PKCS#1 SHA-256 signature over the payload's
 // ASCII text.
 if(rsa.KeySize<2048||!rsa.VerifyData(System.Text.Encoding.ASCII.GetBytes(x.Payload),B64(x.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new SoftwareAuthException("UnsupportedOfflineLicense","The permanent activation file is invalid.",0);
 var p=JsonSerializer.Deserialize<PermanentPayload>(B64(x.Payload),JsonOptions.For<PermanentPayload>())??throw new SoftwareAuthException("UnsupportedOfflineLicense","The permanent activation payload is empty.",0);
 // The payload must be version 2 of kind "permanent". It must match this installation, the local
 // request id and public key, have a positive issue time, and carry a 32 to 128 character
 // activation id.
 if(p.Version!=2||p.Kind!="permanent"||p.InstallationId!=_saved.InstallationId||p.RequestId!=o.RequestId||p.PublicKey!=o.PublicKey||p.IssuedAt<=0||!Regex.IsMatch(p.ActivationId??"","^[A-Za-z0-9_-]{32,128}$"))throw new SoftwareAuthException("UnsupportedOfflineLicense","The permanent activation does not match this installation.",0);
 // Only a valid, authorized, non-expiring "offline_release" license is accepted.
 LeaseVerifier.ValidateLicense(p.License,_options);if(!p.License.Valid||p.License.Status!="authorized"||p.License.LicenseModel!="offline_release"||p.License.ExpiresAt is not null)throw new SoftwareAuthException("UnsupportedOfflineLicense","The activation is not a valid unlimited offline-release license.",0);
 // Confirms the stored private key belongs to the stored public key by comparing their exported
 // public key info.
 using var stored=RSA.Create();stored.ImportFromPem(o.PrivateKey);using var expected=RSA.Create();expected.ImportFromPem(o.PublicKey);if(!stored.ExportSubjectPublicKeyInfo().AsSpan().SequenceEqual(expected.ExportSubjectPublicKeyInfo()))throw new SoftwareAuthException("UnsupportedOfflineLicense","The activation response does not match this device request.",0);return p;}
/// <summary>
/// Verification failures leave the client unlicensed while the activation stays stored.
/// </summary>
void VerifyStoredOffline(){try{_license=Verify(_saved.Offline!.Activation!).License;_offlineUntil=DateTimeOffset.MaxValue;}catch(Exception e)when(e is SoftwareAuthException or CryptographicException or FormatException or JsonException or ArgumentException){_license=null;}}
 /// <summary>
 /// The key pair and a new installation id are created only once. Later exports reuse the same
 /// request until it is released. The new state is persisted before it is adopted in memory.
 /// </summary>
 public async Task ExportOfflineRequestAsync(string path,CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(IsLinked||_pendingLink is not null)throw new SoftwareAuthException("AlreadyLinked","This installation already has an account authorization state.",0);if(_saved.Offline is null){using var rsa=RSA.Create(2048);var next=_saved with{InstallationId=Guid.NewGuid().ToString("N"),Offline=new(Guid.NewGuid().ToString("N"),rsa.ExportPkcs8PrivateKeyPem(),rsa.ExportSubjectPublicKeyInfoPem(),null)};_store.SetSavedCredential(next);_saved=next;}
  var req=new OfflineActivationRequest(1,"offline_activation_request",_saved.Offline.RequestId,_saved.InstallationId,_options.ProductKey,_options.EditionKey,Environment.MachineName,_options.AppVersion,_options.TestMode,_saved.Offline.PublicKey);
  AtomicFile(path,JsonSerializer.Serialize(req,JsonOptions.For<OfflineActivationRequest>()),cancellation);
 }finally{_gate.Release();}}
 /// <summary>
 /// Re-importing the same activation is allowed, but a different one is refused. Files over 64 KiB
 /// are rejected before reading. Installing clears the online lease and LastSeenUtc.
 /// </summary>
 public async Task ImportOfflineActivationAsync(string path,CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{if(_saved.AccessToken is not null||_pendingLink is not null)throw new SoftwareAuthException("AlreadyLinked","This installation already has an account authorization state.",0);if(new FileInfo(path).Length>64*1024)throw new SoftwareAuthException("UnsupportedOfflineLicense","The permanent activation file is too large.",0);var lease=JsonSerializer.Deserialize<SignedLease>(File.ReadAllText(path),JsonOptions.For<SignedLease>())??throw new SoftwareAuthException("UnsupportedOfflineLicense","The activation file is empty.",0);var payload=Verify(lease);if(IsPermanentOffline&&_saved.Offline.Activation!=lease)throw new SoftwareAuthException("OfflineLicenseAlreadyInstalled","A different permanent activation file is already installed.",0);cancellation.ThrowIfCancellationRequested();var next=_saved with{Offline=_saved.Offline with{Activation=lease},Lease=null,LastSeenUtc=null};_store.SetSavedCredential(next);_saved=next;_license=payload.License;_offlineUntil=DateTimeOffset.MaxValue;
 }finally{_gate.Release();}}
 /// <summary>
 /// A permanent installation re-verifies its activation, then signs a release payload with the
 /// device's private key. Otherwise the previously saved release text is re-exported, and its
 /// absence is an error.
 /// </summary>
 public async Task ExportOfflineReleaseAsync(string path,CancellationToken cancellation=default){await _gate.WaitAsync(cancellation).ConfigureAwait(false);try{string content;if(IsPermanentOffline){var activation=Verify(_saved.Offline!.Activation!);var firm=B64(JsonSerializer.SerializeToUtf8Bytes(new ReleasePayload(1,"offline_release",activation.ActivationId,_saved.InstallationId,_options.ProductKey,_options.TestMode),JsonOptions.For<ReleasePayload>()));using var rsa=RSA.Create();rsa.ImportFromPem(_saved.Offline.PrivateKey);content=JsonSerializer.Serialize(new ReleaseEnvelope(firm,B64(rsa.SignData(System.Text.Encoding.ASCII.GetBytes(firm),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))),JsonOptions.For<ReleaseEnvelope>());}else content=_saved.LastRelease??throw new SoftwareAuthException("NoOfflineRelease","No verified offline release exists. Go online or export the offline request first.",0);
  AtomicFile(path,content,cancellation);
  // After a permanent release is written, the saved state is replaced by a fresh id holding only
  // the release text. The license is dropped, so the released activation cannot be used again.
  if(IsPermanentOffline){var next=new SavedCredential(Guid.NewGuid().ToString("N"),null,null,null,null,content);_store.SetSavedCredential(next);_saved=next;_license=null;}
 }finally{_gate.Release();}}
 /// <summary>
 /// Writes to a hidden temp file beside the target, flushes it to disk, and then replaces the
 /// target. The target is read back and compared byte for byte. Cancellation is honoured only
 /// before the replacement.
 /// </summary>
 static void AtomicFile(string path,string content,CancellationToken cancellation){var full=Path.GetFullPath(path);var dir=Path.GetDirectoryName(full)!;var temp=Path.Combine(dir,"."+Guid.NewGuid().ToString("N")+".tmp");try{var bytes=System.Text.Encoding.UTF8.GetBytes(content);using(var stream=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None)){stream.Write(bytes);stream.Flush(true);}cancellation.ThrowIfCancellationRequested();File.Move(temp,full,true);if(!File.ReadAllBytes(full).AsSpan().SequenceEqual(bytes))throw new IOException("The exported file could not be verified after writing.");}finally{if(File.Exists(temp))File.Delete(temp);}}
}
