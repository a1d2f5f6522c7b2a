/*
 * Recognises and strictly parses a localhost test URL that selects one gear fixture case, then
 * guards that case's files under a root directory: a reservation, a proof and the primary JSON,
 * all sharing one file-name prefix. TrySelection turns the URL into a Selection. The other helpers
 * read the static Selected property and return false or null while it is null. Reservation and
 * proof texts carry the case token, hero and Unity build GUID, and ValidateLoad checks
 * reservation, proof and primary in that order. The observation methods hash file families so
 * callers can compare states before and after a run.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

namespace SeltaVik {
    internal static class BrowserGearFixture016 {
        /// <summary>
        /// Root is the full directory path and Path is the case's primary JSON file inside it;
        /// Token, Hero and Phase are the validated query values.
        /// </summary>
        internal sealed class Selection {
            internal string Root; internal string Path; internal string Token; internal string Hero; internal string Phase;
        }

        /// <summary>
        /// Read by ApprovedFor and cleared by DisableApproval.
        /// </summary>
        static bool authorized;
        static bool selectedNamespace;
        /// <summary>
        /// Reported unchanged as the "before" half of ProtectedObservation.
        /// </summary>
        static Dictionary<string, object> protectedBefore;
        internal static Selection Selected { get; private set; }
        internal static string Status { get; private set; } = "disabled";
        /// <summary>
        /// Lowercase SHA-256 hex, set from the proof by ValidateLoad or computed by CreateProof.
        /// </summary>
        internal static string SeedBuildDigest { get; private set; } = "";

        /// <summary>
        /// Coarse check for whether a URL mentions the fixture marker, possibly hidden by repeated
        /// percent-encoding. Each pass searches and then unescapes. It returns false only when
        /// unescaping stops changing the text and the marker never appeared. It returns true for
        /// very long input, unescape failures or running out of passes. For "%2541" the passes give
        /// "%41", then "A", then no change, so the result is false.
        /// </summary>
        internal static bool Requested(string url) {
            if (string.IsNullOrEmpty(url)) return false;
            if (url.Length > 8192) return true; string current = url;
            for (int i = 0; i <= url.Length / 2; i++) {
                if (current.IndexOf("fennoria_gear_fixture", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                try { string next = Uri.UnescapeDataString(current); if (next == current) return false; current = next; }
                catch (Exception) { return true; }
            } return true;
        }
        /// <summary>
        /// Accepts only 32 lowercase hex digits that also parse as a GUID in "N" format; uppercase
        /// is rejected even though Guid parsing alone would allow it.
        /// </summary>
        internal static bool Token(string value) {
            if (value == null || value.Length != 32 || value == new string('0', 32)) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            Guid parsed; return Guid.TryParseExact(value, "N", out parsed);
        }
        internal static bool HeroName(string value) { return value == "seltavik" || value == "paladin" || value == "codebreaker" || value == "lyra" || value == "angela"; }
        /// <summary>
        /// Same 64-character lowercase hex shape that Digest produces.
        /// </summary>
        internal static bool Hash(string value) {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if ((c < '0' || c > '9') && (c < 'a' || c > 'f')) return false;
            return true;
        }

        internal static bool TrySelection(string url, string root, out Selection selected) {
            selected = null;
            const string host = "http://", path = "/test/";
            // Rejecting any '%' means the raw text and the decoded Uri parts cannot differ by
            // escaping, which lets the raw-string checks below stand in for parsed ones.
            if (string.IsNullOrEmpty(url) || !url.StartsWith(host, StringComparison.Ordinal) || url != url.Trim() || url.IndexOf('%') >= 0) return false;
            Uri parsed; if (!Uri.TryCreate(url, UriKind.Absolute, out parsed) || parsed.Scheme != "http" || (parsed.Host != "localhost" && parsed.Host != "127.0.0.1") || parsed.UserInfo.Length != 0 || parsed.Fragment.Length != 0 || parsed.AbsolutePath != path) return false;
            // The parsed AbsolutePath is normalised, so the raw text between the first slash after
            // the scheme and the '?' is checked again. A missing '?' makes question negative and
            // fails here.
            int slash = url.IndexOf('/', host.Length), question = url.IndexOf('?', host.Length);
            if (slash < 0 || question <= slash || url.Substring(slash, question - slash) != path) return false;
            string authority = url.Substring(host.Length, slash - host.Length);
            // A port is optional; when present it must be 1 to 65535, written in digits with no
            // leading zero, so "localhost:080" and "localhost:" both fail.
            if (authority != "localhost" && authority != "127.0.0.1") {
                string hostName = authority.StartsWith("localhost:", StringComparison.Ordinal) ? "localhost" : authority.StartsWith("127.0.0.1:", StringComparison.Ordinal) ? "127.0.0.1" : null;
                if (hostName == null) return false;
                string port = authority.Substring(hostName.Length + 1);
                if (port.Length == 0 || port.Length > 5 || port[0] == '0') return false;
                foreach (char c in port) if (c < '0' || c > '9') return false;
                int parsedPort; if (!int.TryParse(port, out parsedPort) || parsedPort < 1 || parsedPort > 65535) return false;
            }
            var fields = new Dictionary<string, string>(StringComparer.Ordinal);
            // Every pair needs exactly one '=' and a key not seen before; an empty pair from a
            // trailing '&', or an '=' inside a value, fails the whole URL.
            foreach (string pair in parsed.Query.TrimStart('?').Split('&')) {
                string[] kv = pair.Split('='); if (kv.Length != 2 || fields.ContainsKey(kv[0])) return false; fields.Add(kv[0], kv[1]);
            }
            string schema, caseToken, hero, phase;
            // Exactly four keys are allowed, so any extra parameter rejects the URL even when the
            // required ones are valid.
            if (fields.Count != 4 || !fields.TryGetValue("fennoria_gear_fixture", out schema) || schema != "gear016" || !fields.TryGetValue("case", out caseToken) || !Token(caseToken) || !fields.TryGetValue("hero", out hero) || !HeroName(hero) || !fields.TryGetValue("phase", out phase) || (phase != "seed" && phase != "load")) return false;
            // The file name is built from the token and must resolve directly inside the root;
            // path errors from GetFullPath become false.
            try { string fullRoot = System.IO.Path.GetFullPath(root), path2 = System.IO.Path.GetFullPath(System.IO.Path.Combine(fullRoot, "fennoria_gear_fixture016_" + caseToken + ".json")); if (System.IO.Path.GetDirectoryName(path2) != fullRoot) return false; selected = new Selection { Root = fullRoot, Path = path2, Token = caseToken, Hero = hero, Phase = phase }; return true; }
            catch (Exception) { return false; }
        }
        internal static string Digest(string value) { return Digest(System.Text.Encoding.UTF8.GetBytes(value)); }
        static string Digest(byte[] value) { using (SHA256 hash = System.Security.Cryptography.SHA256.Create()) return BitConverter.ToString(hash.ComputeHash(value)).Replace("-", "").ToLowerInvariant(); }
        static string Prefix(string path) { return System.IO.Path.GetFileNameWithoutExtension(path); }
        /// <summary>
        /// True if any file or directory beside the primary starts with its name minus ".json",
        /// which also matches the reservation and proof files.
        /// </summary>
        internal static bool PrefixExists(string path) { using (var entries = System.IO.Directory.EnumerateFileSystemEntries(System.IO.Path.GetDirectoryName(path), Prefix(path) + "*").GetEnumerator()) return entries.MoveNext(); }
        static string ReservationPath(Selection s) { return s.Path + ".gear016-reservation"; }
        static string ProofPath(Selection s) { return s.Path + ".gear016-proof"; }
        /// <summary>
        /// Compared later as exact text, so changing a field or its order here makes reservation
        /// files written with the earlier text fail ValidateLoad and OnlyReservation.
        /// </summary>
        static string Reservation(Selection s) { var d = new Dictionary<string, object>(); d.Add("schema", "fennoria.local.gear.reservation016"); d.Add("case", s.Token); d.Add("hero", s.Hero); d.Add("seeded_NOT_earned", true); d.Add("build_guid", Application.buildGUID); return Json.Write(d); }
        /// <summary>
        /// FileMode.CreateNew throws if the file already exists, so an existing reservation or
        /// proof is never overwritten.
        /// </summary>
        static void CreateNew(string path, string text) {
            byte[] data = Encoding.UTF8.GetBytes(text);
            using (var stream = new System.IO.FileStream(path, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write, System.IO.FileShare.None)) { stream.Write(data, 0, data.Length); stream.Flush(); }
        }
        /// <summary>
        /// Throws InvalidDataException for a missing, empty or over-limit file before reading it;
        /// max is a byte count.
        /// </summary>
        static string ReadBounded(string path, int max) { var info = new System.IO.FileInfo(path); if (!info.Exists || info.Length < 1 || info.Length > max) throw new System.IO.InvalidDataException("bounded_private_file"); return System.IO.File.ReadAllText(path, Encoding.UTF8); }
        /// <summary>
        /// True only when the case's prefix family holds exactly one entry, the reservation, and
        /// its text matches Reservation. A primary or proof file already present makes it false,
        /// and a reservation of bad size throws from ReadBounded.
        /// </summary>
        internal static bool OnlyReservation() {
            if (Selected == null) return false; int seen = 0;
            foreach (string path in System.IO.Directory.EnumerateFileSystemEntries(Selected.Root, Prefix(Selected.Path) + "*")) { if (path != ReservationPath(Selected)) return false; seen++; }
            return seen == 1 && ReadBounded(ReservationPath(Selected), 4096) == Reservation(Selected);
        }
        /// <summary>
        /// Checks run reservation, then proof (16 KiB cap), then primary (4 MiB cap), and each
        /// failure throws InvalidDataException with its own tag. The primary must be complete JSON
        /// whose class is the hero, with has_run true and a non-empty loadout entry for that hero.
        /// SeedBuildDigest changes only after all of this passes.
        /// </summary>
        static void ValidateLoad(Selection s) {
            if (ReadBounded(ReservationPath(s), 4096) != Reservation(s)) throw new System.IO.InvalidDataException("private_reservation_identity");
            var proof = J.Obj(Json.Parse(ReadBounded(ProofPath(s), 16384)));
            if (J.S(proof, "schema", "") != "fennoria.local.gear.proof016" || J.S(proof, "case", "") != s.Token || J.S(proof, "hero", "") != s.Hero || !J.B(proof, "seeded_NOT_earned", false) || J.S(proof, "build_guid", "") != Application.buildGUID || !Hash(J.S(proof, "seed_primary_sha256", "")) || !Hash(J.S(proof, "seed_build_sha256", ""))) throw new System.IO.InvalidDataException("private_proof_identity");
            string text = ReadBounded(s.Path, 4194304);
            if (!CampaignCommitmentJournal001.IsCompleteJson(text)) throw new System.IO.InvalidDataException("private_primary_incomplete");
            var data = J.Obj(Json.Parse(text));
            if (J.S(data, "class", "") != s.Hero || !J.B(data, "has_run", false) || J.Obj(data, "loadout").Count == 0 || J.Obj(J.Obj(data, "loadout"), s.Hero).Count == 0) throw new System.IO.InvalidDataException("private_primary_owner");
            SeedBuildDigest = J.S(proof, "seed_build_sha256", "");
        }
        /// <summary>
        /// Snapshots every file whose name starts with "seltavik" as a map from name to byte count
        /// and SHA-256.
        /// </summary>
        static Dictionary<string, object> ProtectedNow(string root) {
            var result = new Dictionary<string, object>(); long total = 0;
            foreach (string path in System.IO.Directory.EnumerateFiles(root, "seltavik*")) {
                var info = new System.IO.FileInfo(path); total += info.Length;
                // Limits are 128 files, 32 MiB per file and 64 MiB in total. The running total
                // already includes the current file, so the file that crosses a limit throws
                // before it is hashed.
                if (result.Count >= 128 || info.Length > 33554432 || total > 67108864) throw new System.IO.InvalidDataException("protected_family_read_limit");
                result.Add(System.IO.Path.GetFileName(path), new Dictionary<string, object>{{"bytes", info.Length},{"sha256", Digest(System.IO.File.ReadAllBytes(path))}});
            }
            return result;
        }
        internal static Dictionary<string, object> ProtectedObservation() { return Selected == null ? null : new Dictionary<string, object>{{"before", protectedBefore},{"now", ProtectedNow(Selected.Root)}}; }
        /// <summary>
        /// Same snapshot and limits as ProtectedNow, but over the case's own prefix family, so the
        /// primary, reservation and proof all appear.
        /// </summary>
        internal static Dictionary<string, object> PrivateObservation() {
            if (Selected == null) return null;
            var result = new Dictionary<string, object>(); long total = 0;
            foreach (string path in System.IO.Directory.EnumerateFiles(Selected.Root, Prefix(Selected.Path) + "*")) {
                var info = new System.IO.FileInfo(path); total += info.Length;
                if (result.Count >= 128 || info.Length > 33554432 || total > 67108864) throw new System.IO.InvalidDataException("private_family_read_limit");
                result.Add(System.IO.Path.GetFileName(path), new Dictionary<string, object>{{"bytes", info.Length},{"sha256", Digest(System.IO.File.ReadAllBytes(path))}});
            }
            return result;
        }

        internal static bool ConfigureBeforeLoad(Game game) { return false; }
        internal static bool Active() { return false; }
        internal static bool ApprovedFor(string hero) { return authorized && Active() && Selected.Hero == hero; }
        /// <summary>
        /// Clears approval and records the reason in Status.
        /// </summary>
        internal static void DisableApproval(string reason) { authorized = false; Status = reason; }
        internal static void SetStatus(string value) { Status = value; }
        /// <summary>
        /// Requires the seed phase, a hero whose kind matches the selection and no existing proof;
        /// otherwise it throws.
        /// </summary>
        internal static void CreateProof(Hero hero) {
            if (!Active() || Selected.Phase != "seed" || hero == null || hero.kind != Selected.Hero || System.IO.File.Exists(ProofPath(Selected))) throw new InvalidOperationException("proof_requires_fresh_fixed_seed_owner");
            // The build digest hashes the hero's serialised snapshot, not the save file.
            SeedBuildDigest = Digest(Json.Write(hero.Snapshot()));
            // seed_primary_sha256 hashes the primary as decoded text re-encoded to UTF-8, not its
            // raw bytes.
            var proof = new Dictionary<string, object>(); proof.Add("schema", "fennoria.local.gear.proof016"); proof.Add("case", Selected.Token); proof.Add("hero", Selected.Hero); proof.Add("seeded_NOT_earned", true); proof.Add("build_guid", Application.buildGUID); proof.Add("seed_primary_sha256", Digest(ReadBounded(Selected.Path, 4194304))); proof.Add("seed_build_sha256", SeedBuildDigest);
            // CreateNew still throws if a proof appeared after the existence check above.
            CreateNew(ProofPath(Selected), Json.Write(proof));
        }
        internal static bool HasProof() { return Selected != null && System.IO.File.Exists(ProofPath(Selected)); }
    }

    sealed class BrowserGearControls016 : MonoBehaviour { internal Game Game; void OnGUI() {} }
    sealed class BrowserGearRefusal016 : MonoBehaviour { void OnGUI() {} }
}
