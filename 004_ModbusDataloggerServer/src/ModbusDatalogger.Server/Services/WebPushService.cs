/*
 * Sends browser push notifications. One P-256 VAPID key pair is created on first use and kept in
 * the database. Subscriptions are stored one row per endpoint. When sending, each subscription
 * gets its own RFC 8291 aes128gcm encrypted JSON payload, posted with a VAPID JWT signed by the
 * stored key. SendAsync loads the keys through GetOrCreateKeysAsync, filters subscriptions by
 * priority rank, and records each outcome on the tracked entities. All changes are saved in one
 * call at the end. Keys and subscription secrets are stored as unpadded base64url text.
 */
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using ModbusDatalogger.Server.Data;
using ModbusDatalogger.Server.Models.Entities;

namespace ModbusDatalogger.Server.Services;

/// <summary>
/// Native web push (VAPID + RFC 8030/8291) using only BCL crypto -- no third-party push
/// package.
/// </summary>
public class WebPushService : IWebPushService
{
    /// <summary>
    /// Static, so it serializes first-time key creation across every instance in this process.
    /// </summary>
    private static readonly SemaphoreSlim KeyLock = new(1, 1);

    private readonly IDbContextFactory<SystemDbContext> _dbFactory;
    private readonly IHttpClientFactory _httpFactory;
    private readonly ILogger<WebPushService> _logger;

    public WebPushService(IDbContextFactory<SystemDbContext> dbFactory,
                          IHttpClientFactory httpFactory, ILogger<WebPushService> logger)
    {
        _dbFactory = dbFactory;
        _httpFactory = httpFactory;
        _logger = logger;
    }

    public async Task<string> GetPublicKeyAsync() => (await GetOrCreateKeysAsync()).PublicKey;

    private async Task<WebPushConfig> GetOrCreateKeysAsync()
    {
        // Fast path without the lock: if a config row exists it is returned. Only the first row is
        // ever used.
        await using var db = await _dbFactory.CreateDbContextAsync();
        var cfg = await db.WebPushConfigs.AsNoTracking().FirstOrDefaultAsync();
        if (cfg != null) return cfg;
        await KeyLock.WaitAsync();
        try
        {
            // Checked again under the lock because another caller may have inserted the keys while
            // this one waited.
            cfg = await db.WebPushConfigs.AsNoTracking().FirstOrDefaultAsync();
            if (cfg != null) return cfg;
            using var ec = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            // Passing true includes the private scalar D. For P-256, X and Y are 32 bytes each, so
            // the uncompressed point is 1+32+32 = 65 bytes.
            var param = ec.ExportParameters(true);
            cfg = new WebPushConfig
            {
                PublicKey = B64Url(Uncompressed(param.Q)),   // 65-byte uncompressed point
                PrivateKey = B64Url(param.D!),
                Subject = "mailto:support@vendor.example",   // VAPID contact; not user-facing
                CreatedAt = DateTime.UtcNow
            };
            db.WebPushConfigs.Add(cfg);
            await db.SaveChangesAsync();
            return cfg;
        }
        finally { KeyLock.Release(); }
    }

    public async Task SubscribeAsync(PushSubscribeRequest req, string userId, string userName, string userAgent)
    {
        // Rejects relative URLs and any scheme other than https before touching the database.
        if (!Uri.TryCreate(req.Endpoint, UriKind.Absolute, out var u) || u.Scheme != Uri.UriSchemeHttps)
            throw new ArgumentException("Push endpoint must be an absolute https URL.");
        // FromB64Url returns an empty array for malformed base64, so bad text also fails here.
        // P256dh must decode to a 65-byte point and Auth to a 16-byte secret.
        if (FromB64Url(req.P256dh).Length != 65 || FromB64Url(req.Auth).Length != 16)
            throw new ArgumentException("Invalid push subscription keys.");
        await using var db = await _dbFactory.CreateDbContextAsync();
        // Upsert keyed on endpoint: re-subscribing overwrites the owner and keys and clears
        // failure state instead of adding a duplicate row.
        var sub = await db.PushSubscriptions.FirstOrDefaultAsync(s => s.Endpoint == req.Endpoint);
        if (sub == null)
        {
            sub = new PushSubscriptionEntity { Endpoint = req.Endpoint, CreatedAt = DateTime.UtcNow };
            db.PushSubscriptions.Add(sub);
        }
        sub.UserId = userId;
        sub.UserName = userName;
        sub.P256dh = req.P256dh;
        sub.Auth = req.Auth;
        // Any value outside the four names, including null, is stored as "High".
        sub.MinPriority = req.MinPriority is "Low" or "Medium" or "High" or "Critical" ? req.MinPriority : "High";
        sub.Device = DescribeAgent(userAgent);
        sub.FailCount = 0;
        sub.LastError = "";
        await db.SaveChangesAsync();
    }

    public async Task UnsubscribeAsync(string endpoint, string userId)
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        var sub = await db.PushSubscriptions.FirstOrDefaultAsync(s => s.Endpoint == endpoint);
        // An unknown endpoint is a silent no-op.
        if (sub != null) { db.PushSubscriptions.Remove(sub); await db.SaveChangesAsync(); }
    }

    public async Task<List<PushSubscriptionInfoDto>> GetSubscriptionsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.PushSubscriptions.AsNoTracking().OrderBy(s => s.UserName)
            .Select(s => new PushSubscriptionInfoDto
            {
                Id = s.Id, UserName = s.UserName, Device = s.Device, MinPriority = s.MinPriority,
                CreatedAt = s.CreatedAt, LastSuccessAt = s.LastSuccessAt, LastError = s.LastError
            }).ToListAsync();
    }

    public async Task<bool> HasSubscriptionsAsync()
    {
        await using var db = await _dbFactory.CreateDbContextAsync();
        return await db.PushSubscriptions.AnyAsync();
    }

    public async Task<(int sent, int failed)> SendAsync(string title, string body, string priority,
        string url, string tag, string? onlyUserId = null)
    {
        // Keys are loaded, or created, first because every request needs the VAPID JWT and public
        // key.
        var keys = await GetOrCreateKeysAsync();
        await using var db = await _dbFactory.CreateDbContextAsync();
        var q = db.PushSubscriptions.AsQueryable();
        if (onlyUserId != null) q = q.Where(s => s.UserId == onlyUserId);
        // Filtering happens in memory after loading. Example: priority "Medium" (rank 2) reaches
        // subscriptions with MinPriority Low (1) or Medium (2) but not High (3). When onlyUserId
        // is given, all of that user's subscriptions pass regardless of rank.
        var subs = (await q.ToListAsync()).Where(s => Rank(priority) >= Rank(s.MinPriority) || onlyUserId != null).ToList();
        if (subs.Count == 0) return (0, 0);

        // JSON of the notification.
        var payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { title, body, priority, url, tag }));
        var http = _httpFactory.CreateClient("webpush");
        // Caps each push request at 15 seconds.
        http.Timeout = TimeSpan.FromSeconds(15);
        int sent = 0, failed = 0;
        foreach (var sub in subs)
        {
            try
            {
                // A malformed stored endpoint throws here and is counted as a failure by the catch
                // below.
                var endpoint = new Uri(sub.Endpoint);
                using var req = new HttpRequestMessage(HttpMethod.Post, endpoint);
                // Encrypted separately per subscription with its own keys, and each call uses a
                // fresh salt and ephemeral key.
                req.Content = new ByteArrayContent(Encrypt(payload, FromB64Url(sub.P256dh), FromB64Url(sub.Auth)));
                req.Content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
                req.Content.Headers.ContentEncoding.Add("aes128gcm");
                // 86400 seconds = 24 hours that the push service may hold an undelivered message.
                req.Headers.TryAddWithoutValidation("TTL", "86400");
                req.Headers.TryAddWithoutValidation("Urgency", priority is "Critical" or "High" ? "high" : "normal");
                // Messages sharing a topic can replace an earlier undelivered one at the push
                // service.
                req.Headers.TryAddWithoutValidation("Topic", TopicOf(tag));
                req.Headers.TryAddWithoutValidation("Authorization", "vapid t=" + VapidJwt(endpoint, keys) + ", k=" + keys.PublicKey);

                using var resp = await http.SendAsync(req);
                if (resp.IsSuccessStatusCode)
                {
                    sent++;
                    sub.LastSuccessAt = DateTime.UtcNow;
                    sub.FailCount = 0;
                    sub.LastError = "";
                }
                else if (resp.StatusCode is System.Net.HttpStatusCode.Gone or System.Net.HttpStatusCode.NotFound)
                {
                    failed++;
                    db.PushSubscriptions.Remove(sub);   // subscription expired client-side
                }
                else
                {
                    failed++;
                    sub.FailCount++;
                    sub.LastError = $"{(int)resp.StatusCode} {resp.ReasonPhrase}";
                }
            }
            catch (Exception ex)
            {
                failed++;
                sub.FailCount++;
                // Truncated to 200 characters before storing.
                sub.LastError = ex.Message.Length > 200 ? ex.Message[..200] : ex.Message;
                _logger.LogWarning(ex, "Web push to {User} failed", sub.UserName);
            }
        }
        // The query was tracked, so this single save persists all success stamps, failure counts
        // and deletions.
        await db.SaveChangesAsync();
        return (sent, failed);
    }

    // ---- RFC 8291 encryption (Web Push "aes128gcm") ----

    internal static byte[] Encrypt(byte[] plaintext, byte[] uaPublic, byte[] authSecret)
    {
        // Rebuilds the subscriber's public key from the 65-byte point, skipping the 0x04 prefix
        // byte.
        using var ua = ECDiffieHellman.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            Q = new ECPoint { X = uaPublic[1..33], Y = uaPublic[33..65] }
        });
        using var eph = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var asPublic = Uncompressed(eph.ExportParameters(false).Q);
        var shared = eph.DeriveRawSecretAgreement(ua.PublicKey);   // ECDH secret, 32 bytes

        // key_info = "WebPush: info\0" || ua_public || as_public ; PRK = HKDF(salt=auth, ikm=shared)
        var keyInfo = Concat(Encoding.ASCII.GetBytes("WebPush: info\0"), uaPublic, asPublic);
        // First HKDF: salt is the auth secret, the ECDH secret is the input, and info binds both
        // public keys. The output is the 32-byte key material for the next step.
        var ikm = HKDF.DeriveKey(HashAlgorithmName.SHA256, shared, 32, authSecret, keyInfo);
        // The random per-message salt feeds both derivations below and is sent in the header.
        var salt = RandomNumberGenerator.GetBytes(16);
        var cek = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 16, salt, Encoding.ASCII.GetBytes("Content-Encoding: aes128gcm\0"));
        var nonce = HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 12, salt, Encoding.ASCII.GetBytes("Content-Encoding: nonce\0"));

        // Single (final) record: plaintext || 0x02 delimiter
        var record = new byte[plaintext.Length + 1];
        plaintext.CopyTo(record, 0);
        // Everything goes in one record; delimiter 0x02 marks it as the last record, and no extra
        // padding follows.
        record[^1] = 0x02;
        var ct = new byte[record.Length];
        var tag = new byte[16];
        // The 16-byte tag is returned separately and appended after the ciphertext.
        using (var gcm = new AesGcm(cek, 16)) gcm.Encrypt(nonce, record, ct, tag);

        // Header: salt(16) || rs(4,BE) || idlen(1) || keyid(asPublic)
        const int rs = 4096;
        // 16 salt + 4 rs + 1 idlen = 21 bytes, plus the 65-byte key = 86. Total output is 86 +
        // plaintext length + 1 + 16.
        var header = new byte[21 + asPublic.Length];
        salt.CopyTo(header, 0);
        // Big-endian: 4096 = 0x00001000 gives bytes 00 00 10 00.
        header[16] = (byte)(rs >> 24); header[17] = (byte)(rs >> 16); header[18] = (byte)(rs >> 8); header[19] = (byte)(rs & 0xFF);
        header[20] = (byte)asPublic.Length;
        asPublic.CopyTo(header, 21);
        return Concat(header, ct, tag);
    }

    // ---- VAPID (RFC 8292): ES256 JWT proving the app server owns the keypair ----

    private static string VapidJwt(Uri endpoint, WebPushConfig keys)
    {
        // The audience is the push service origin. Authority includes the port only when it is
        // non-default.
        var aud = endpoint.Scheme + "://" + endpoint.Authority;
        var header = B64Url(Encoding.UTF8.GetBytes("{\"typ\":\"JWT\",\"alg\":\"ES256\"}"));
        var claims = B64Url(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new
        {
            aud,
            exp = DateTimeOffset.UtcNow.AddHours(12).ToUnixTimeSeconds(),
            sub = keys.Subject
        })));
        var signingInput = Encoding.ASCII.GetBytes(header + "." + claims);
        var pub = FromB64Url(keys.PublicKey);
        using var ec = ECDsa.Create(new ECParameters
        {
            Curve = ECCurve.NamedCurves.nistP256,
            D = FromB64Url(keys.PrivateKey),
            Q = new ECPoint { X = pub[1..33], Y = pub[33..65] }
        });
        // The P1363 format yields a fixed 64-byte r||s, the form ES256 JWS expects, not DER.
        var sig = ec.SignData(signingInput, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        return $"{header}.{claims}.{B64Url(sig)}";
    }

    // ---- helpers ----

    private static byte[] Uncompressed(ECPoint q) => Concat(new byte[] { 0x04 }, q.X!, q.Y!);

    private static byte[] Concat(params byte[][] parts)
    {
        var len = parts.Sum(p => p.Length);
        var o = new byte[len]; int at = 0;
        foreach (var p in parts) { p.CopyTo(o, at); at += p.Length; }
        return o;
    }

    // RFC 8030 topic tokens: ≤32 chars of [A-Za-z0-9_-].
    private static string TopicOf(string tag)
    {
        // Keeps only ASCII letters, digits, '-' and '_'. For example, "tank 3/high" becomes
        // "tank3high".
        var t = new string(tag.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_').ToArray());
        // An empty result falls back to "alarm", and longer tokens are cut to 32 characters.
        return t.Length == 0 ? "alarm" : (t.Length <= 32 ? t : t[..32]);
    }

    /// <summary>"Chrome on Android" style label for the subscription list, derived from
    /// the User-Agent.</summary>
    private static string DescribeAgent(string? ua)
    {
        if (string.IsNullOrEmpty(ua)) return "Browser";
        // Order matters: Android agents also contain "Linux", and iPhone agents contain "Mac OS",
        // so the more specific checks come first.
        string os = ua.Contains("Android") ? "Android"
            : ua.Contains("iPhone") || ua.Contains("iPad") ? "iOS"
            : ua.Contains("Windows") ? "Windows"
            : ua.Contains("Mac OS") ? "macOS"
            : ua.Contains("Linux") ? "Linux" : "Other";
        // Edge agents also contain "Chrome/" and "Safari/", and Chrome contains "Safari/", hence
        // this order.
        string br = ua.Contains("Edg/") ? "Edge" : ua.Contains("Firefox/") ? "Firefox"
            : ua.Contains("Chrome/") ? "Chrome" : ua.Contains("Safari/") ? "Safari" : "Browser";
        return br + " on " + os;
    }

    /// <summary>
    /// Unknown or null priorities rank 0, below every valid subscription threshold.
    /// </summary>
    private static int Rank(string? p) => p switch { "Critical" => 4, "High" => 3, "Medium" => 2, "Low" => 1, _ => 0 };

    // base64url without padding (both the Web Push and JWT forms)
    internal static string B64Url(byte[] data) =>
        Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    internal static byte[] FromB64Url(string s)
    {
        try
        {
            s = s.Replace('-', '+').Replace('_', '/');
            // A remainder of 1 cannot be valid base64; it gets no padding, throws, and yields an
            // empty array.
            switch (s.Length % 4) { case 2: s += "=="; break; case 3: s += "="; break; }
            return Convert.FromBase64String(s);
        }
        catch (FormatException) { return Array.Empty<byte>(); }
    }
}
