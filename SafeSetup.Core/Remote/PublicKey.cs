using System.Buffers.Binary;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace SafeSetup.Core.Remote;

/// <summary>
/// One public key in OpenSSH format: "&lt;type&gt; &lt;base64&gt; [comment]".
///
/// The key blob is checked, not only the label: the base64 data must decode and name the
/// same type as the label. This stops a line whose label does not match its data from
/// being accepted.
/// </summary>
/// <param name="Type">Key type, e.g. "ssh-ed25519".</param>
/// <param name="Base64">The base64 key blob exactly as written.</param>
/// <param name="Comment">Everything after the key blob; null when there is none.</param>
public sealed record PublicKey(string Type, string Base64, string? Comment)
{
    /// <summary>Key types this tool recognises.</summary>
    private static readonly HashSet<string> KnownTypes = new(StringComparer.Ordinal)
    {
        "ssh-ed25519", "ssh-rsa", "ecdsa-sha2-nistp256", "ecdsa-sha2-nistp384",
        "ecdsa-sha2-nistp521", "sk-ssh-ed25519@openssh.com", "sk-ecdsa-sha2-nistp256@openssh.com",
    };

    /// <summary>The key as one line, ready to append to authorized_keys.</summary>
    public string Line => Comment is null ? $"{Type} {Base64}" : $"{Type} {Base64} {Comment}";

    /// <summary>
    /// The conventional fingerprint form: "SHA256:" followed by the unpadded base64 of the
    /// SHA-256 digest of the key blob.
    /// </summary>
    public string Fingerprint
    {
        get
        {
            // The hash is taken over the decoded blob bytes, not over the base64 text.
            var digest = SHA256.HashData(Convert.FromBase64String(Base64));
            // A 32-byte digest encodes to 44 base64 characters ending in one '=', which is removed
            // to leave 43.
            return "SHA256:" + Convert.ToBase64String(digest).TrimEnd('=');
        }
    }

    /// <summary>True when the two lines carry the same key, ignoring the comment.</summary>
    public bool SameKeyAs(PublicKey other) => string.Equals(Base64, other.Base64, StringComparison.Ordinal);

    /// <summary>
    /// Parses one line of a .pub file or authorized_keys file. Options before the key type
    /// (e.g. restrict) are not handled here; classic .pub files carry none.
    /// </summary>
    public static bool TryParse(string? text, out PublicKey? key, out string? error)
    {
        key = null;
        error = null;
        // Surrounding whitespace, including a trailing newline from a copied line, is removed
        // before the checks below.
        var line = text?.Trim();
        if (string.IsNullOrEmpty(line))
        {
            error = "No key was given.";
            return false;
        }
        // Checked before anything else, so private key text is refused with a specific message and
        // never parsed.
        if (line.Contains("PRIVATE KEY", StringComparison.OrdinalIgnoreCase))
        {
            error = "That is a private key. Paste the matching .pub file instead, and never share the private one.";
            return false;
        }
        // Only inner line breaks reach here, because Trim has already removed leading and trailing
        // ones.
        if (line.Contains('\n') || line.Contains('\r'))
        {
            error = "Paste one key, on one line.";
            return false;
        }

        var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length < 2)
        {
            error = "A key has the form \"ssh-ed25519 AAAA... comment\" — the type and the key are both needed.";
            return false;
        }

        var type = parts[0];
        if (!KnownTypes.Contains(type))
        {
            error = $"\"{type}\" is not a key type this tool recognises. Use an ed25519 key: ssh-keygen -t ed25519.";
            return false;
        }

        byte[] blob;
        try
        {
            blob = Convert.FromBase64String(parts[1]);
        }
        catch (FormatException)
        {
            error = "The key data is not valid base64. Copy the whole line from the .pub file.";
            return false;
        }
        // Eight bytes is the smallest blob that can hold a 4-byte length followed by some type
        // name.
        if (blob.Length < 8)
        {
            error = "The key data is too short to be a key.";
            return false;
        }

        // The blob must start with a length-prefixed copy of the same type name. A mismatch,
        // or a blob that does not decode, is a malformed or unsafe key and is refused.
        var nameLength = BinaryPrimitives.ReadInt32BigEndian(blob);
        // The limit blob.Length - 4 keeps the name inside the blob after its 4-byte prefix, and a
        // negative value read from the high bit is refused.
        if (nameLength <= 0 || nameLength > blob.Length - 4)
        {
            error = "The key data is damaged. Copy the whole line from the .pub file.";
            return false;
        }
        // Decoding as ASCII means a name with non-ASCII bytes can never equal a type in
        // KnownTypes.
        var nameInsideBlob = Encoding.ASCII.GetString(blob, 4, nameLength);
        if (!string.Equals(nameInsideBlob, type, StringComparison.Ordinal))
        {
            error = $"The key says it is {type} but its data is {nameInsideBlob}. Copy one complete line.";
            return false;
        }

        // The comment is rebuilt with single spaces, so tabs or runs of spaces in the original are
        // not kept.
        var comment = parts.Length > 2 ? string.Join(' ', parts.Skip(2)) : null;
        // The base64 is stored exactly as written, so SameKeyAs compares text and not decoded
        // bytes.
        key = new PublicKey(type, parts[1], comment);
        return true;
    }

    /// <summary>
    /// The key from what a person gives: the key line itself, the path of a .pub file, or an
    /// address that serves it (https://github.com/&lt;username&gt;.keys). The first key found is taken.
    /// </summary>
    public static bool TryLoad(string? text, out PublicKey? key, out string? error)
    {
        var given = text?.Trim() ?? "";
        if (Uri.TryCreate(given, UriKind.Absolute, out var uri) && (uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeHttp))
            return TryFetch(uri, out key, out error);
        if (given.Length > 0 && File.Exists(given))
        {
            key = null;
            try
            {
                var keys = ParseFile(File.ReadAllLines(given));
                key = keys.FirstOrDefault();
                error = key is null ? $"{given} holds no public key. Give the .pub file, not the private key." : null;
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                error = $"Could not read {given}: {e.Message}";
            }
            return key is not null;
        }
        return TryParse(given, out key, out error);
    }

    /// <summary>
    /// A small HTTP fetch of a public key listing, such as a GitHub .keys address; the first
    /// key found is returned.
    /// </summary>
    private static bool TryFetch(Uri uri, out PublicKey? key, out string? error)
    {
        key = null;
        try
        {
            // GetStringAsync reports the 10-second timeout as TaskCanceledException, which the
            // catch below turns into a timeout message.
            using var fetchClient = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
            fetchClient.DefaultRequestHeaders.UserAgent.ParseAdd("SafeSetup-check");
            // .keys is plain text in the same format the rest of this file parses; the text
            // reaches the same TryParse check as anything a person pastes.
            var listing = fetchClient.GetStringAsync(uri).GetAwaiter().GetResult();
            // Lines that fail to parse are dropped by ParseFile, so a listing with no valid key
            // gives an empty list rather than an error.
            var keys = ParseFile(listing.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries));
            if (keys.Count == 0)
            {
                error = $"{uri} did not contain a public key. For GitHub, the address is https://github.com/<username>.keys";
                return false;
            }
            // Only the first valid key in the listing is returned; any later keys are ignored.
            key = keys[0];
            error = null;
            return true;
        }
        catch (Exception fetchFailure) when (fetchFailure is HttpRequestException or TaskCanceledException or InvalidOperationException)
        {
            error = $"Could not fetch {uri}: {(fetchFailure is TaskCanceledException ? "the request timed out" : fetchFailure.Message)}";
            return false;
        }
    }

    /// <summary>One parsed line per key in a .pub/authorized_keys/.keys file; blank and # lines skipped.</summary>
    public static List<PublicKey> ParseFile(IEnumerable<string> lines)
    {
        var keys = new List<PublicKey>();
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;

            // authorized_keys lines may carry options (restrict, no-port-forwarding, ...) in
            // front of the type; the key is read from the first known type onwards. Lines
            // that do not parse are skipped.
            var parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            // The first element that exactly matches a known type is taken as the start of the
            // key, and any options before it are dropped.
            var typeAt = Array.FindIndex(parts, KnownTypes.Contains);
            // The error text is discarded, so a bad line is skipped silently and never stops the
            // rest of the file.
            if (typeAt >= 0 && TryParse(string.Join(' ', parts.Skip(typeAt)), out var parsed, out _) && parsed is not null)
                keys.Add(parsed);
        }
        return keys;
    }
}
