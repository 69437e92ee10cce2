using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;

namespace BelneVik.Core.Xray;

/// <summary>
/// Parses <c>vmess://</c> share URLs into typed profiles. Two encodings share this one
/// scheme: the V2RayN format (whole payload base64 of a JSON object after the scheme)
/// and the standard URL form (userinfo carries the UUID).
/// </summary>
public static class VmessParser
{
    /// <summary>
    /// uri must be non-null because Trim is called on it directly. Every rejected link surfaces as
    /// ShareUrlParseException.
    /// </summary>
    public static VmessProfile Parse(string uri)
    {
        var t = uri.Trim();
        if (!t.StartsWith("vmess://", StringComparison.OrdinalIgnoreCase))
        {
            throw new ShareUrlParseException("not a vmess:// URI");
        }

        var afterScheme = t.Substring(8);
        // The fragment is dropped only for the form decision and the base64 body; the standard
        // form still receives the full trimmed URI, fragment included.
        var hashIdx = afterScheme.IndexOf('#');
        var withoutFrag = hashIdx < 0 ? afterScheme : afterScheme.Substring(0, hashIdx);

        // A link is standard URL form if its pre-fragment body has a userinfo '@' —
        // checked before any base64 work, since a base64 payload can never contain '@'.
        return withoutFrag.Contains('@')
            ? ParseStandard(t)
            : ParseV2RayN(t, withoutFrag);
    }

    // The V2RayN payload: whole-string base64 of a JSON object.
    private static VmessProfile ParseV2RayN(string originalUri, string b64)
    {
        // Whitespace goes first so the padding count below counts only base64 characters.
        var stripped = new string(b64.Where(c => !char.IsWhiteSpace(c)).ToArray());
        // Maps the URL-safe alphabet onto the standard one that FromBase64String expects.
        var urlSafeNormalized = stripped.Replace('-', '+').Replace('_', '/');
        // Pads to a multiple of four: length 10 gets (4 - 2) % 4 = 2 '=', length 12 gets none. A
        // remainder of 1 cannot be fixed by padding and fails below.
        var padded = urlSafeNormalized + new string('=', (4 - urlSafeNormalized.Length % 4) % 4);
        byte[] bytes;
        JsonDocument doc;
        try
        {
            bytes = Convert.FromBase64String(padded);
        }
        catch (FormatException ex)
        {
            throw new ShareUrlParseException("vmess payload not base64-decodable", ex);
        }

        try
        {
            // Invalid UTF-8 sequences become replacement characters rather than throwing, so bad
            // bytes surface as a JSON error or as odd field text.
            doc = JsonDocument.Parse(Encoding.UTF8.GetString(bytes));
        }
        catch (JsonException ex)
        {
            throw new ShareUrlParseException("vmess payload isn't JSON", ex);
        }

        using (doc)
        {
            // A non-object payload (e.g. "vmess://ew==" decodes to "{") must surface as
            // ShareUrlParseException, not an InvalidOperationException from GetProperty.
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw new ShareUrlParseException("vmess payload isn't a JSON object");
            }

            // Only a string-valued id counts; a numeric id is treated as missing.
            var id = JStr(root, "id");
            if (string.IsNullOrEmpty(id))
            {
                throw new ShareUrlParseException("vmess: missing id");
            }

            var address = JStr(root, "add");
            if (string.IsNullOrEmpty(address))
            {
                throw new ShareUrlParseException("vmess: missing add");
            }

            var portRaw = JIntFlexible(root, "port");
            // Absent, non-numeric, zero and negative ports are all rejected here.
            if (portRaw is null or <= 0)
            {
                throw new ShareUrlParseException("vmess: missing/invalid port");
            }

            var port = portRaw.Value;
            // An empty or absent net means tcp, and an empty or absent tls means no security.
            var transport = TransportParser.Parse(NonEmpty(JStr(root, "net"), "tcp"));
            var security = SecurityParser.Parse(NonEmpty(JStr(root, "tls"), "none"));
            var host = JStr(root, "host"); // HTTP header (ws) / upstream host
            // SNI falls back from sni to host to address, e.g. host "cdn.example" with no sni
            // gives "cdn.example".
            var sni = NonEmpty(JStr(root, "sni"), NonEmpty(host, address));
            var path = NonEmpty(JStr(root, "path"), "/");

            RealitySettings reality = null;
            if (security == Security.Reality)
            {
                // Only pbk is mandatory for reality; fp, sid and spx default to empty strings.
                var publicKey = JStr(root, "pbk") ?? "";
                if (publicKey.Length == 0)
                {
                    throw new ShareUrlParseException("vmess+reality requires publicKey (pbk)");
                }

                reality = new RealitySettings(
                    sni,
                    JStr(root, "fp") ?? "",
                    publicKey,
                    JStr(root, "sid") ?? "",
                    JStr(root, "spx") ?? "");
            }

            TlsSettings tls = null;
            if (security == Security.Tls)
            {
                var fp = JStr(root, "fp");
                // alpn "h2; http/1.1" splits to ["h2", "http/1.1"]. allowInsecure is on only for
                // the exact string "1", so JSON true or the number 1 leave it off.
                tls = new TlsSettings(
                    sni,
                    string.IsNullOrEmpty(fp) ? null : fp,
                    (JStr(root, "alpn") ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries),
                    JStr(root, "allowInsecure") == "1",
                    null,
                    null,
                    null);
            }

            XhttpSettings xhttp = null;
            if (transport == Transport.Xhttp)
            {
                // "extra" may be an object or a JSON-encoded string; an object is
                // re-serialized so the canonical value stays a string.
                string extra;
                if (root.TryGetProperty("extra", out var extraElem))
                {
                    switch (extraElem.ValueKind)
                    {
                        case JsonValueKind.Object:
                            extra = extraElem.GetRawText();
                            break;
                        case JsonValueKind.String:
                            var s = extraElem.GetString();
                            // An empty extra string is stored as null, the same as an absent one.
                            extra = (s != null && s.Length > 0) ? s : null;
                            break;
                        default:
                            extra = null;
                            break;
                    }
                }
                else
                {
                    extra = null;
                }

                xhttp = new XhttpSettings(
                    string.IsNullOrEmpty(host) ? null : host,
                    path,
                    NonEmpty(JStr(root, "mode"), "auto"),
                    extra);
            }

            // Network settings ride ONLY under the matching network discriminator.
            WsSettings ws = null;
            GrpcSettings grpc = null;
            if (transport == Transport.Ws)
            {
                ws = new WsSettings(
                    string.IsNullOrEmpty(host) ? null : host, path, null, 0);
            }

            if (transport == Transport.Grpc)
            {
                // The service name takes the raw path without the "/" default used by ws and
                // xhttp. Multi mode needs mode to be exactly "multi".
                grpc = new GrpcSettings(
                    JStr(root, "path") ?? "",
                    JStr(root, "mode") == "multi",
                    null,
                    0,
                    null,
                    0,
                    0,
                    false);
            }

            StreamSettings canonical = new StreamSettings(transport, security, reality, tls, xhttp, ws, grpc, null, null, null);

            // Unreadable or absent aid gives 0, an empty scy gives auto, and an empty ps gives no
            // tag; this form never sets Description.
            return new VmessProfile(
                id,
                address,
                port,
                canonical,
                AlterId: JIntFlexible(root, "aid") ?? 0,
                Cipher: NonEmpty(JStr(root, "scy"), "auto"),
                Tag: NonEmptyOrNull(JStr(root, "ps")),
                OriginalUri: originalUri);
        }
    }

    // The standard URL form shares VLESS's grammar — only the userinfo maps
    // differently — so delegate rather than keep a second copy of the parse logic.
    private static VmessProfile ParseStandard(string uri)
    {
        // StripPrefix semantics: replace just the leading scheme characters.
        var vless = VlessParser.Parse("vless://" + uri.Substring(8));
        // The URL form carries no alterId or cipher, so these take their defaults. OriginalUri
        // keeps the vmess URI, not the rewritten vless one.
        return new VmessProfile(
            vless.Uuid,
            vless.Address,
            vless.Port,
            vless.StreamSettings,
            0,
            "auto",
            vless.Tag,
            vless.Description,
            uri);
    }

    private static string JStr(JsonElement o, string prop)
    {
        // Non-string values give null, so callers treat them like absent fields.
        return (o.TryGetProperty(prop, out var v) && v.ValueKind == JsonValueKind.String)
            ? v.GetString() : null;
    }

    /// <summary>
    /// Lenient int read: aid/port may ride as JSON strings or as JSON numbers —
    /// accept both; null when neither (caller defaults).
    /// </summary>
    private static int? JIntFlexible(JsonElement o, string prop)
    {
        if (!o.TryGetProperty(prop, out var v))
        {
            return null;
        }

        switch (v.ValueKind)
        {
            case JsonValueKind.String:
                // "80" parses to 80; text such as "80a" gives null.
                return int.TryParse(v.GetString(), out var s) ? s : null;
            case JsonValueKind.Number:
                // Numbers outside the Int32 range give null rather than throwing.
                return v.TryGetInt32(out var n) ? n : null;
            default:
                return null;
        }
    }

    private static string NonEmpty(string value, string fallback)
    {
        return string.IsNullOrEmpty(value) ? fallback : value;
    }

    private static string NonEmptyOrNull(string value)
    {
        return string.IsNullOrEmpty(value) ? null : value;
    }
}
