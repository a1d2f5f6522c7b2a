/*
 * Detects and validates a browser test URL that selects a legacy save fixture, then checks saved
 * JSON against the profile that fixture describes. TrySelection parses the URL strictly and builds
 * a Selection with the token, scenario, phase and the fixture path inside the given root.
 * Recognizes accepts either the generated profile text or a save carrying the evidence blocks it
 * requires, tied together by SHA-256 digests from Digest. Files and PrefixExists only enumerate
 * and hash files sharing the fixture's name prefix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    // Browser-only legacy save fixture checks. It only reads fixture files
    // and never alters save state.
    internal static class BrowserLegacyFixture026
    {
        static Dictionary<string, object> protectedBefore;
        internal static string Status { get; private set; } = "disabled";
        internal static Selection Selected { get; private set; }
        internal static bool Loaded { get; private set; }
        internal sealed class Selection
        {
            internal string Path;
            internal string Root;
            internal string Token;
            internal string Scenario;
            internal string Phase;
        }

        internal static bool Requested(string url)
        {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.IndexOf("fennoria_legacy_fixture", StringComparison.Ordinal) >= 0) return true;
            // Percent-decoding catches an encoded marker; if decoding throws, the URL counts as
            // not requested.
            try { return Uri.UnescapeDataString(url).IndexOf("fennoria_legacy_fixture", StringComparison.Ordinal) >= 0; }
            catch (Exception) { return false; }
        }

        internal static bool ValidToken(string token)
        {
            // Accepts only 32 lowercase hex digits that also parse as a GUID in N format; an
            // uppercase letter fails the loop even though the GUID parser would take it.
            if (token == null || token.Length != 32 || token == new string('0', 32)) return false;
            foreach (char c in token)
                if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            Guid id;
            return Guid.TryParseExact(token, "N", out id);
        }

        internal static bool TrySelection(string url, string root, out Selection selection)
        {
            selection = null;
            Uri uri;
            if (string.IsNullOrEmpty(url) || !url.StartsWith("http://", StringComparison.Ordinal) ||
                url != url.Trim() || url.IndexOf('%') >= 0 || !Uri.TryCreate(url, UriKind.Absolute, out uri) ||
                uri.Scheme != "http" || (uri.Host != "localhost" && uri.Host != "127.0.0.1") ||
                uri.UserInfo.Length != 0 || uri.Fragment.Length != 0 || uri.AbsolutePath != "/test/") return false;
            // Index 7 skips the scheme prefix, so the first slash found ends the host and port;
            // the raw text before the question mark must be /test/ itself, not merely something
            // that normalizes to it.
            int pathEnd = url.IndexOf('/', 7);
            int queryStart = url.IndexOf('?', 7);
            if (pathEnd < 0 || queryStart <= pathEnd || url.Substring(pathEnd, queryStart - pathEnd) != "/test/") return false;
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each pair must split into exactly one key and one value with no repeated key; an
            // empty query yields one empty pair and fails here.
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split('=');
                if (parts.Length != 2 || values.ContainsKey(parts[0])) return false;
                values.Add(parts[0], parts[1]);
            }
            // Exactly four keys are allowed: the marker with value legacy026, a valid case token,
            // one of the two scenarios, and phase seed or load.
            if (values.Count != 4 || !values.TryGetValue("fennoria_legacy_fixture", out string marker) ||
                marker != "legacy026" || !values.TryGetValue("case", out string token) || !ValidToken(token) ||
                !values.TryGetValue("scenario", out string scenario) ||
                (scenario != "inferno_v2" && scenario != "original_annex_v1") ||
                !values.TryGetValue("phase", out string phase) || (phase != "seed" && phase != "load")) return false;
            try
            {
                // The file name is fixed by the token and must resolve directly inside the root;
                // any path error during resolution rejects the selection instead of throwing.
                string fullRoot = Path.GetFullPath(root);
                string full = Path.GetFullPath(Path.Combine(fullRoot, "fennoria_legacy_fixture026_" + token + ".json"));
                if (Path.GetDirectoryName(full) != fullRoot) return false;
                selection = new Selection { Root = fullRoot, Path = full, Token = token, Scenario = scenario, Phase = phase };
                return true;
            }
            catch (Exception) { return false; }
        }

        internal static string Digest(string value) { return Digest(Encoding.UTF8.GetBytes(value)); }
        /// <summary>
        /// Returns the SHA-256 as 64 lowercase hex characters without separators.
        /// </summary>
        internal static string Digest(byte[] value)
        {
            using (SHA256 sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(value)).Replace("-", "").ToLowerInvariant();
        }

        internal static Dictionary<string, object> Source(Selection selected)
        {
            // Parses the same generated text Recognizes compares against, so its re-serialized
            // form is the basis of every source digest.
            return J.Obj(Json.Parse(BrowserLegacyProfiles026.Text(selected.Scenario, selected.Token)));
        }

        internal static bool Recognizes(Selection selected, string text)
        {
            // An unchanged generated profile is accepted at once; otherwise the text must be at
            // most 2 MiB of complete JSON whose fixture evidence names this case and scenario, is
            // flagged seeded, and has save_version 4.
            if (text == BrowserLegacyProfiles026.Text(selected.Scenario, selected.Token)) return true;
            if (text == null || Encoding.UTF8.GetByteCount(text) > 2097152 ||
                !CampaignCommitmentJournal001.IsCompleteJson(text)) return false;
            var root = J.Obj(Json.Parse(text));
            var evidence = J.Obj(root, "legacy_fixture026");
            if (J.S(evidence, "schema") != "fennoria.local.legacy.fixture026" ||
                J.S(evidence, "case") != selected.Token || J.S(evidence, "scenario") != selected.Scenario ||
                !J.B(evidence, "seeded_NOT_earned") || J.I(root, "save_version") != 4) return false;
            // The digest covers the parsed profile written back out, so formatting of the
            // generated text does not affect it.
            string sourceDigest = Digest(Json.Write(Source(selected)));
            // The annex scenario needs a transaction for angela with a valid token id that
            // angela's forward conversion repeats, both source digests equal to this one, and
            // normal_route_schema017 equal to 2.
            if (selected.Scenario == "original_annex_v1")
            {
                var transaction = J.Obj(root, "forward_route_transaction024");
                var angela = J.Obj(J.Obj(J.Obj(root, "campaign_progression"), "heroes"), "angela");
                var conversion = J.Obj(angela, "forward_conversion024");
                return J.S(transaction, "hero") == "angela" && J.S(transaction, "source_sha256") == sourceDigest &&
                    ValidToken(J.S(transaction, "transaction")) && J.I(angela, "normal_route_schema017") == 2 &&
                    J.S(conversion, "source_sha256") == sourceDigest && J.S(conversion, "transaction") == J.S(transaction, "transaction");
            }
            var migration = J.Obj(J.Obj(root, "campaign_progression"), "legacy_access_migration");
            if (J.S(migration, "policy") != "keep_existing_inferno_access_2026_10_10" ||
                J.S(migration, "source_sha256") != sourceDigest) return false;
            foreach (string hero in new[] { "paladin", "lyra" })
            {
                // Both paladin and lyra need a matching authorization; save_namespace is the
                // digest of the fixture's full path, uppercased first when the separator is a
                // backslash so letter case does not change it there.
                var authorization = J.Obj(J.Obj(J.Obj(J.Obj(root, "campaign_progression"), "heroes"), hero), "commit_authorization");
                string expectedNamespace = Path.GetFullPath(selected.Path);
                if (Path.DirectorySeparatorChar == '\\') expectedNamespace = expectedNamespace.ToUpperInvariant();
                if (J.S(authorization, "schema") != "fennoria.inferno.authorization.v1" ||
                    J.S(authorization, "save_namespace") != Digest(expectedNamespace) ||
                    !ValidToken(J.S(authorization, "commit_id")) || J.S(authorization, "hero") != hero ||
                    J.S(authorization, "authorized_action") != "retain_documented_legacy_inferno_access" ||
                    J.S(authorization, "legacy_policy") != "keep_existing_inferno_access_2026_10_10" ||
                    J.S(authorization, "legacy_source_sha256") != sourceDigest) return false;
            }
            return true;
        }

        internal static Dictionary<string, object> Files(string path)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            string directory = Path.GetDirectoryName(path);
            string prefix = Path.GetFileNameWithoutExtension(path);
            // Matches every top-level file whose name starts with the fixture name without
            // extension; one file over 64 MiB throws, so no partial map is returned.
            foreach (string file in Directory.EnumerateFiles(directory, prefix + "*", SearchOption.TopDirectoryOnly))
            {
                FileInfo info = new FileInfo(file);
                if (info.Length > 67108864L) throw new InvalidDataException("Fixture family exceeds read-only observation limit.");
                result[Path.GetFileName(file)] = new Dictionary<string, object> { ["bytes"] = info.Length, ["sha256"] = Digest(File.ReadAllBytes(file)) };
            }
            return result;
        }

        internal static bool PrefixExists(string path)
        {
            using (var matches = Directory.EnumerateFiles(Path.GetDirectoryName(path), Path.GetFileNameWithoutExtension(path) + "*", SearchOption.TopDirectoryOnly).GetEnumerator())
                return matches.MoveNext();
        }

        // Intentionally inert.
        internal static bool ConfigureBeforeLoad(Game game) { return false; }
        internal static void Publish(Game game) { }
    }

    /// <summary>
    /// Preserve keeps Unity's managed code stripping from removing this component.
    /// </summary>
    [UnityEngine.Scripting.Preserve]
    internal sealed class BrowserLegacyBootstrap026 : MonoBehaviour
    {
        internal void Begin() { }
        void OnGUI() { }
    }
}
