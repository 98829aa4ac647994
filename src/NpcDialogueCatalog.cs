/*
 * Loads a bilingual (English and Russian) NPC dialogue catalog from embedded JSON defaults and an
 * optional server overrides file, validates every line and pool strictly, and answers lookups from
 * it. NpcDialogueCatalog is immutable: ParseDefaults builds the base, and WithOverrides always
 * layers an overrides document onto that base to produce a new catalog. NpcDialogueContentStore
 * holds the defaults and the active catalog, and swaps in the active one only after an override
 * parse succeeds. The static NpcDialogueContent loads lazily, reloads once per server start from
 * Tick, and turns dialogue keys into self-contained base64 snapshot strings that ReadSnapshot
 * decodes and re-validates.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace RoleplayNPCs
{
    internal sealed class NpcDialogueCatalog
    {
        /// <summary>
        /// 2 * 1024 * 1024 = 2,097,152. Parse compares this against the UTF-8 byte count of the
        /// JSON, and Reload compares it against the raw override file size.
        /// </summary>
        internal const int MaxFileBytes = 2 * 1024 * 1024;
        /// <summary>
        /// Upper bound in characters for both a line's text in each language and a default line's
        /// key.
        /// </summary>
        internal const int MaxLineLength = 512;
        internal const string WirePrefix = "@rpnpcd|";

        /// <summary>
        /// No BOM is emitted, and invalid bytes throw DecoderFallbackException instead of decoding
        /// to replacement characters.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// The only brace forms allowed in dialogue text are {name} and {speaker:…|…|…} or
        /// {listener:…|…|…}, each with exactly three fields that contain no braces or pipes.
        /// </summary>
        private static readonly Regex Tokens = new Regex("\\{name\\}|\\{(?:speaker|listener):[^{}|]*\\|[^{}|]*\\|[^{}|]*\\}");
        /// <summary>
        /// Keyed by line ID. _keys below is the same set of lines keyed by their key string.
        /// </summary>
        private readonly Dictionary<string, Line> _ids;
        private readonly Dictionary<string, Line> _keys;
        private readonly Dictionary<string, Pool> _pools;
        /// <summary>
        /// Pool ID mapped to its rows, with each line ID already translated into that line's key.
        /// </summary>
        private readonly Dictionary<string, string[][]> _rows;
        /// <summary>
        /// Exists only for the three exchange pools. It maps a key to the whole row that contains
        /// it.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, string[]>> _exchanges;

        /// <summary>
        /// Deserialization target. Unknown properties are rejected, so a file may only carry
        /// version, lines and pools.
        /// </summary>
        internal sealed class Document
        {
            public int version;
            public Line[] lines;
            public Pool[] pools;
        }

        internal sealed class Line
        {
            public string id;
            public string key;
            public string en;
            public string ru;
        }

        /// <summary>
        /// rows holds line IDs. kind decides which row shapes ValidatePool accepts.
        /// </summary>
        internal sealed class Pool
        {
            public string id;
            public string kind;
            public string description;
            public string[][] rows;
        }

        /// <summary>
        /// Expects input that has already been validated. If two lines share a key, _keys.Add
        /// throws here.
        /// </summary>
        private NpcDialogueCatalog(
            Dictionary<string, Line> ids, Dictionary<string, Pool> pools)
        {
            _ids = ids;
            _keys = new Dictionary<string, Line>(StringComparer.Ordinal);
            foreach (Line one in ids.Values) _keys.Add(one.key, one);
            _pools = pools;
            _rows = new Dictionary<string, string[][]>(StringComparer.Ordinal);
            _exchanges = new Dictionary<string, Dictionary<string, string[]>>(
                StringComparer.Ordinal);
            foreach (Pool pool in pools.Values)
            {
                // Translates each row from line IDs to keys through ids. Every ID is known to
                // exist because ValidatePool checked it.
                string[][] keys = new string[pool.rows.Length][];
                for (int row = 0; row < keys.Length; row++)
                {
                    keys[row] = new string[pool.rows[row].Length];
                    for (int i = 0; i < keys[row].Length; i++)
                        keys[row][i] = ids[pool.rows[row][i]].key;
                }
                _rows.Add(pool.id, keys);
                if (pool.id == "exchange.shared"
                    || pool.id == "exchange.profession"
                    || pool.id == "exchange.support")
                {
                    // The profession exchange is indexed by each row's second entry, and the other
                    // two by the first. ValidatePool makes those entries unique, so map.Add does
                    // not meet a duplicate ID.
                    int field = pool.id == "exchange.profession" ? 1 : 0;
                    Dictionary<string, string[]> map = new Dictionary<string, string[]>(
                        StringComparer.Ordinal);
                    foreach (string[] row in keys) map.Add(row[field], row);
                    _exchanges.Add(pool.id, map);
                }
            }
        }

        internal int Count { get { return _ids.Count; } }

        /// <summary>
        /// Builds the base catalog. Any invalid line or pool throws FormatException, and no partial
        /// catalog is returned.
        /// </summary>
        internal static NpcDialogueCatalog ParseDefaults(string json)
        {
            Document document = Parse(json);
            Dictionary<string, Line> ids = new Dictionary<string, Line>(
                StringComparer.Ordinal);
            HashSet<string> keys = new HashSet<string>(StringComparer.Ordinal);
            foreach (Line one in document.lines)
            {
                // IDs must be well-formed and unique. Keys must be non-empty, at most 512
                // characters, and unique across all lines.
                if (one == null || !ValidId(one.id) || ids.ContainsKey(one.id) ||
                    string.IsNullOrEmpty(one.key) ||
                    one.key.Length > MaxLineLength || !keys.Add(one.key))
                    throw new FormatException("Invalid or duplicate default dialogue ID/key");
                ValidateText(one.en);
                ValidateText(one.ru);
                // Stores copies so the catalog does not share objects with the deserialized
                // document.
                ids.Add(one.id, Copy(one));
            }
            if (ids.Count == 0) throw new FormatException("Empty default dialogue catalog");
            Dictionary<string, Pool> pools = new Dictionary<string, Pool>(StringComparer.Ordinal);
            if (document.pools == null) throw new FormatException("Default topic pools are missing");
            foreach (Pool pool in document.pools)
            {
                ValidatePool(pool, ids);
                if (pools.ContainsKey(pool.id))
                    throw new FormatException("Duplicate default pool ID");
                pools.Add(pool.id, Copy(pool));
            }
            return new NpcDialogueCatalog(ids, pools);
        }

        /// <summary>
        /// Returns a new catalog and leaves this one untouched. A throw at any point discards the
        /// whole override set.
        /// </summary>
        internal NpcDialogueCatalog WithOverrides(string json)
        {
            Document document = Parse(json);
            Dictionary<string, Line> next = new Dictionary<string, Line>(
                _ids, StringComparer.Ordinal);
            HashSet<string> touched = new HashSet<string>(StringComparer.Ordinal);
            foreach (Line one in document.lines)
            {
                // An ID may appear only once per overrides file.
                if (one == null || !ValidId(one.id) || !touched.Add(one.id))
                    throw new FormatException("Invalid or duplicate override ID");
                Line old;
                if (!next.TryGetValue(one.id, out old))
                {
                    // Unknown IDs define new lines. They must start with "custom." and leave key
                    // empty, and their key is generated, e.g. custom.greet gets
                    // "#dialogue:custom.greet".
                    if (!one.id.StartsWith("custom.", StringComparison.Ordinal) ||
                        one.key != null)
                        throw new FormatException(
                            "New lines need a custom. ID and no key");
                    ValidateText(one.en);
                    ValidateText(one.ru);
                    next.Add(one.id, new Line { id = one.id,
                        key = "#dialogue:" + one.id, en = one.en, ru = one.ru });
                    continue;
                }
                // For existing lines the key may be omitted, but if it is given it must equal the
                // current one.
                if (one.key != null && one.key != old.key)
                    throw new FormatException("Dialogue key cannot change: " + one.id);
                ValidateText(one.en);
                ValidateText(one.ru);
                // Only the presence of {name} is compared, per language. Adding {name} to a line
                // that lacked it is rejected, as is dropping it.
                if (one.en.Contains("{name}") != old.en.Contains("{name}") ||
                    one.ru.Contains("{name}") != old.ru.Contains("{name}"))
                    throw new FormatException("Preserve {name} placeholders: " + one.id);
                next[one.id] = new Line { id = old.id, key = old.key,
                    en = one.en, ru = one.ru };
            }
            // The same 4096 cap that Parse puts on one file also bounds defaults and new custom
            // lines together.
            if (next.Count > 4096)
                throw new FormatException("At most 4096 total dialogue lines");
            Dictionary<string, Pool> pools = new Dictionary<string, Pool>(
                _pools, StringComparer.Ordinal);
            HashSet<string> pertinent = new HashSet<string>(StringComparer.Ordinal);
            if (document.pools != null)
            {
                foreach (Pool patch in document.pools)
                {
                    Pool old;
                    // The patch ID must name a pool that already exists. A null ID is looked up as
                    // the empty string, so it fails here too.
                    if (patch == null || !pertinent.Add(patch.id) ||
                        !pools.TryGetValue(patch.id ?? string.Empty, out old))
                        throw new FormatException("Unknown or duplicate pool ID");
                    // Only "topics" and "personal" pools accept patches. "lines" and
                    // "fixed-topics" pools are rejected.
                    if (old.kind != "topics" && old.kind != "personal")
                        throw new FormatException(
                            "This pool has fixed sequencing: " + old.id);
                    if (patch.kind != null && patch.kind != old.kind)
                        throw new FormatException("Pool kind cannot change");
                    // The patch rows are validated on their own first, before they are appended to
                    // the built-in rows.
                    Pool merged = new Pool { id = old.id, kind = old.kind,
                        rows = patch.rows };
                    ValidatePool(merged, next);
                    foreach (string[] replacement in merged.rows)
                    {
                        // Every new row must match the length of the pool's first built-in row. A
                        // pool whose first row is two lines long therefore accepts only two-line
                        // rows.
                        if (replacement.Length != old.rows[0].Length)
                            throw new FormatException(
                                "Preserve this pool's row length: " + old.id);
                    }
                    // Topic overrides are additive; built-in openers remain.
                    if (merged.rows.Length + old.rows.Length > 64)
                        throw new FormatException(
                            "At most 64 rows per topic pool");
                    // Built-in rows come first and patch rows follow them. For example, 10
                    // built-in rows plus 5 patch rows gives 15 rows.
                    List<string[]> rows = new List<string[]>(old.rows);
                    rows.AddRange(merged.rows);
                    merged.rows = rows.ToArray();
                    // This second pass catches a patch row whose opening line is already used by a
                    // built-in row.
                    ValidatePool(merged, next);
                    pools[old.id] = Copy(merged);
                }
            }
            return new NpcDialogueCatalog(next, pools);
        }

        /// <summary>
        /// Clones each row array so later changes to the source cannot reach the stored pool.
        /// </summary>
        private static Pool Copy(Pool pool)
        {
            string[][] rows = new string[pool.rows.Length][];
            for (int row = 0; row < rows.Length; row++)
                rows[row] = (string[])pool.rows[row].Clone();
            return new Pool { id = pool.id, kind = pool.kind,
                description = pool.description, rows = rows };
        }
        /// <summary>
        /// Kinds are "lines" (exactly one row of any length), "topics" (rows of 1–2 lines),
        /// "fixed-topics" (rows of 2) and "personal" (rows of 4). Every pool has 1–64 rows, and
        /// every row has 1–32 known line IDs.
        /// </summary>
        private static void ValidatePool(Pool pool, Dictionary<string, Line> ids)
        {
            if (pool == null || !ValidId(pool.id) || pool.rows == null ||
                pool.rows.Length == 0 || pool.rows.Length > 64 ||
                pool.id == "exchange.profession" && pool.kind != "personal" ||
                pool.kind != "lines" && pool.kind != "topics" &&
                pool.kind != "fixed-topics" && pool.kind != "personal")
                throw new FormatException("Invalid topic pool");
            HashSet<string> openings = new HashSet<string>(StringComparer.Ordinal);
            HashSet<string> followUps = new HashSet<string>(StringComparer.Ordinal);
            foreach (string[] row in pool.rows)
            {
                // -1 means the length is not fixed. Rows are then bounded only by the 1..32 check
                // and, for topics, by the check that follows.
                int fixedSize = pool.kind == "personal" ? 4 :
                    (pool.kind == "lines" || pool.kind == "topics" ? -1 : 2);
                if (row == null || row.Length == 0 || row.Length > 32 ||
                    fixedSize > 0 && row.Length != fixedSize)
                    throw new FormatException("Wrong topic row length: " + pool.id);
                if (pool.kind == "topics" && row.Length > 2)
                    throw new FormatException(
                        "Ordinary topics need one or two lines");
                foreach (string id in row)
                {
                    if (id == null || !ids.ContainsKey(id))
                        throw new FormatException(
                            "Unknown topic line ID: " + pool.id);
                }
                // No two rows in a pool may share a first entry. exchange.profession additionally
                // requires unique second entries, which is what its lookup map is keyed on.
                if (!openings.Add(row[0]))
                    throw new FormatException("Duplicate topic opening: " + pool.id);
                if (pool.id == "exchange.profession" && !followUps.Add(row[1]))
                    throw new FormatException(
                        "Duplicate profession reflection: " + pool.id);
            }
            if (pool.kind == "lines" && pool.rows.Length != 1)
                throw new FormatException("Lines pool needs one row");
        }
        internal string Key(string id) { return _ids[id].key; }
        /// <summary>
        /// Reduces a key to a catalog line ID for display. It returns "none" for null, and one of
        /// two fixed labels for keys that are not registered.
        /// </summary>
        internal string Identity(string key)
        {
            if (key == null) return "none";
            if (key.StartsWith("@rpnpc|", StringComparison.Ordinal))
            {   // speaker / listener annotations do not alter identity
                // Keeps only the first two pipe fields, e.g. "@rpnpc|k|Ann" becomes "@rpnpc|k", so
                // different speaker names resolve to the same line.
                string[] parts = key.Split('|');
                key = parts.Length > 1 ? "@rpnpc|" + parts[1] : key;
            }
            Line line;
            if (!_keys.TryGetValue(key, out line))
                return key.StartsWith(WirePrefix, StringComparison.Ordinal)
                    ? "bilingual snapshot" : "legacy/unregistered";
            return line.id;
        }
        /// <summary>
        /// Uses the dictionary indexer, so an unknown key throws KeyNotFoundException.
        /// </summary>
        internal string Russian(string key) { return _keys[key].ru; }
        /// <summary>
        /// Returns a clone of the pool's first row only, so callers cannot alter the catalog.
        /// </summary>
        internal string[] Lines(string id) { return (string[])_rows[id][0].Clone(); }
        internal List<string[]> Topics(string id)
        {
            List<string[]> rows = new List<string[]>();
            foreach (string[] row in _rows[id])
                rows.Add((string[])row.Clone());
            return rows;
        }
        /// <summary>
        /// Returns null when the key is null, the pool is not an exchange pool, or no row contains
        /// the key. Otherwise it returns a copy of the matching row.
        /// </summary>
        internal string[] FindExchange(string pool, string key)
        {
            Dictionary<string, string[]> map;
            string[] row;
            if (key == null || !_exchanges.TryGetValue(pool, out map) ||
                !map.TryGetValue(key, out row))
                return null;
            return (string[])row.Clone();
        }

        private static Line Copy(Line line)
        {
            return new Line { id = line.id, key = line.key,
                en = line.en, ru = line.ru };
        }
        /// <summary>
        /// Requires 1–100 characters from a-z, 0-9, '_', '.' and '-'. \A and \z anchor the match to
        /// the whole string.
        /// </summary>
        private static bool ValidId(string id)
        {
            return id != null && Regex.IsMatch(id, "\\A[a-z0-9_.-]{1,100}\\z");
        }

        /// <summary>
        /// Runs two passes. A token scan first rejects comments and duplicate property names, then
        /// deserialization binds the document with depth and member limits.
        /// </summary>
        private static Document Parse(string json)
        {
            if (json == null || Utf8.GetByteCount(json) > MaxFileBytes)
                throw new FormatException("Dialogue file is too large");
            // One set per open object. Property names are compared only within their own object,
            // so nested objects may reuse names.
            Stack<HashSet<string>> properties = new Stack<HashSet<string>>();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.MaxDepth = 32;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.Comment)
                        throw new FormatException("JSON comments are unsupported");
                    if (reader.TokenType == JsonToken.StartObject)
                        properties.Push(new HashSet<string>(StringComparer.Ordinal));
                    else if (reader.TokenType == JsonToken.EndObject)
                        properties.Pop();
                    else if (reader.TokenType == JsonToken.PropertyName &&
                             !properties.Peek().Add((string)reader.Value))
                        throw new FormatException(
                            "Duplicate JSON property: " + reader.Value);
                }
            }
            // Type names and $-metadata are disabled, and any property without a matching field
            // raises an error.
            Document document = JsonConvert.DeserializeObject<Document>(json,
                new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Error, MaxDepth = 32 });
            // pools is not checked here. ParseDefaults requires it, and WithOverrides treats it as
            // optional.
            if (document == null || document.version != 1 || document.lines == null ||
                document.lines.Length > 4096)
                throw new FormatException("Expected version 1 and a lines array (up to 4096 entries)");
            return document;
        }
        private static void ValidateText(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxLineLength ||
                text.Contains("@rpnpc") || text.IndexOfAny(new char[] { '<', '>' }) >= 0)
                throw new FormatException(
                    "Invalid dialogue text (1..512 characters; no wire or markup tags)");
            foreach (char one in text)
                if (char.IsControl(one))
                    throw new FormatException("Dialogue must be a single printable line");
            // All allowed tokens are removed before braces are checked. "Hi {name}" leaves "Hi "
            // and passes, while "Hi {who}" still contains braces and is rejected.
            string withoutTokens = Tokens.Replace(text, string.Empty);
            if (withoutTokens.IndexOfAny(new char[] { '{', '}' }) >= 0)
                throw new FormatException("Unsupported dialogue placeholder");
        }

        /// <summary>
        /// Empty text and existing snapshots pass through unchanged, as does any key not in the
        /// catalog. Known keys become WirePrefix + base64(en) | base64(ru) | base64(speaker).
        /// </summary>
        internal string Snapshot(string text)
        {
            if (string.IsNullOrEmpty(text) || text.StartsWith(WirePrefix, StringComparison.Ordinal))
                return text;
            string lookup = text; string speaker = null;
            if (text.StartsWith("@rpnpc|", StringComparison.Ordinal))
            {
                string[] parts = text.Split('|');
                lookup = parts.Length > 1 ? "@rpnpc|" + parts[1] : text;
                // "@rpnpc|k" has no third field, so the speaker becomes "?". A plain key with no
                // annotation gets an empty speaker.
                speaker = parts.Length > 2 ? parts[2] : "?";
            }
            Line line;
            if (!_keys.TryGetValue(lookup, out line)) return text;
            // The base64 alphabet has no '|', so ReadSnapshot can split on it safely.
            return WirePrefix + Encode(line.en) + "|" + Encode(line.ru)
                + "|" + Encode(speaker ?? string.Empty);
        }
        private static string Encode(string text)
        {
            return Convert.ToBase64String(Utf8.GetBytes(text));
        }
        /// <summary>
        /// Returns false only when the string is not a snapshot. A malformed snapshot still returns
        /// true, with all three outputs left empty.
        /// </summary>
        internal static bool ReadSnapshot(string wire, out string en,
            out string ru, out string name)
        {
            en = ru = name = string.Empty;
            if (wire == null || !wire.StartsWith(WirePrefix, StringComparison.Ordinal))
                return false;
            try
            {
                // Oversized input or a wrong field count is treated as a snapshot with empty text,
                // not rejected.
                if (wire.Length > 8192) return true;
                string[] parts = wire.Substring(WirePrefix.Length).Split('|');
                if (parts.Length != 3) return true;
                string a = Utf8.GetString(Convert.FromBase64String(parts[0]));
                string b = Utf8.GetString(Convert.FromBase64String(parts[1]));
                string c = Utf8.GetString(Convert.FromBase64String(parts[2]));
                // Decoded text is validated again, with the same rules as catalog text. Names
                // longer than 40 characters leave every output empty.
                ValidateText(a); ValidateText(b);
                if (c.Length > 40) return true;
                en = a; ru = b; name = c;
                return true;
            }
            catch (Exception ex)
            {
                // Bad base64, invalid UTF-8 and failed validation are absorbed, and any other
                // exception propagates. The outputs are assigned only after every check, so here
                // they are still empty.
                if (!(ex is FormatException) && !(ex is DecoderFallbackException)) throw;
            }
            return true;
        }
    }

    /// <summary>
    /// _defaults never changes after construction. _active is replaced only by a successful Reload.
    /// </summary>
    internal sealed class NpcDialogueContentStore
    {
        private readonly NpcDialogueCatalog _defaults;
        private NpcDialogueCatalog _active;

        internal NpcDialogueContentStore(NpcDialogueCatalog defaults)
        {
            _defaults = _active = defaults;
        }
        internal string Snapshot(string text) { return _active.Snapshot(text); }
        internal string Key(string id) { return _active.Key(id); }
        internal string Identity(string key) { return _active.Identity(key); }
        /// <summary>
        /// Always answers from the defaults, so Russian text from overrides is not returned here.
        /// </summary>
        internal string Russian(string key) { return _defaults.Russian(key); }
        internal string[] Lines(string id) { return _active.Lines(id); }
        internal List<string[]> Topics(string id) { return _active.Topics(id); }
        internal List<string[]> DefaultTopics(string id)
        { return _defaults.Topics(id); }
        internal string[] FindExchange(string pool, string key)
        { return _active.FindExchange(pool, key); }
        /// <summary>
        /// Overrides are always applied to the defaults, never to the current active catalog, so
        /// successive reloads do not stack. A null json returns to the defaults.
        /// </summary>
        internal bool Reload(string json, out string error)
        {
            try
            {
                NpcDialogueCatalog next = json == null
                    ? _defaults : _defaults.WithOverrides(json);
                // Assigned only after WithOverrides succeeds. On any exception the previous
                // catalog stays active and the message is returned.
                _active = next; error = null; return true;
            }
            catch (Exception ex) { error = ex.Message; return false; }
        }
    }

    /// <summary>
    /// Process-wide facade. Every lookup first ensures the embedded defaults were loaded, and every
    /// lookup except Snapshot throws if they could not be.
    /// </summary>
    internal static class NpcDialogueContent
    {
        private static NpcDialogueContentStore _store;
        private static bool _loaded;
        private static bool _configured;

        internal static string DirectoryPath
        { get { return Path.Combine(BepInEx.Paths.ConfigPath, "RoleplayNPCs"); } }

        private static string DefaultsJson()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            using (Stream stream = assembly.GetManifestResourceStream(
                "RoleplayNPCs.DialogueDefaults.json"))
            {
                if (stream == null) throw new IOException("Embedded dialogue defaults are missing");
                using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
        }
        /// <summary>
        /// _loaded is set before the attempt, so a failed load is logged once and is not retried.
        /// _store then stays null.
        /// </summary>
        private static void EnsureLoaded()
        {
            if (_loaded) return;
            _loaded = true;
            try { _store = new NpcDialogueContentStore(NpcDialogueCatalog.ParseDefaults(DefaultsJson())); }
            catch (Exception ex)
            { RoleplayNPCPlugin.Log.LogWarning("Required dialogue defaults unavailable: " + ex.Message); }
        }
        /// <summary>
        /// Runs the reload at most once, and only after ZNet exists and reports this instance as
        /// the server.
        /// </summary>
        internal static void Tick()
        {
            if (_configured || ZNet.instance == null || !ZNet.instance.IsServer()) return;
            _configured = true;
            string result;
            if (Reload(out result)) RoleplayNPCPlugin.Log.LogInfo(result);
            else RoleplayNPCPlugin.Log.LogWarning(result);
        }
        /// <summary>
        /// Overwrites dialogue.defaults.json with the embedded defaults and then applies
        /// dialogue.overrides.json if that file exists. A missing overrides file returns to the
        /// defaults.
        /// </summary>
        internal static bool Reload(out string result)
        {
            EnsureLoaded();
            if (_store == null) { result = "Dialogue defaults unavailable; reload failed."; return false; }
            try
            {
                Directory.CreateDirectory(DirectoryPath);
                string defaultsPath = Path.Combine(DirectoryPath, "dialogue.defaults.json");
                File.WriteAllText(defaultsPath, DefaultsJson(), new UTF8Encoding(false));
                string overridesPath = Path.Combine(DirectoryPath, "dialogue.overrides.json");
                string overrides = null;
                if (File.Exists(overridesPath))
                {
                    using (FileStream stream = File.OpenRead(overridesPath))
                    {
                        if (stream.Length > NpcDialogueCatalog.MaxFileBytes)
                            throw new IOException("Dialogue override file exceeds 2 MiB");
                        // Reads up to one byte past the limit, so a file that grows after the
                        // Length check is still caught by the count test.
                        byte[] data = new byte[NpcDialogueCatalog.MaxFileBytes + 1];
                        int count = 0, got;
                        while (count < data.Length && (got = stream.Read(
                            data, count, data.Length - count)) > 0) count += got;
                        if (count > NpcDialogueCatalog.MaxFileBytes)
                            throw new IOException("Dialogue override file exceeds 2 MiB");
                        // Decodes strictly, since invalid UTF-8 throws, and strips any leading
                        // byte-order marks before parsing.
                        overrides = new UTF8Encoding(false, true).GetString(
                            data, 0, count).TrimStart('\uFEFF');
                    }
                }
                string error;
                if (!_store.Reload(overrides, out error))
                {
                    result = "Dialogue reload rejected; previous content retained: " + error;
                    return false;
                }
                result = "Dialogue reloaded. New conversations use " +
                    (overrides == null ? "built-in defaults." : "server overrides.");
                return true;
            }
            catch (Exception ex)
            { result = "Dialogue reload failed; previous content retained: " + ex.Message; return false; }
        }
        /// <summary>
        /// Unlike the other lookups, this returns the text unchanged when no store is loaded.
        /// </summary>
        internal static string Snapshot(string text)
        {
            EnsureLoaded();
            if (text != null && text.StartsWith("@rpnpc|", StringComparison.Ordinal))
            {   // Re-sanitize annotations at the Valheim row boundary.
                string[] parts = text.Split('|');
                // Only three fields survive. "@rpnpc|k|A|B" becomes "@rpnpc|k|" followed by
                // NpcDialogue.SafeName("A").
                if (parts.Length > 2) text = parts[0] + "|" + parts[1] + "|"
                    + NpcDialogue.SafeName(parts[2]);
            }
            return _store == null ? text : _store.Snapshot(text);
        }
        internal static string Key(string id)
        { EnsureLoaded(); return RequireStore().Key(id); }
        internal static string Identity(string key)
        { EnsureLoaded(); return RequireStore().Identity(key); }
        internal static string DefaultRussian(string key)
        { EnsureLoaded(); return RequireStore().Russian(key); }
        internal static string[] Lines(string id)
        { EnsureLoaded(); return RequireStore().Lines(id); }
        internal static List<string[]> Topics(string id)
        { EnsureLoaded(); return RequireStore().Topics(id); }
        internal static List<string[]> DefaultTopics(string id)
        { EnsureLoaded(); return RequireStore().DefaultTopics(id); }
        internal static string[] FindExchange(string pool, string key)
        { EnsureLoaded(); return RequireStore().FindExchange(pool, key); }
        /// <summary>
        /// Turns a failed default load into InvalidOperationException at the call site.
        /// </summary>
        private static NpcDialogueContentStore RequireStore()
        {
            if (_store == null) throw new InvalidOperationException(
                "Required built-in dialogue catalog is unavailable");
            return _store;
        }
        /// <summary>
        /// Produces a new array and leaves the input as it was. Null elements stay null.
        /// </summary>
        internal static string[] Snapshot(string[] lines)
        {
            if (lines == null) return null;
            string[] copy = new string[lines.Length];
            for (int i = 0; i < lines.Length; i++) copy[i] = Snapshot(lines[i]);
            return copy;
        }
    }

    /// <summary>
    /// Holds fields only, with no logic or validation of its own.
    /// </summary>
    internal sealed class NpcDialogueDecision
    {
        internal string Source;
        internal string Basis;
        internal string Key;
        internal string Identity;
        internal string Audience;
        internal string Pool;
        internal string Wire;
        internal string[] Exchange;
        internal NpcWellbeingAssessment Mood;
        internal NpcTemperament Trait;
        internal NpcProfession Profession;
        internal int Total;
        internal int Eligible;
        internal float At;
    }
}
