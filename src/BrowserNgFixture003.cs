/*
 * Holds two static helpers for a browser build. BrowserNgFixture003 accepts only a tightly shaped
 * loopback test URL and maps its case id to one JSON file under a given root. It also reports
 * SHA-256 digests and sizes of files, pairing recorded values with current ones.
 * BrowserPersistence002 hands out numbered Flush handles that Request completes on the spot as
 * acknowledged, updating the shared Status and Notice. Most of its other members are empty or
 * return constants.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik
{
    internal static class BrowserNgFixture003
    {
        internal static string FilePath { get; private set; } = "";
        internal static bool Enabled { get; private set; }
        internal static string Status { get; set; } = "disabled";
        internal static string SetupBuildDigest { get; set; } = "";
        private static Dictionary<string, object> protectedBefore = null;
        private static string persistentRoot = "";
        /// <summary>
        /// The empty first entry makes PrivatePrefixExists test the bare FilePath itself before its
        /// backup, temporary and commitment sidecar names.
        /// </summary>
        internal static readonly string[] Suffixes = {"", ".bak", ".tmp", ".inferno-commitments.json",
            ".inferno-commitments.json.bak", ".inferno-commitments.json.tmp",
            ".inferno-commitments.json.pending", ".inferno-commitments.json.pending.bak", ".inferno-commitments.json.pending.tmp"};
        internal static bool TryNamespace(string url, string root, out string path)
        {
            path = "";
            if (string.IsNullOrEmpty(url) || url.IndexOf('%') >= 0 || !Uri.TryCreate(url, UriKind.Absolute, out Uri uri)
                || uri.Scheme != "http" || (uri.Host != "localhost" && uri.Host != "127.0.0.1") || uri.UserInfo.Length > 0
                || uri.Fragment.Length > 0 || uri.AbsolutePath != "/test/") return false;
            string id = null; bool marker = false; var keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (string pair in uri.Query.TrimStart('?').Split('&'))
            {
                // Splitting on '=' must give exactly two parts, so a pair with no '=' or a second
                // '=' fails, and HashSet.Add rejects a repeated key. An empty query yields one
                // empty pair and fails here too.
                string[] kv = pair.Split('='); if (kv.Length != 2 || !keys.Add(kv[0])) return false;
                if (kv[0] == "fennoria_ng_fixture" && kv[1] == "entry003") marker = true;
                else if (kv[0] == "case") id = kv[1];
                else return false;
            }
            // The case id must be 32 characters of 0-9 or a-f only, and uppercase hex is refused,
            // so one id maps to one file name.
            if (!marker || id == null || id.Length != 32) return false;
            foreach (char c in id) if (!((c >= '0' && c <= '9') || (c >= 'a' && c <= 'f'))) return false;
            string directory = Path.GetFullPath(root), candidate = Path.GetFullPath(Path.Combine(directory, "fennoria_ng_fixture003_" + id + ".json"));
            // The combined file must sit directly in the root directory; comparing its parent with
            // the normalized root rejects any result that resolves elsewhere.
            if (Path.GetDirectoryName(candidate) != directory) return false;
            path = candidate; return true;
        }
        internal static void ConfigureBeforeLoad() { }
        internal static bool Active() { return false; }
        internal static bool PrivatePrefixExists()
        {
            foreach (string suffix in Suffixes) if (File.Exists(FilePath + suffix)) return true;
            return false;
        }
        /// <summary>
        /// Returns null for a missing file, otherwise its byte length and lowercase hex SHA-256,
        /// the shape ProtectedFiles puts under "now".
        /// </summary>
        internal static object FileDigest(string path)
        {
            if (!File.Exists(path)) return null;
            return new Dictionary<string, object>{["bytes"]=new FileInfo(path).Length,["sha256"]=Digest(File.ReadAllBytes(path))};
        }
        internal static string Digest(string text) { return Digest(Encoding.UTF8.GetBytes(text)); }
        /// <summary>
        /// Produces 64 lowercase hex characters: BitConverter emits dash-separated uppercase pairs,
        /// which are stripped and lowercased.
        /// </summary>
        private static string Digest(byte[] bytes)
        {
            using (var algorithm = SHA256.Create()) return BitConverter.ToString(algorithm.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
        }
        /// <summary>
        /// For each key in protectedBefore, resolved against persistentRoot, pairs the stored
        /// "before" value with a fresh FileDigest, which is null if the file is gone.
        /// </summary>
        internal static Dictionary<string, object> ProtectedFiles()
        {
            var output=new Dictionary<string,object>();
            foreach(var item in protectedBefore)
                output[item.Key]=new Dictionary<string,object>{["before"]=item.Value,["now"]=FileDigest(Path.Combine(persistentRoot,item.Key))};
            return output;
        }
    }

    public static class BrowserPersistence002
    {
        public sealed class Flush
        {
            internal int token; internal string path, transaction;
            public bool Done { get; internal set; } public bool Succeeded { get; internal set; }
            public bool Superseded { get; internal set; } public string Reason { get; internal set; } = "";
        }
        private static int nextToken;
        private static bool criticalBusy;
        public static bool CriticalBusy { get { return criticalBusy; } internal set { criticalBusy = value; } }
        public static bool StorageUnavailable { get { return false; } }
        public static void CheckInitialRead() { }
        public static bool Covers(string path, string transaction) { return true; }
        public static Flush Request(string path, string transaction) { return Request(path, transaction, false); }
        private static Flush Request(string path, string transaction, bool isOrdinary)
        {
            // Tokens start at 1 and rise by one per request; checked makes running past
            // int.MaxValue throw OverflowException instead of wrapping.
            var result = new Flush { token = nextToken = checked(nextToken + 1), path = path, transaction = transaction };
            // The handle is completed as successful before it is returned, so callers see Done and
            // Succeeded already true.
            Complete(result, true, "");
            return result;
        }
        public static void Receive(string message) { }
        private static void Complete(Flush result, bool success, string reason)
        {
            // A handle that is already Done is left as it is, so only the first completion sets
            // its outcome and the shared Status.
            if (result.Done) return; result.Succeeded = success; result.Reason = reason; result.Done = true;
            if (success) { Status = "acknowledged"; Notice = ""; }
            else { Status = "sync_failed"; Notice = "Browser storage did not acknowledge this save (" + reason
                + "). Keep this page open and retry. A primary save already committed in memory is not rolled back."; }
        }
        public static void OrdinaryWrite(string path, string transaction) { }
        public static void DeferOrdinaryWrite() { }
        public static void PollOrdinary() { }
        public static string Status { get; private set; } = "not_checked";
        public static string Notice { get; private set; } = "";
    }
}
