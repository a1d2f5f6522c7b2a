/*
 * Keeps a checksummed JSON journal beside a save file that records each hero's permanent Inferno
 * commitment, so a committed hero can be checked and recovered if the save is later damaged or
 * rolled back. Before a primary save, Authorize or AuthorizeLegacyAccess015 stamps an
 * authorization onto a hero record, and PreparePrimary writes a pending intent file.
 * ObservePrimarySaved then writes the primary journal of proofs and removes the confirmed intents,
 * while PrimaryRejected withdraws them if the save fails. On load, Reconcile, SelectFallbackSave
 * and CanContinue read the newest valid journal copy and promote pending intents that a save
 * already shows. They also restore authorizations and block play that conflicts with a commitment.
 * Outcomes go into one shared static status, keyed to the last save path passed to Set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace SeltaVik {
	/// <summary>Normal-file permanent no-return journal.</summary>
	public static class CampaignCommitmentJournal001 {
		/// <summary>
		/// Envelope schema for the primary journal; pending files use the same string with
		/// ".pending" appended, and Read rejects a file whose schema does not match its kind.
		/// </summary>
		public const string Schema = "fennoria.inferno.commitments.v1";
		public const string AuthorizationSchema = "fennoria.inferno.authorization.v1";
		public const string AuthorizationKey = "commit_authorization";
		/// <summary>
		/// 16 MiB (16 × 1024 × 1024) limit, checked against the file length in Read and against the
		/// sealed text's UTF-8 byte count in Seal.
		/// </summary>
		public const int MaxJournalBytes = 16777216;
		/// <summary>
		/// 3 MiB limit on one hero's authorization or proof JSON, checked when authorizing and
		/// again in Proof.
		/// </summary>
		public const int MaxHeroBytes = 3145728;
		/// <summary>
		/// Failure injection: TestFailWrite and TestFailPendingWrite make Write throw before
		/// touching disk for primary and pending journals, and TestCrashBeforeReplace throws after
		/// the primary temp is flushed but before it is installed.
		/// </summary>
		public static bool TestFailWrite, TestCrashBeforeReplace, TestFailPendingWrite;
		/// <summary>
		/// One status slot for the whole process; it belongs to statusPath, so the getters below
		/// report "not_checked", an empty notice and false for any other path.
		/// </summary>
		static string statusPath = "", status = "not_checked", notice = "";
		static bool protectedSave;
		/// <summary>
		/// For example "profile.json" gives "profile.json.inferno-commitments.json"; Read and Write
		/// add ".bak" and ".tmp" to this name.
		/// </summary>
		public static string PathFor(string savePath) { return savePath + ".inferno-commitments.json"; }
		public static string StatusFor(string savePath) { return statusPath == savePath ? status : "not_checked"; }
		public static string NoticeFor(string savePath) { return statusPath == savePath ? notice : ""; }
		public static bool ProtectedFor(string savePath) { return statusPath == savePath && protectedSave; }
		/// <summary>
		/// Captures every static field, including the injection flags, under the keys
		/// RestoreDiagnostics reads back.
		/// </summary>
		public static Dictionary<string, object> CaptureDiagnostics() {
			return new Dictionary<string, object>{ { "path", statusPath }, { "status", status }, { "notice", notice }, { "protected", protectedSave }, { "fail_write", TestFailWrite }, { "crash_before_replace", TestCrashBeforeReplace }, { "fail_pending_write", TestFailPendingWrite } };
		}
		/// <summary>
		/// Missing keys fall back to the same defaults ResetDiagnostics uses.
		/// </summary>
		public static void RestoreDiagnostics(Dictionary<string, object> d) {
			statusPath = J.S(d, "path", ""); status = J.S(d, "status", "not_checked"); notice = J.S(d, "notice", "");
			protectedSave = J.B(d, "protected", false); TestFailWrite = J.B(d, "fail_write", false);
			TestCrashBeforeReplace = J.B(d, "crash_before_replace", false); TestFailPendingWrite = J.B(d, "fail_pending_write", false);
		}
		public static void ResetDiagnostics() { statusPath = notice = ""; status = "not_checked"; protectedSave = false; TestFailWrite = TestCrashBeforeReplace = TestFailPendingWrite = false; }
		/// <summary>
		/// Marks the save as unprotected while it is being written, until ObservePrimarySaved,
		/// PrimaryRejected or PrimaryCommittedWithoutFinalize sets a final status.
		/// </summary>
		public static void BeginSave(string path) { Set(path, "primary_pending", "", false); }
		public static string PendingPathFor(string path) { return PathFor(path) + ".pending"; }
		static void Set(string path, string value, string message, bool fullyProtected) {
			statusPath = path; status = value; notice = message; protectedSave = fullyProtected;
		}
		/// <summary>
		/// Runs the value through Json.Clone before storing it, so records and builds put into
		/// authorizations and proofs are handled as values of their own.
		/// </summary>
		static Dictionary<string, object> Copy(Dictionary<string, object> value) { return J.Obj(Json.Clone(value)); }
		/// <summary>
		/// Lowercase hex SHA-256 of the UTF-8 bytes, always 64 characters; used for the envelope
		/// checksum and for save namespaces.
		/// </summary>
		static string Hash(string text) {
			using (SHA256 hash = SHA256.Create()) {
				byte[] raw = hash.ComputeHash(Encoding.UTF8.GetBytes(text));
				StringBuilder b = new StringBuilder(64); foreach (byte x in raw) { b.Append(x.ToString("x2")); }
				return b.ToString();
			}
		}
		/// <summary>
		/// Binds journals and authorizations to one save location. The absolute path is upper-cased
		/// when the separator is a backslash, so differently cased spellings of a Windows path hash
		/// alike, while a journal or authorization placed beside a different save fails the
		/// namespace checks.
		/// </summary>
		static string Namespace(string path) {
			string n = Path.GetFullPath(path); if (Path.DirectorySeparatorChar == '\\') { n = n.ToUpperInvariant(); } return Hash(n);
		}
		/// <summary>
		/// Strict JSON validator run before every Json.Parse here, so truncated or padded text is
		/// rejected; all closures share the cursor i.
		/// </summary>
		public static bool IsCompleteJson(string text) {
			if (text == null) { return false; } int i = 0;
			Action Space = delegate { while (i < text.Length && (text[i] == ' ' || text[i] == '\t' || text[i] == '\r' || text[i] == '\n')) { i++; } };
			Func<bool> String = delegate {
				if (i >= text.Length || text[i++] != '"') { return false; }
				while (true) {
					if (i >= text.Length) { return false; } char c = text[i++];
					if (c == '"') { return true; } if (c < 32) { return false; }
					if (c == '\\') {
						if (i >= text.Length) { return false; } char e = text[i++];
						if (e == 'u') { for (int h = 0; h < 4; h++) { if (i >= text.Length || !Uri.IsHexDigit(text[i++])) { return false; } } }
						else if (e != '"' && e != '\\' && e != '/' && e != 'b' && e != 'f' && e != 'n' && e != 'r' && e != 't') { return false; }
					}
				}
			};
			// Assigned null first so the anonymous method can refer to itself when it recurses.
			Func<int, bool> Value = null;
			Value = delegate(int depth) {
				// Nesting deeper than 64 levels fails, which bounds the recursion.
				if (depth > 64) { return false; } Space(); if (i >= text.Length) { return false; }
				char c = text[i];
				if (c == '"') { return String(); }
				if (c == '{' || c == '[') {
					// An empty container closes at once, so "{ }" passes; "[,]" reaches Value at
					// the comma and fails.
					bool obj = c == '{'; char close = obj ? '}' : ']'; i++; Space(); if (i < text.Length && text[i] == close) { i++; return true; }
					while (true) {
						// Object members need a string key and a colon before the value; arrays
						// skip this step.
						if (obj) { Space(); if (!String()) { return false; } Space(); if (i >= text.Length || text[i++] != ':') { return false; } }
						if (!Value(depth + 1)) { return false; } Space(); if (i >= text.Length) { return false; }
						// After each member only the closing bracket or a comma may follow; "[1,]"
						// fails because the next Value call meets "]".
						char n = text[i++]; if (n == close) { return true; } if (n != ',') { return false; }
					}
				}
				string[] words = { "true", "false", "null" }; for (int w = 0; w < words.Length; w++) { if (i + words[w].Length <= text.Length && string.CompareOrdinal(text, i, words[w], 0, words[w].Length) == 0) { i += words[w].Length; return true; } }
				// Number grammar: an optional minus, then a lone 0 or a run starting 1 to 9, so
				// "01" stops after "0" and the trailing check rejects it. A fraction or exponent
				// needs at least one digit, so "1." and "1e+" fail.
				if (c == '-') { i++; } if (i >= text.Length) { return false; }
				if (text[i] == '0') { i++; } else if (text[i] >= '1' && text[i] <= '9') { while (i < text.Length && text[i] >= '0' && text[i] <= '9') { i++; } } else { return false; }
				if (i < text.Length && text[i] == '.') { i++; int d = i; while (i < text.Length && text[i] >= '0' && text[i] <= '9') { i++; } if (i == d) { return false; } }
				if (i < text.Length && (text[i] == 'e' || text[i] == 'E')) { i++; if (i < text.Length && (text[i] == '+' || text[i] == '-')) { i++; } int d = i; while (i < text.Length && text[i] >= '0' && text[i] <= '9') { i++; } if (i == d) { return false; } }
				return true;
			};
			// The text must be exactly one value plus whitespace; "{} {}" fails because i stops
			// short of the end.
			bool ok = Value(0); Space(); return ok && i == text.Length;
		}
		/// <summary>
		/// Only keys of GameData.Classes count as heroes; this also caps how many proofs a journal
		/// may hold.
		/// </summary>
		static bool HeroId(string hero) { return GameData.Classes.ContainsKey(hero); }
		/// <summary>
		/// Commit and transaction ids must be 32 hex digits in Guid "N" form; the dashed
		/// 36-character form fails.
		/// </summary>
		static bool CommitId(string id) { Guid g; return id != null && id.Length == 32 && Guid.TryParseExact(id, "N", out g); }
		/// <summary>
		/// Accepts only boxed int, long, double or float holding a whole number within [min, max];
		/// 3.0 passes, 3.5 and the string "3" fail.
		/// </summary>
		static bool Integer(object value, int min, int max) {
			if (!(value is int || value is long || value is double || value is float)) { return false; }
			double d = Convert.ToDouble(value); return !double.IsNaN(d) && !double.IsInfinity(d) && d >= min && d <= max && d == Math.Truncate(d);
		}
		/// <summary>
		/// A carried build needs level 1 to 30 and the four containers with these exact types.
		/// </summary>
		static bool Build(Dictionary<string, object> build) { return Integer(J.Get(build, "level"), 1, 30) && J.Get(build, "equipped") is Dictionary<string, object> && J.Get(build, "backpack") is List<object> && J.Get(build, "stash") is List<object> && J.Get(build, "tree") is Dictionary<string, object>; }
		/// <summary>
		/// An Inferno context needs stage 0 to 5, a non-negative encounter, and the four
		/// containers.
		/// </summary>
		static bool Context(Dictionary<string, object> c) { return Integer(J.Get(c, "stage"), 0, 5) && Integer(J.Get(c, "encounter"), 0, int.MaxValue) && J.Get(c, "gateway") is Dictionary<string, object> && J.Get(c, "seeds") is Dictionary<string, object> && J.Get(c, "claimed") is List<object> && J.Get(c, "narrative") is Dictionary<string, object>; }
		static bool LegacyAuthorization015(Dictionary<string, object> auth) {
			return J.S(auth, "authorized_action", "") == "retain_documented_legacy_inferno_access";
		}
		/// <summary>
		/// Checks shared by both authorization kinds: schema, hero, this save's namespace, commit
		/// id format, initial context and carried build. The kind-specific rules follow.
		/// </summary>
		static bool Authorization(Dictionary<string, object> auth, string hero, string path) {
			Dictionary<string, object> context = J.Obj(auth, "initial_context");
			if (!(J.S(auth, "schema", "") == AuthorizationSchema) || !(J.S(auth, "hero", "") == hero) || !(J.S(auth, "save_namespace", "") == Namespace(path)) || !CommitId(J.S(auth, "commit_id", "")) || !Context(context) || !Build(J.Obj(auth, "carried_build"))) { return false; }
			if (LegacyAuthorization015(auth)) {
				// The defaults 0 and -1 fall outside the accepted ranges, so a missing field
				// rejects the authorization.
				int sourceVersion = J.I(auth, "legacy_source_version", 0), sourceDifficulty = J.I(auth, "legacy_source_difficulty", -1);
				// The source hash must be exactly 64 hex characters; an empty or shorter value
				// fails on length.
				string sha = J.S(auth, "legacy_source_sha256", ""); bool sourceHash = sha.Length == 64; foreach (char c in sha) { sourceHash &= Uri.IsHexDigit(c); }
				// Legacy access is kept only for source versions 1 to 3 with an owned hero, and
				// either source difficulty 3 or, below version 3, difficulty 2 with evidence.
				// Version 2, difficulty 2 with evidence passes; version 3, difficulty 2 fails.
				return J.S(auth, "legacy_policy", "") == "keep_existing_inferno_access_2026_10_10" && sourceVersion >= 1 && sourceVersion <= 3 && sourceHash && J.B(auth, "valid_owned_hero", false) && (sourceDifficulty == 3 || (sourceVersion < 3 && sourceDifficulty == 2 && J.B(auth, "legacy_inferno_evidence", false)));
			}
			// An ordinary authorization is valid only for a completed original campaign whose
			// Inferno context is at stage 0, encounter 0 and not completed, which is the state at
			// the moment of committing.
			return J.S(auth, "authorized_action", "") == "begin_inferno_after_own_original_clear" && J.B(auth, "original_complete", false) && J.I(context, "stage", -1) == 0 && J.I(context, "encounter", -1) == 0 && !J.B(context, "campaign_completed", false);
		}
		/// <summary>
		/// Builds a legacy-access authorization from the migrated record and the raw old save, and
		/// stores it on the record only if it passes the same Authorization check used later.
		/// Otherwise it throws and leaves the record unchanged.
		/// </summary>
		internal static void AuthorizeLegacyAccess015(string hero, Dictionary<string, object> record, Dictionary<string, object> raw, string sourceHash) {
			if (EndgamePreview.Active || !HeroId(hero) || !J.B(record, "inferno_committed", false) || !J.B(record, "legacy_inferno_access_exception", false) || !CommitId(J.S(record, "commit_id", "")) || !Context(J.Obj(record, "inferno")) || !Build(J.Obj(Prefs.loadouts, hero))) { throw new InvalidOperationException("The legacy owned build/context is incomplete; original bytes remain held."); }
			// The context and build are copied at this moment; the raw difficulty defaults to 0,
			// which the legacy rule rejects.
			Dictionary<string, object> auth = new Dictionary<string, object> { { "schema", AuthorizationSchema }, { "hero", hero }, { "commit_id", J.S(record, "commit_id", "") }, { "save_namespace", Namespace(Prefs.FilePath) }, { "authorized_action", "retain_documented_legacy_inferno_access" }, { "legacy_policy", "keep_existing_inferno_access_2026_10_10" }, { "legacy_source_version", J.I(raw, "save_version", 1) }, { "legacy_source_difficulty", J.I(raw, "difficulty", 0) }, { "legacy_source_sha256", sourceHash }, { "valid_owned_hero", J.Get(J.Obj(raw, "loadout"), hero) is Dictionary<string, object> }, { "legacy_previous_endgame_eligible", J.B(record, "legacy_inferno_endgame_eligible", false) }, { "legacy_inferno_evidence", J.B(raw, "inferno_unlocked", false) || J.B(raw, "full_campaign_completed", false) || J.B(raw, "campaign_completed", false) }, { "initial_context", Copy(J.Obj(record, "inferno")) }, { "carried_build", Copy(J.Obj(Prefs.loadouts, hero)) } };
			// Checks against Prefs.FilePath, so the stored namespace matches only that save path.
			if (!Authorization(auth, hero, Prefs.FilePath) || System.Text.Encoding.UTF8.GetByteCount(Json.Write(auth)) > MaxHeroBytes) { throw new InvalidOperationException("The legacy recovery authorization is invalid/oversized; original bytes remain held."); }
			record[AuthorizationKey] = auth; return;
		}
		/// <summary>
		/// Stamps an ordinary authorization onto a committed record. PreparePrimary and
		/// ObservePrimarySaved journal only heroes whose record carries one, so this must run
		/// before the save that commits them.
		/// </summary>
		public static void Authorize(string hero, Dictionary<string, object> record) {
			if (EndgamePreview.Active) { throw new InvalidOperationException("Test profiles cannot authorize a campaign commitment."); }
			if (!HeroId(hero) || !J.B(record, "original_complete", false) || !J.B(record, "inferno_committed", false) || !CommitId(J.S(record, "commit_id", "")) || !Context(J.Obj(record, "inferno")) || !Build(J.Obj(Prefs.loadouts, hero))) { throw new InvalidOperationException("Your carried build and genuine campaign completion must be saved before committing to Inferno."); }
			Dictionary<string, object> auth = new Dictionary<string, object> { { "schema", AuthorizationSchema }, { "hero", hero }, { "commit_id", J.S(record, "commit_id", "") }, { "save_namespace", Namespace(Prefs.FilePath) }, { "authorized_action", "begin_inferno_after_own_original_clear" }, { "original_complete", true }, { "initial_context", Copy(J.Obj(record, "inferno")) }, { "carried_build", Copy(J.Obj(Prefs.loadouts, hero)) } };
			// Size is checked before storing, so an oversized build leaves the record without
			// authorization.
			if (System.Text.Encoding.UTF8.GetByteCount(Json.Write(auth)) > MaxHeroBytes) { throw new InvalidOperationException("This character's recovery build exceeds the journal limit; no Inferno commitment was made."); }
			record[AuthorizationKey] = auth;
		}
		/// <summary>
		/// Validates one journal entry: the authorization, the record stripped of its
		/// authorization, and the carried build. The ids must match, and legacy entries must keep
		/// the exception and the same endgame eligibility, while ordinary entries need
		/// original_complete. The whole entry must fit MaxHeroBytes.
		/// </summary>
		static bool Proof(Dictionary<string, object> proof, string hero, string path) {
			Dictionary<string, object> auth = J.Obj(proof, "authorization"), rec = J.Obj(proof, "record");
			return HeroId(hero) && Authorization(auth, hero, path) && J.S(rec, "commit_id", "") == J.S(auth, "commit_id", "") && J.B(rec, "inferno_committed", false) && (LegacyAuthorization015(auth) ? J.B(rec, "legacy_inferno_access_exception", false) && J.B(rec, "legacy_inferno_endgame_eligible", false) == J.B(auth, "legacy_previous_endgame_eligible", false) : J.B(rec, "original_complete", false)) && Context(J.Obj(rec, "inferno")) && Build(J.Obj(proof, "build")) && !rec.ContainsKey(AuthorizationKey) && System.Text.Encoding.UTF8.GetByteCount(Json.Write(proof)) <= MaxHeroBytes;
		}
		/// <summary>
		/// In-memory view of one validated journal copy; source names the file it came from, which
		/// Write compares with the temp path.
		/// </summary>
		sealed class Journal { public long generation; public string source, saveText, transaction; public Dictionary<string, object> heroes; }
		/// <summary>
		/// Tries the file, its .bak and its .tmp, validates each fully and returns the copy with
		/// the highest generation. Failures append "suffix: ExceptionType" to problem, which stops
		/// growing once it reaches 220 characters. Null with an empty problem means no copy
		/// existed; null with a problem means copies exist but none is valid.
		/// </summary>
		static Journal Read(string savePath, out string problem, bool pending = false) {
			problem = ""; Journal best = null;
			foreach (string suffix in new[] { "", ".bak", ".tmp" }) {
				string file = (pending ? PendingPathFor(savePath) : PathFor(savePath)) + suffix;
				if (!File.Exists(file)) { continue; }
				try {
					// The size is checked before reading, so an oversized file is never loaded
					// into memory.
					if (new FileInfo(file).Length > MaxJournalBytes) { throw new InvalidDataException("journal size limit"); }
					string raw = File.ReadAllText(file);
					if (!IsCompleteJson(raw)) { throw new InvalidDataException("incomplete journal JSON"); }
					Dictionary<string, object> sealed_ = J.Obj(Json.Parse(raw)); string payload = J.S(sealed_, "payload", ""), hash = J.S(sealed_, "sha256", "");
					// The checksum covers the payload string exactly as stored, so any edit to the
					// payload text fails the hash.
					if (J.S(sealed_, "schema", "") != (pending ? Schema + ".pending" : Schema) || payload.Length == 0 || hash != Hash(payload)) { throw new InvalidDataException("journal checksum/schema"); }
					if (!IsCompleteJson(payload)) { throw new InvalidDataException("incomplete journal payload"); }
					Dictionary<string, object> wrap = J.Obj(Json.Parse(payload));
					// Besides the namespace, at least one and at most one proof per hero class is
					// required, with generation 1 or more.
					if (J.S(wrap, "save_namespace", "") != Namespace(savePath) || !Integer(J.Get(wrap, "generation"), 1, int.MaxValue) || !(J.Get(wrap, "heroes") is Dictionary<string, object> heroes) || heroes.Count == 0 || heroes.Count > GameData.Classes.Count) { throw new InvalidDataException("journal namespace/shape"); }
					string text = J.S(wrap, "recovery_save", ""), transaction = J.S(wrap, "save_transaction", ""); if (!CommitId(transaction) || !IsCompleteJson(text)) { throw new InvalidDataException("recovery transaction JSON"); }
					// The embedded save must carry the same transaction id as the journal, plus a
					// version, a valid class and a generation of 1 or more.
					Dictionary<string, object> snapshot = J.Obj(Json.Parse(text)); if (J.S(snapshot, "save_transaction", "") != transaction || !snapshot.ContainsKey("save_version") || !HeroId(J.S(snapshot, "class", "")) || !Integer(J.Get(snapshot, "save_generation"), 1, int.MaxValue)) { throw new InvalidDataException("recovery snapshot transaction"); }
					// One invalid proof rejects the whole copy; it is not repaired entry by entry.
					foreach (KeyValuePair<string, object> p in heroes) { if (!Proof(J.Obj(p.Value), p.Key, savePath)) { throw new InvalidDataException("invalid proof for " + p.Key); } }
					// Only a strictly greater generation replaces the best, so on a tie the order
					// primary, .bak, .tmp decides.
					long generation = J.I(wrap, "generation", 0); if (best == null || generation > best.generation) { best = new Journal { generation = generation, source = file, heroes = heroes, saveText = text, transaction = transaction }; }
				} catch (Exception ex) { if (problem.Length < 220) { problem += (problem.Length > 0 ? "; " : "") + (suffix.Length == 0 ? "primary" : suffix) + ": " + ex.GetType().Name; } }
			}
			return best;
		}
		/// <summary>
		/// Writes through a temp file and installs it. Order: injected failure check, salvage of a
		/// leftover temp, flushed temp write, then install.
		/// </summary>
		static void Write(string path, string text, bool pending = false) {
			if (pending ? TestFailPendingWrite : TestFailWrite) { throw new IOException("injected journal write failure"); }
			string tmp = path + ".tmp";
			if (File.Exists(tmp)) {
				// An earlier write may have left a complete, checksummed .tmp whose
				// replacement step was interrupted. Install a verified temp before
				// overwriting it, but never trust a partial temp.
				string suffix = PathFor("x").Substring(1) + (pending ? ".pending" : ""); Journal old = Read(path.Substring(0, path.Length - suffix.Length), out string _, pending);
				if (old != null && old.source == tmp) { InstallCompleteTemp(tmp, path); }
			}
			byte[] data = Encoding.UTF8.GetBytes(text);
			// FileMode.Create truncates any invalid leftover temp, and Flush(true) pushes the
			// bytes to disk before the replace.
			using (FileStream f = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None)) { f.Write(data, 0, data.Length); f.Flush(true); }
			// The injected interruption leaves a complete temp beside an untouched primary, which
			// the next Read can select when its generation is highest.
			if (!pending && TestCrashBeforeReplace) { throw new IOException("injected journal interruption after complete temp proof"); }
			InstallCompleteTemp(tmp, path);
		}
		/// <summary>
		/// With no target the temp is moved into place. Otherwise File.Replace swaps it in and
		/// keeps the previous file as .bak.
		/// </summary>
		static void InstallCompleteTemp(string temp, string path) {
			if (!File.Exists(path)) { File.Move(temp, path); return; }
			// If Replace throws but the temp still exists, the rotation is redone by hand: delete
			// .bak, move the primary to .bak, then move the temp in. If the temp is gone, the
			// original error is rethrown.
			try { File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true); } catch {
				if (!File.Exists(temp)) { throw; }
				string bak = path + ".bak"; if (File.Exists(bak)) { File.Delete(bak); } File.Move(path, bak); File.Move(temp, path);
			}
		}
		/// <summary>
		/// Payload = namespace, generation, proofs, the full save text and the transaction parsed
		/// from that text; the envelope adds the schema and the payload's SHA-256.
		/// </summary>
		static string Seal(string path, long generation, Dictionary<string, object> heroes, bool pending, string saveText) {
			// Capped at int.MaxValue because Read's Integer check rejects larger generations.
			if (generation > int.MaxValue) { throw new InvalidDataException("journal generation limit"); }
			string wrapped = Json.Write(new Dictionary<string, object> { { "save_namespace", Namespace(path) }, { "generation", generation }, { "heroes", heroes }, { "recovery_save", saveText }, { "save_transaction", J.S(J.Obj(Json.Parse(saveText)), "save_transaction", "") } });
			string sealed_ = Json.Write(new Dictionary<string, object> { { "schema", pending ? Schema + ".pending" : Schema }, { "payload", wrapped }, { "sha256", Hash(wrapped) } });
			if (System.Text.Encoding.UTF8.GetByteCount(sealed_) > MaxJournalBytes) { throw new InvalidDataException("journal total size limit"); }
			return sealed_;
		}
		/// <summary>
		/// Builds a proof from the record, minus its authorization and "farming_run", and the
		/// hero's current loadout. It runs Proof on the result, so any proof written here will pass
		/// Read.
		/// </summary>
		static Dictionary<string, object> SnapshotProof(string hero, Dictionary<string, object> record, string path) {
			Dictionary<string, object> auth = J.Obj(record, AuthorizationKey), proofRecord = Copy(record); proofRecord.Remove(AuthorizationKey); proofRecord.Remove("farming_run");
			Dictionary<string, object> proof = new Dictionary<string, object> { { "authorization", Copy(auth) }, { "record", proofRecord }, { "build", Copy(J.Obj(Prefs.loadouts, hero)) } };
			if (!Proof(proof, hero, path)) { throw new InvalidDataException("incomplete/oversized recovery for " + hero); }
			return proof;
		}
		/// <summary>
		/// Called with the new save text before the primary save is written. It records a pending
		/// intent for every authorized hero not yet in the primary journal, and returns those
		/// heroes so PrimaryRejected can withdraw them. In preview mode it returns an empty list.
		/// </summary>
		public static List<string> PreparePrimary(string path, string saveText) {
			List<string> added = new List<string>(); if (EndgamePreview.Active) { return added; }
			Journal existing = Read(path, out string damaged), currentPending = Read(path, out string pendingDamaged, true);
			// If pending copies exist but none is valid, the save is refused; a valid pending copy
			// with damaged siblings is still used.
			if (currentPending == null && pendingDamaged.Length > 0) { throw new InvalidDataException("pending commitment recovery requires review"); }
			// Starts from the existing pending entries so earlier unresolved intents are carried
			// into the new generation.
			Dictionary<string, object> heroes = currentPending == null ? new Dictionary<string, object>() : Copy(currentPending.heroes);
			foreach (KeyValuePair<string, object> pair in J.Obj(Prefs.campaignProgression, "heroes")) {
				Dictionary<string, object> rec = J.Obj(pair.Value), auth = J.Obj(rec, AuthorizationKey);
				if (auth.Count == 0) { continue; }
				if (!Authorization(auth, pair.Key, path) || !J.B(rec, "inferno_committed", false) || J.S(rec, "commit_id", "") != J.S(auth, "commit_id", "")) { throw new InvalidDataException("invalid commitment authorization for " + pair.Key); }
				// Heroes already proved in the primary journal need no intent.
				if (existing == null || !existing.heroes.ContainsKey(pair.Key)) {
					if (heroes.ContainsKey(pair.Key)) {
						// A hero already pending with the same commit id is kept and not added
						// again; a different id throws.
						if (J.S(J.Obj(J.Obj(heroes, pair.Key), "authorization"), "commit_id", "") != J.S(auth, "commit_id", "")) { throw new InvalidDataException("unresolved commitment intent for " + pair.Key); }
					} else { heroes[pair.Key] = SnapshotProof(pair.Key, rec, path); added.Add(pair.Key); }
				}
			}
			// The new pending generation is one past the current one (1 if none). On failure
			// PrimaryRejected withdraws the additions and the error is rethrown, so the primary
			// save does not proceed.
			if (added.Count > 0) { try { Write(PendingPathFor(path), Seal(path, (currentPending == null ? 0 : currentPending.generation) + 1, heroes, true, saveText), true); } catch { PrimaryRejected(path, added); throw; } }
			return added;
		}
		/// <summary>
		/// Undoes PreparePrimary for the listed heroes after the primary save fails. It rewrites
		/// pending at the next generation with the remaining heroes, or deletes all pending files
		/// when none remain. Errors are reported as status "rejected_cleanup_pending" and logged,
		/// not thrown.
		/// </summary>
		public static void PrimaryRejected(string path, List<string> added) {
			if (EndgamePreview.Active || added == null || added.Count == 0) { return; }
			try {
				Journal current = Read(path, out string damaged, true);
				// With no valid pending copy, only a leftover pending temp is removed.
				if (current == null) { string innerTemp = PendingPathFor(path) + ".tmp"; if (File.Exists(innerTemp)) { File.Delete(innerTemp); } return; }
				foreach (string id in added) { current.heroes.Remove(id); }
				if (current.heroes.Count == 0) { DeletePending(path); } else { Write(PendingPathFor(path), Seal(path, current.generation + 1, current.heroes, true, current.saveText), true); }
			} catch (Exception ex) { Set(path, "rejected_cleanup_pending", "No primary commitment was made, but its pending intent could not be removed (" + ex.GetType().Name + "). This hero requires recovery review before lower play.", false); Debug.LogWarning(NoticeFor(path)); }
		}
		/// <summary>
		/// Removes the pending temp, backup and main file, whichever exist.
		/// </summary>
		static void DeletePending(string path) { foreach (string suffix in new[] { ".tmp", ".bak", "" }) { string f = PendingPathFor(path) + suffix; if (File.Exists(f)) { File.Delete(f); } } }
		/// <summary>
		/// Reports whether the save or its .bak, each at most 64 MiB (67108864 bytes) and complete
		/// JSON, marks the hero committed with this id. When a transaction is given, that file must
		/// also carry the same save_transaction or hold a valid authorization for the hero. Read
		/// errors skip that file.
		/// </summary>
		static bool SavedCommit(string path, string hero, string id, string transaction = "") {
			foreach (string suffix in new[] { "", ".bak" }) {
				try {
					FileInfo file = new FileInfo(path + suffix);
					if (!file.Exists || file.Length > 67108864) { continue; }
					string text = File.ReadAllText(file.FullName); if (!IsCompleteJson(text)) { continue; }
					Dictionary<string, object> root = J.Obj(Json.Parse(text)), rec = J.Obj(J.Obj(J.Obj(root, "campaign_progression"), "heroes"), hero);
					if (J.B(rec, "inferno_committed", false) && J.S(rec, "commit_id", "") == id) { if (transaction.Length == 0 || J.S(root, "save_transaction", "") == transaction || Authorization(J.Obj(rec, AuthorizationKey), hero, path)) { return true; } }
				} catch { } }
			return false;
		}
		/// <summary>
		/// Decides whether the hero may keep playing from the current state; false comes with a
		/// reason. Checks run in order: unreadable primary journal, installed proof, then pending
		/// intent. Preview profiles and unknown heroes always pass.
		/// </summary>
		public static bool CanContinue(string hero, out string reason) {
			reason = ""; if (EndgamePreview.Active || !HeroId(hero)) { return true; }
			Journal primary = Read(Prefs.FilePath, out string primaryDamaged);
			Dictionary<string, object> installed = primary == null ? new Dictionary<string, object>() : J.Obj(primary.heroes, hero), current = J.Obj(J.Obj(Prefs.campaignProgression, "heroes"), hero);
			// Unreadable journal copies block only heroes whose current record is not already
			// committed.
			if (primary == null && primaryDamaged.Length > 0 && !J.B(current, "inferno_committed", false)) { reason = "Existing commitment-journal copies are unreadable, so permanent ownership cannot be verified. The selected character's build/account remain untouched. Preserve all save/journal files for recovery review before lower play."; return false; }
			if (installed.Count > 0) {
				// An installed proof requires the current record to be committed under the same
				// commit id.
				if (!J.B(current, "inferno_committed", false) || J.S(current, "commit_id", "") != J.S(J.Obj(installed, "authorization"), "commit_id", "")) { reason = "This readable save conflicts with a proved permanent Inferno commitment for this character. Its current build/account were retained. Preserve the save and journal for recovery review; lower play is blocked."; return false; }
			}
			Journal pending = Read(Prefs.FilePath, out string pendingDamaged, true);
			// Without a valid pending journal, the hero is blocked only when pending copies exist
			// but are unreadable.
			if (pending == null) { if (pendingDamaged.Length > 0) { reason = "A pending Inferno transaction is unreadable. Preserve your save and journal copies for recovery review before playing this character."; } return reason.Length == 0; }
			Dictionary<string, object> required = J.Obj(pending.heroes, hero);
			if (required.Count == 0) { return true; }
			string pendingId = J.S(J.Obj(required, "authorization"), "commit_id", "");
			// The intent counts as reached when the primary journal already has its id or a save
			// or backup shows the commit. Then the current record must match it; an intent no
			// saved file shows blocks play.
			if ((primary != null && J.S(J.Obj(J.Obj(primary.heroes, hero), "authorization"), "commit_id", "") == pendingId) || SavedCommit(Prefs.FilePath, hero, pendingId, pending.transaction)) { if (J.B(current, "inferno_committed", false) && J.S(current, "commit_id", "") == pendingId) { return true; } reason = "This readable save conflicts with an installed permanent Inferno commitment for this character. Its current build/account were retained. Preserve the save, backup and pending journal for recovery review; lower play is blocked."; return false; }
			reason = "This character has an interrupted Inferno commitment with no readable committed primary or backup. Its build is preserved. Keep all save/journal files for recovery review; lower difficulty play is blocked."; return false;
		}
		public static bool RequiresRecoveryReview(string hero) { return !CanContinue(hero, out string _); }
		/// <summary>
		/// Offers the journal's embedded save as a replacement for a damaged primary, after
		/// promoting confirmed pending intents. It returns null when the backup is newer, for
		/// example backup generation 7 against journal 6, or equally new with a different
		/// transaction. Errors set "replica_unavailable" and return null.
		/// </summary>
		public static Dictionary<string, object> SelectFallbackSave(string path, Dictionary<string, object> backup) {
			if (EndgamePreview.Active) { return null; }
			try {
				Journal journal = Read(path, out string damaged); journal = ConfirmInstalledPending(path, journal, out bool gap);
				if (journal == null) { return null; }
				Dictionary<string, object> loaded = J.Obj(Json.Parse(journal.saveText));
				if (backup != null) { if (J.I(backup, "save_generation", 0) > J.I(loaded, "save_generation", 0) || (J.I(backup, "save_generation", 0) == J.I(loaded, "save_generation", 0) && J.S(backup, "save_transaction", "") != journal.transaction)) { return null; }
				}
				return loaded;
			} catch (Exception ex) { Set(path, "replica_unavailable", "The complete Inferno recovery replica is unavailable (" + ex.GetType().Name + "). Existing primary/backup and journal files were retained.", false); return null; }
		}
		/// <summary>
		/// After a save is installed, refreshes the journal when an authorized committed hero has
		/// no proof yet, or when the loaded save is newer than the journal's embedded save. It then
		/// runs ObservePrimarySaved on the first file, primary then .bak, whose transaction matches
		/// the loaded one.
		/// </summary>
		public static void ObserveInstalledSave(string path, Dictionary<string, object> loaded) {
			if (EndgamePreview.Active) { return; }
			// Saves without a valid 32-hex transaction id are not journaled here.
			string transaction = J.S(loaded, "save_transaction", ""); if (!CommitId(transaction)) { return; }
			Journal current = Read(path, out string _);
			bool newProof = false; foreach (KeyValuePair<string, object> pair in J.Obj(Prefs.campaignProgression, "heroes")) { Dictionary<string, object> rec = J.Obj(pair.Value); if (Authorization(J.Obj(rec, AuthorizationKey), pair.Key, path) && J.B(rec, "inferno_committed", false) && (current == null || !current.heroes.ContainsKey(pair.Key) || J.I(loaded, "save_generation", 0) > J.I(J.Obj(Json.Parse(current.saveText)), "save_generation", 0))) { newProof = true; } }
			if (!newProof) { return; }
			foreach (string suffix in new[] { "", ".bak" }) {
				try {
					if (!File.Exists(path + suffix)) { continue; }
					string text = File.ReadAllText(path + suffix);
					if (!IsCompleteJson(text)) { continue; }
					if (J.S(J.Obj(Json.Parse(text)), "save_transaction", "") != transaction) { continue; }
					// On failure, the notice ObservePrimarySaved left is kept after the new
					// message.
					if (!ObservePrimarySaved(path, text)) { string why = NoticeFor(path); Set(path, "protection_pending", "The complete committed save/backup is retained, but recovery-journal protection still needs retry. " + why, false); }
				} catch (Exception ex) { Set(path, "protection_pending", "The complete committed backup is retained; recovery protection could not be refreshed (" + ex.GetType().Name + ").", false); continue; }
				// The loop stops after the first file that reached ObservePrimarySaved; missing,
				// incomplete, mismatched or failing files move on to .bak.
				break; }
		}
		/// <summary>
		/// Runs after a primary is restored from the journal replica. For the chosen hero's
		/// ordinary Inferno record, it rewinds the active chapter and forces difficulty 3, then
		/// rewrites the notice while keeping the status and protection flag.
		/// </summary>
		public static void ReportReplicaRecovery(string path) {
			if (EndgamePreview.Active) { return; }
			bool legacyException = J.B(CampaignProgression.Record(Prefs.chosenClass), "legacy_inferno_access_exception", false);
			// Legacy exceptions keep their checkpoint; an ordinary Inferno record
			// resumes its active chapter at a safe start.
			if (CampaignProgression.IsInferno(Prefs.chosenClass) && !legacyException) {
				Dictionary<string, object> ctx = CampaignProgression.Record(Prefs.chosenClass);
				Dictionary<string, object> safe = Copy(J.Obj(ctx, "inferno"));
				// The safe start is encounter 0 with no district mission and the hub inactive
				// without a return point; the stage is kept.
				safe["encounter"] = 0; safe["district_mission"] = "";
				Dictionary<string, object> gateway = J.Obj(safe, "gateway"); gateway["hub_active"] = false; gateway.Remove("hub_return");
				ctx["inferno"] = safe; CampaignProgression.RestoreContext(safe);
				Prefs.difficulty = 3; Prefs.hasRun = true;
			}
			string old = NoticeFor(path);
			// The notice the status held before is appended, so earlier protection warnings are
			// not lost.
			Set(path, StatusFor(path), "Your damaged primary was recovered from a complete confirmed Inferno save transaction. " + (legacyException ? "The legacy checkpoint, carried builds, all character records, reward claims and account items were restored together without resetting the checkpoint." : "Carried builds, all character records, reward claims and account items were restored together; the active Inferno chapter resumes at a safe start.") + (old.Length > 0 ? " " + old : ""), ProtectedFor(path));
		}
		public static void PrimaryCommittedWithoutFinalize(string path) { Set(path, "protection_pending", "Your primary save succeeded and Inferno remains committed. Its durable pending intent awaits recovery-journal finalization; a later save or load will retry.", false); }
		/// <summary>
		/// Drops pending entries whose hero appears in confirmed under the same commit id. Nothing
		/// is written if none match, and all pending files are deleted if none remain. Otherwise
		/// pending is rewritten at the next generation with its original save text.
		/// </summary>
		static void RemoveConfirmedPending(string path, Dictionary<string, object> confirmed) {
			Journal pending = Read(path, out string _, true); if (pending == null) { return; }
			Dictionary<string, object> remaining = Copy(pending.heroes);
			foreach (KeyValuePair<string, object> pair in pending.heroes) { Dictionary<string, object> c = J.Obj(confirmed, pair.Key); if (c.Count > 0 && J.S(J.Obj(c, "authorization"), "commit_id", "") == J.S(J.Obj(J.Obj(pair.Value), "authorization"), "commit_id", "")) { remaining.Remove(pair.Key); } }
			if (remaining.Count == pending.heroes.Count) { return; }
			if (remaining.Count == 0) { DeletePending(path); } else { Write(PendingPathFor(path), Seal(path, pending.generation + 1, remaining, true, pending.saveText), true); }
		}
		/// <summary>
		/// Promotes pending intents that a save or backup already shows into the primary journal. A
		/// conflicting id for the same hero throws. On write failure finalizeGap is set, yet the
		/// merged view is still returned so callers act on the confirmed commitment.
		/// </summary>
		static Journal ConfirmInstalledPending(string path, Journal confirmed, out bool finalizeGap) {
			finalizeGap = false;
			Journal pending = Read(path, out string _, true); if (pending == null) { return confirmed; }
			Dictionary<string, object> merged = confirmed == null ? new Dictionary<string, object>() : Copy(confirmed.heroes);
			bool changed = false; foreach (KeyValuePair<string, object> pair in pending.heroes) {
				Dictionary<string, object> rec = J.Obj(pair.Value), auth = J.Obj(rec, "authorization"); string id = J.S(auth, "commit_id", "");
				// Intents with no saved commit are left pending for CanContinue to judge.
				if (!SavedCommit(path, pair.Key, id, pending.transaction)) { continue; }
				Dictionary<string, object> existing = J.Obj(merged, pair.Key);
				if (existing.Count > 0) { if (J.S(J.Obj(existing, "authorization"), "commit_id", "") != id) { throw new InvalidDataException("conflicting committed recovery identifiers"); }
				} else { merged[pair.Key] = Copy(rec); changed = true; }
			}
			// With nothing new, the primary journal is returned unchanged and nothing is written.
			if (!changed) { return confirmed; }
			long generation = (confirmed == null ? 0 : confirmed.generation) + 1;
			try { Write(PathFor(path), Seal(path, generation, merged, false, pending.saveText), false); RemoveConfirmedPending(path, merged); } catch { finalizeGap = true; }
			// The returned view carries the pending save text and transaction, and names the
			// pending file as its source.
			return new Journal { generation = generation, source = PendingPathFor(path), heroes = merged, saveText = pending.saveText, transaction = pending.transaction };
		}
		/// <summary>
		/// Called after the primary save succeeds with its text. It refreshes the proof of every
		/// authorized hero and keeps proofs already in the journal, writes the primary journal at
		/// the next generation, then trims pending. It never throws: on error it sets
		/// "protection_pending", logs, and returns false.
		/// </summary>
		public static bool ObservePrimarySaved(string savePath, string saveText) {
			// Preview profiles touch no files and report themselves as isolated and protected.
			if (EndgamePreview.Active) { Set(savePath, "preview_isolated", "", true); return true; }
			try {
				Journal existing = Read(savePath, out string damaged);
				// When copies exist but none is readable, writing is refused, since a new journal
				// would hold none of the proofs in those copies.
				if (existing == null && damaged.Length > 0) { throw new InvalidDataException("existing journal copies are damaged; preserve them for recovery review"); }
				Dictionary<string, object> proofs = existing == null ? new Dictionary<string, object>() : Copy(existing.heroes), heroes = J.Obj(Prefs.campaignProgression, "heroes");
				bool authorized = false;
				foreach (KeyValuePair<string, object> pair in heroes) {
					Dictionary<string, object> rec = J.Obj(pair.Value), auth = J.Obj(rec, AuthorizationKey); if (auth.Count == 0) { continue; }
					if (!Authorization(auth, pair.Key, savePath) || !J.B(rec, "inferno_committed", false) || J.S(rec, "commit_id", "") != J.S(auth, "commit_id", "")) { throw new InvalidDataException("invalid explicit authorization for " + pair.Key); }
					authorized = true;
					// A hero already proved under a different commit id is a conflict, not an
					// update.
					Dictionary<string, object> old = J.Obj(proofs, pair.Key); if (old.Count > 0 && J.S(J.Obj(old, "authorization"), "commit_id", "") != J.S(auth, "commit_id", "")) { throw new InvalidDataException("permanent commitment identifier conflict for " + pair.Key); }
					// Existing proofs are replaced by fresh snapshots, so the journal follows the
					// current record and build.
					Dictionary<string, object> proof = SnapshotProof(pair.Key, rec, savePath); proofs[pair.Key] = proof;
				}
				// With nothing to protect the status is "not_required", unless damaged copies
				// exist.
				if (proofs.Count == 0) { if (damaged.Length > 0) { throw new InvalidDataException("existing recovery proofs are unreadable"); } Set(savePath, "not_required", "", true); return true; }
				// When some copies are damaged, a write happens only if this save itself carries
				// an authorized hero.
				if (!authorized && damaged.Length > 0) { throw new InvalidDataException("damaged proof requires recovery before writing"); }
				long generation = (existing == null ? 0 : existing.generation) + 1; string sealed_ = Seal(savePath, generation, proofs, false, saveText);
				Write(PathFor(savePath), sealed_, false);
				string cleanup = "";
				// A cleanup failure does not undo protection; it only changes the status to
				// "protected_cleanup_pending".
				try { RemoveConfirmedPending(savePath, proofs); } catch { cleanup = "Your commitment is protected. A redundant pending-intent file remains and will be cleaned up on retry."; }
				Set(savePath, cleanup.Length == 0 ? "protected" : "protected_cleanup_pending", cleanup, true);
				return true;
			} catch (Exception ex) { string msg = "Your primary save succeeded and Inferno remains committed. Recovery protection is pending (" + ex.GetType().Name + ": " + Bounded(ex.Message) + "). Keep this save; a later successful save will retry the recovery journal."; Set(savePath, "protection_pending", msg, false); Debug.LogWarning(msg); return false; }
		}
		/// <summary>
		/// Trims exception text to 180 characters on one line for the notice; an empty message
		/// becomes "write unavailable".
		/// </summary>
		static string Bounded(string value) { return string.IsNullOrEmpty(value) ? "write unavailable" : (value.Length > 180 ? value.Substring(0, 180) : value).Replace('\r', ' ').Replace('\n', ' '); }
		/// <summary>
		/// Runs on load. It promotes confirmed pending intents, restores journal authorizations
		/// into matching committed records, sets difficulty 3 for the chosen committed hero, and
		/// reviews every class with CanContinue. The result is "verified" and protected only if no
		/// review or finalization gap remains.
		/// </summary>
		public static void Reconcile(string savePath, bool primaryWasLoaded) {
			if (EndgamePreview.Active) { Set(savePath, "preview_isolated", "", true); return; }
			try {
				Journal journal = Read(savePath, out string damaged);
				journal = ConfirmInstalledPending(savePath, journal, out bool finalizeGap);
				if (journal == null) {
					// Stops at the first blocked class, whose reason stays in preReview; when
					// every class passes, the last call leaves it empty.
					string preReview = ""; foreach (string id in GameData.Classes.Keys) { if (!CanContinue(id, out preReview)) { break; } }
					Set(savePath, preReview.Length > 0 ? "recovery_review" : damaged.Length > 0 ? "proof_unreadable" : "not_required", preReview.Length > 0 ? preReview : damaged.Length > 0 ? "Recovery proof is unreadable. The available primary/backup is retained; no legacy character was converted." : "", false); return;
				}
				Dictionary<string, object> heroes = J.Obj(Prefs.campaignProgression, "heroes");
				// If progression had no heroes dictionary, the one obtained above is stored with
				// the campaign schema, so the restores below reach Prefs.
				if (!(J.Get(Prefs.campaignProgression, "heroes") is Dictionary<string, object>)) { Prefs.campaignProgression["schema"] = "fennoria.campaign.v1"; Prefs.campaignProgression["heroes"] = heroes; }
				foreach (KeyValuePair<string, object> pair in journal.heroes) {
					Dictionary<string, object> auth = J.Obj(J.Obj(pair.Value), "authorization"), rec = J.Obj(heroes, pair.Key);
					// Only records already committed under the same id are changed; a missing or
					// different commitment is left for the CanContinue review below to flag.
					if (J.B(rec, "inferno_committed", false) && J.S(rec, "commit_id", "") == J.S(auth, "commit_id", "")) {
						// Reinstall the journal's explicit authorization when the save lacks a valid one.
						if (!Authorization(J.Obj(rec, AuthorizationKey), pair.Key, savePath)) { rec[AuthorizationKey] = Copy(auth); }
						// The chosen hero's difficulty is forced to 3, the Inferno value also set
						// in ReportReplicaRecovery.
						if (Prefs.chosenClass == pair.Key) { Prefs.difficulty = 3; }
					}
				}
				string result = damaged.Length > 0 ? "A damaged journal copy was bypassed using a complete recovery proof." : "";
				string reviewResult = ""; foreach (string id in GameData.Classes.Keys) { if (!CanContinue(id, out reviewResult)) { break; } }
				if (reviewResult.Length > 0) { result += (result.Length > 0 ? " " : "") + reviewResult; }
				if (finalizeGap) { result += (result.Length > 0 ? " " : "") + "Confirmed pending authorization was recovered, but journal finalization still needs a successful retry."; }
				Set(savePath, reviewResult.Length > 0 ? "recovery_review" : finalizeGap ? "protection_pending" : "verified", result, reviewResult.Length == 0 && !finalizeGap);
				if (result.Length > 0) { Debug.LogWarning(result); }
			} catch (Exception ex) { Set(savePath, "recovery_failed", "Inferno recovery could not be completed (" + ex.GetType().Name + "). Keep the existing save and journal copies for retry.", false); Debug.LogWarning(NoticeFor(savePath)); }
		}
		/// <summary>
		/// Internal forwards to the private JSON and build checks.
		/// </summary>
		internal static bool ForwardCompleteJson024(string text) { return IsCompleteJson(text); }
		internal static bool ForwardOwnedBuild024(Dictionary<string, object> build) { return Build(build); }
		/// <summary>
		/// Checks that the pending journal is exactly the legacy migration that raw plus
		/// stagedProgress would produce, and returns its save text for reuse. It returns "" when
		/// there is no pending journal and throws on any mismatch, stale state or unrelated entry.
		/// </summary>
		internal static string MatchingLegacyPending023(string path, Dictionary<string, object> raw, Dictionary<string, object> stagedProgress) {
			Journal pending = Read(path, out string pendingDamaged, true);
			if (pending == null) { if (pendingDamaged.Length > 0) { throw new InvalidDataException("The pending legacy intent is unreadable; all profile copies remain held."); } return ""; }
			Journal primary = Read(path, out string primaryDamaged);
			if (primary == null && primaryDamaged.Length > 0) { throw new InvalidDataException("The existing permanent journal is unreadable; no legacy intent was substituted."); }
			Dictionary<string, object> staged = J.Obj(Json.Parse(pending.saveText)), expected = Copy(raw), progress = Copy(stagedProgress);
			Dictionary<string, object> stagedHeroes = J.Obj(J.Obj(staged, "campaign_progression"), "heroes"), heroes = J.Obj(progress, "heroes");
			int matched = 0;
			foreach (string hero in J.Strings(J.Get(J.Obj(progress, "legacy_access_migration"), "owned_heroes"))) {
				Dictionary<string, object> rec = J.Obj(heroes, hero), auth = J.Obj(rec, AuthorizationKey);
				// Owned heroes without a legacy authorization must not appear in the pending
				// intent.
				if (!LegacyAuthorization015(auth)) { if (pending.heroes.ContainsKey(hero)) { throw new InvalidDataException("Mixed ordinary and legacy pending transactions require recovery review."); } continue; }
				Dictionary<string, object> source = J.Obj(stagedHeroes, hero), sourceAuth = J.Obj(source, AuthorizationKey);
				if (!Authorization(sourceAuth, hero, path) || !LegacyAuthorization015(sourceAuth)) { throw new InvalidDataException("The pending migration has a different owner/policy authorization."); }
				// Copies the pending source's commit ids into the staged copy, so the comparison
				// below checks every other field exactly.
				rec["commit_id"] = J.S(source, "commit_id", ""); auth["commit_id"] = J.S(sourceAuth, "commit_id", "");
				if (Json.Write(rec) != Json.Write(source)) { throw new InvalidDataException("The pending migration differs from the exact source record/context."); }
				// Heroes already finalized must agree in commit id and must not also be pending.
				// Other heroes need a pending proof identical to a fresh snapshot of the source
				// record, and each one adds to matched.
				if (primary != null && primary.heroes.ContainsKey(hero)) {
					if (J.S(J.Obj(J.Obj(primary.heroes, hero), "authorization"), "commit_id", "") != J.S(sourceAuth, "commit_id", "")) { throw new InvalidDataException("The pending migration conflicts with permanent owner evidence."); }
					if (pending.heroes.ContainsKey(hero)) { throw new InvalidDataException("The legacy intent includes an already finalized owner."); }
				} else {
					if (!pending.heroes.ContainsKey(hero) || Json.Write(J.Obj(pending.heroes, hero)) != Json.Write(SnapshotProof(hero, source, path))) { throw new InvalidDataException("The pending source/build proof is incomplete or differs from its payload."); }
					matched++;
				}
			}
			// Every pending entry must be a matched hero; three pending entries with two matched
			// throws.
			if (pending.heroes.Count != matched) { throw new InvalidDataException("The pending migration includes unrelated owners."); }
			// The expected staged save is raw with the new progression, version 4, difficulty 3,
			// and generation raw + 1. A missing or negative generation gives 1; 5 gives 6, and
			// checked throws on overflow.
			expected["campaign_progression"] = progress; expected["save_version"] = 4; expected["difficulty"] = 3;
			expected["save_generation"] = checked(Math.Max(0, J.I(raw, "save_generation", 0)) + 1); expected["save_transaction"] = pending.transaction;
			if (Json.Write(expected) != Json.Write(staged)) { throw new InvalidDataException("The pending migration is stale or changes original account/profile values."); }
			return pending.saveText;
		}
		/// <summary>
		/// The first of the save and its .bak that is complete JSON decides: true only if its
		/// reserialized form equals raw's. If neither is complete, the result is false.
		/// </summary>
		internal static bool LegacySourceStillMatches023(string path, Dictionary<string, object> raw) {
			foreach (string file in new[] { path, path + ".bak" }) {
				if (!File.Exists(file)) { continue; }
				string text = File.ReadAllText(file);
				if (IsCompleteJson(text)) { return Json.Write(J.Obj(Json.Parse(text))) == Json.Write(raw); }
			}
			return false;
		}
	}
}
