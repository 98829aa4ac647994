/*
 * Keeps a per-world JSON archive of resident NPCs and their wardrobe objects so missing residents
 * can be rebuilt from it. NpcArchiveStore reads and writes the file with size, shape and world
 * checks; NpcRecoveryArchive drives a session by loading the archive in Begin, validating and
 * restoring through an INpcArchiveWorld, then capturing tracked residents in Save. NpcArchiveWorld
 * is that world adapter: it indexes live resident and wardrobe objects by resident identity,
 * snapshots their stored fields into NpcArchiveData, and recreates objects from snapshots while
 * relinking resident and wardrobe in both directions. Begin must run before Forget or Save, which
 * use the loaded document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// A serializable copy of one network object: its transform, each typed field table keyed by
    /// hashed name, and fixture links stored as prefab plus position rather than object ids.
    /// </summary>
    internal sealed class NpcArchiveData
    {
        public NpcArchivePoint Position = new NpcArchivePoint();
        /// <summary>
        /// W = 1 makes the default rotation the identity quaternion rather than all zeros.
        /// </summary>
        public NpcArchivePoint Rotation = new NpcArchivePoint { W = 1f };
        public Dictionary<int, float> Floats = new Dictionary<int, float>();
        public Dictionary<int, NpcArchivePoint> Vectors = new Dictionary<int, NpcArchivePoint>();
        public Dictionary<int, NpcArchivePoint> Quaternions = new Dictionary<int, NpcArchivePoint>();
        public Dictionary<int, int> Ints = new Dictionary<int, int>();
        public Dictionary<int, long> Longs = new Dictionary<int, long>();
        public Dictionary<int, string> Strings = new Dictionary<int, string>();
        public Dictionary<int, byte[]> Bytes = new Dictionary<int, byte[]>();
        public Dictionary<string, NpcArchiveReference> References = new Dictionary<string, NpcArchiveReference>();
        /// <summary>
        /// The only string-named links that are snapshotted and restored; Validate rejects any
        /// other key.
        /// </summary>
        internal static readonly string[] ReferenceKeys =
        {
            "RPNPC_AssignedBed",
            "RPNPC_PoseExitFixture",
            "RPNPC_BathExitFixture"
        };

        /// <summary>
        /// Rejects null tables, non-finite numbers, null strings or byte arrays, and references
        /// with an unknown key, prefab 0 or a missing position, so Create never has to check them.
        /// </summary>
        internal void Validate()
        {
            if (Position == null || Rotation == null || Floats == null || Vectors == null || Quaternions == null || Ints == null || Longs == null || Strings == null || Bytes == null || References == null)
            {
                throw new InvalidDataException("Incomplete resident archive data.");
            }
            Position.Validate();
            Rotation.Validate();
            foreach (float value in Floats.Values) if (!NpcArchivePoint.Finite(value)) throw new InvalidDataException("Non-finite archive value.");
            foreach (NpcArchivePoint value in Vectors.Values) ValidatePoint(value);
            foreach (NpcArchivePoint value in Quaternions.Values) ValidatePoint(value);
            foreach (string value in Strings.Values) if (value == null) throw new InvalidDataException("Null archive string.");
            foreach (byte[] value in Bytes.Values) if (value == null) throw new InvalidDataException("Null archive bytes.");
            foreach (KeyValuePair<string, NpcArchiveReference> item in References)
            {
                if (Array.IndexOf(ReferenceKeys, item.Key) < 0 || item.Value == null || item.Value.Prefab == 0) { throw new InvalidDataException("Invalid archived fixture reference."); }
                ValidatePoint(item.Value.Position);
            }
        }

        private static void ValidatePoint(NpcArchivePoint value)
        {
            if (value == null)
            {
                throw new InvalidDataException("Null archive coordinate.");
            }
            value.Validate();
        }
    }

    internal sealed class NpcArchiveReference
    {
        public int Prefab;
        public NpcArchivePoint Position;
    }

    internal sealed class NpcArchiveResident
    {
        public NpcArchiveData Npc;
        public NpcArchiveData Wardrobe;
    }

    internal sealed class NpcArchiveDocument
    {
        public int Version = 1;
        public long WorldUid;
        public Dictionary<string, NpcArchiveResident> Residents = new Dictionary<string, NpcArchiveResident>();

        /// <summary>
        /// Accepts only version 1 for the expected world with at most 10000 residents, each keyed
        /// by a 32-hex-digit identity and carrying resident data; a wardrobe snapshot is optional.
        /// </summary>
        internal void Validate(long worldUid)
        {
            if (Version != 1 || WorldUid != worldUid || Residents == null || Residents.Count > 10000) { throw new InvalidDataException("Unsupported, wrong-world or oversized NPC archive."); }
            Guid id;
            foreach (KeyValuePair<string, NpcArchiveResident> item in Residents)
            {
                if (!Guid.TryParseExact(item.Key, "N", out id) || item.Value == null || item.Value.Npc == null) { throw new InvalidDataException("Invalid resident identity in archive."); }
                item.Value.Npc.Validate();
                if (item.Value.Wardrobe != null) item.Value.Wardrobe.Validate();
            }
        }
    }

    internal sealed class NpcArchiveStore
    {
        private readonly string _directory;
        private string _lastJson;
        /// <summary>
        /// The 64 MiB limit is applied both to the file before reading and to serialized output
        /// before writing.
        /// </summary>
        private const int MaximumBytes = 64 * 1024 * 1024;

        internal NpcArchiveStore(string directory) { _directory = directory; }
        internal string PathFor(long worldUid) { return Path.Combine(_directory, worldUid.ToString(CultureInfo.InvariantCulture) + ".json"); }
        /// <summary>
        /// No type names or metadata properties are honored, nesting is capped at 32 levels, and
        /// any JSON property without a matching field makes deserialization fail.
        /// </summary>
        private static JsonSerializerSettings Settings()
        {
            return new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MaxDepth = 32,
                MissingMemberHandling = MissingMemberHandling.Error
            };
        }

        internal NpcArchiveDocument Load(long worldUid)
        {
            string path = PathFor(worldUid);
            // No file yet means an empty archive for this world, not an error.
            if (!File.Exists(path)) { return new NpcArchiveDocument { WorldUid = worldUid }; }
            if (new FileInfo(path).Length > MaximumBytes) { throw new InvalidDataException("NPC archive exceeds 64 MiB."); }
            string json = File.ReadAllText(path, System.Text.Encoding.UTF8);
            NpcArchiveDocument document = JsonConvert.DeserializeObject<NpcArchiveDocument>(json, Settings());
            if (document == null)
            {
                throw new InvalidDataException("Empty NPC archive.");
            }
            document.Validate(worldUid);
            // Remembering the loaded text lets an unchanged Save skip rewriting the file.
            _lastJson = json;
            return document;
        }

        /// <summary>
        /// Validation and the size check run before the unchanged-text shortcut, so an invalid
        /// document throws even when nothing would be written.
        /// </summary>
        internal void Save(NpcArchiveDocument document)
        {
            document.Validate(document.WorldUid);
            string json = JsonConvert.SerializeObject(document, Formatting.None, Settings());
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumBytes) { throw new InvalidDataException("NPC archive exceeds 64 MiB."); }
            if (json == _lastJson) { return; }
            Directory.CreateDirectory(_directory);
            string path = PathFor(document.WorldUid);
            string temp = path + ".tmp";
            // Writing to a temporary file and flushing it to disk first means a failure mid-write
            // leaves the previous archive intact.
            using (FileStream stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] bytes = System.Text.Encoding.UTF8.GetBytes(json);
                stream.Write(bytes, 0, bytes.Length);
                stream.Flush(true);
            }
            // File.Replace swaps the new file in and keeps the prior archive as a .bak copy; the
            // first save has nothing to replace and just moves the file.
            if (File.Exists(path)) { File.Replace(temp, path, path + ".bak"); }
            else { File.Move(temp, path); }
            _lastJson = json;
        }
    }

    internal sealed class NpcRecoveryArchive
    {
        private readonly NpcArchiveStore _store;
        private readonly INpcArchiveWorld _world;
        private NpcArchiveDocument _document;
        /// <summary>
        /// Resident identities whose state Save captures; it starts with the live residents and
        /// grows with restores and Track.
        /// </summary>
        private readonly HashSet<string> _tracked = new HashSet<string>();
        internal NpcRecoveryArchive(NpcArchiveStore store, INpcArchiveWorld world) { _store = store; _world = world; }

        /// <summary>
        /// Every archived resident is validated against the world before anything is created, so a
        /// conflict throws without partial restoration. With restoreMissing, archived residents
        /// absent from the world are recreated and counted, and present ones only get their
        /// wardrobe relinked; without it, the archive is emptied so the next Save keeps only
        /// tracked residents. Returns the number recreated.
        /// </summary>
        internal int Begin(bool restoreMissing)
        {
            _document = _store.Load(_world.WorldUid);
            foreach (KeyValuePair<string, NpcArchiveResident> item in _document.Residents) { _world.Validate(item.Key, item.Value); }
            foreach (string id in _world.ResidentIds()) { _tracked.Add(id); }
            int restored = 0;
            if (restoreMissing)
            {
                foreach (KeyValuePair<string, NpcArchiveResident> item in _document.Residents)
                {
                    if (!_tracked.Contains(item.Key)) { _world.Restore(item.Key, item.Value); _tracked.Add(item.Key); restored++; }
                    else { _world.RestoreWardrobe(item.Key, item.Value); }
                }
            }
            else { _document.Residents.Clear(); }
            return restored;
        }
        internal void Track(string id) { if (!string.IsNullOrEmpty(id)) _tracked.Add(id); }
        /// <summary>
        /// Drops the resident from both tracking and the archive and saves right away, so a removed
        /// resident is not restored on the next start.
        /// </summary>
        internal void Forget(string id) { _tracked.Remove(id); _document.Residents.Remove(id); _store.Save(_document); }
        /// <summary>
        /// A tracked id whose object cannot be found, or now carries another identity, returns null
        /// from Capture and keeps its last archived entry.
        /// </summary>
        internal void Save()
        {
            foreach (string id in _tracked)
            {
                NpcArchiveResident resident = _world.Capture(id);
                if (resident != null) { _document.Residents[id] = resident; }
            }
            _store.Save(_document);
        }
    }

    internal sealed class NpcArchiveWorld : INpcArchiveWorld
    {
        internal const string WardrobeResidentKey = "RPNPC_ArchiveWardrobeResident";
        /// <summary>
        /// Read by reflection because the object table is private; the constructor throws when it
        /// cannot be read.
        /// </summary>
        private static readonly FieldInfo ObjectsField = HarmonyLib.AccessTools.Field(typeof(ZDOMan), "m_objectsByID");
        private readonly ZDOMan _manager;
        public long WorldUid { get; private set; }
        /// <summary>
        /// _residents and _identities map identity to object id and back, letting Track notice an
        /// object whose identity changed.
        /// </summary>
        private readonly Dictionary<string, ZDOID> _residents = new Dictionary<string, ZDOID>();
        private readonly Dictionary<ZDOID, string> _identities = new Dictionary<ZDOID, string>();
        /// <summary>
        /// Wardrobe object ids grouped by the resident identity stamped on them, built once in the
        /// constructor and read by Validate and RestoreWardrobe.
        /// </summary>
        private readonly Dictionary<string, List<ZDOID>> _wardrobes = new Dictionary<string, List<ZDOID>>();

        internal NpcArchiveWorld(ZDOMan manager, long worldUid)
        {
            _manager = manager;
            WorldUid = worldUid;
            Dictionary<ZDOID, ZDO> objects = ObjectsField.GetValue(manager) as Dictionary<ZDOID, ZDO>;
            if (objects == null) { throw new InvalidOperationException("World resident index is unavailable."); }
            // Scans every known object once: residents go through Track, and wardrobes carrying an
            // owner identity are grouped under it.
            foreach (ZDO zdo in objects.Values)
            {
                Track(zdo);
                if (zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode("RP_NPCWardrobe")) continue;
                string owner = zdo.GetString(WardrobeResidentKey, "");
                if (!string.IsNullOrEmpty(owner))
                {
                    List<ZDOID> owned;
                    if (!_wardrobes.TryGetValue(owner, out owned)) { owned = new List<ZDOID>(); _wardrobes.Add(owner, owned); }
                    owned.Add(zdo.m_uid);
                }
            }
        }

        public IEnumerable<string> ResidentIds() { return _residents.Keys; }
        internal void Track(ZDO zdo)
        {
            if (zdo == null || zdo.GetPrefab() != StringExtensionMethods.GetStableHashCode("RP_HumanNPC")) return;
            string id = zdo.GetString(NpcPersistence.UniqueId, "");
            if (string.IsNullOrEmpty(id)) return;
            string previous;
            // If this object previously had another identity, the stale identity entry is dropped
            // so it no longer points here.
            if (_identities.TryGetValue(zdo.m_uid, out previous) && previous != id) _residents.Remove(previous);
            _identities[zdo.m_uid] = id;
            _residents[id] = zdo.m_uid;
        }

        public NpcArchiveResident Capture(string id)
        {
            ZDOID uid;
            ZDO npc = _residents.TryGetValue(id, out uid) ? _manager.GetZDO(uid) : null;
            // The identity check guards against the id mapping pointing at an object whose stored
            // identity has since changed.
            if (npc == null || npc.GetString(NpcPersistence.UniqueId, "") != id) { return null; }
            ZDO wardrobe = _manager.GetZDO(npc.GetZDOID("RPNPC_WardrobeZDO"));
            // A wardrobe is kept only if it is a wardrobe prefab whose back link names this
            // resident, so a mismatched link is not archived as this resident's.
            if (wardrobe != null && (wardrobe.GetPrefab() != StringExtensionMethods.GetStableHashCode("RP_NPCWardrobe") || wardrobe.GetZDOID("RPNPC_WardrobeNpcZDO") != npc.m_uid)) { wardrobe = null; }
            // Stamping the owner identity lets the constructor regroup this wardrobe under its
            // resident in a later session.
            if (wardrobe != null) wardrobe.Set(WardrobeResidentKey, id);
            return new NpcArchiveResident { Npc = Snapshot(npc), Wardrobe = wardrobe == null ? null : Snapshot(wardrobe) };
        }

        /// <summary>
        /// Throws when the snapshot's stored identity differs from its archive key, or when more
        /// than one wardrobe stamped for this resident links to a resident object that no longer
        /// exists.
        /// </summary>
        public void Validate(string id, NpcArchiveResident resident)
        {
            string stored;
            if (!resident.Npc.Strings.TryGetValue(NpcPersistence.UniqueId, out stored) || stored != id) { throw new InvalidDataException("Archive resident identity does not match its saved data."); }
            List<ZDOID> owned;
            int orphanCount = 0;
            if (_wardrobes.TryGetValue(id, out owned)) foreach (ZDOID wardrobeId in owned) { ZDO wardrobe = _manager.GetZDO(wardrobeId); if (wardrobe != null && _manager.GetZDO(wardrobe.GetZDOID("RPNPC_WardrobeNpcZDO")) == null) orphanCount++; }
            if (orphanCount > 1) { throw new InvalidDataException("Conflicting orphan wardrobes; automatic recovery stopped."); }
        }

        /// <summary>
        /// Rebuilds the resident, forces its identity to the archive key, and clears its wardrobe
        /// link so only RestoreWardrobe sets it; Track must run before RestoreWardrobe, which looks
        /// the resident up by identity.
        /// </summary>
        public void Restore(string id, NpcArchiveResident resident)
        {
            ZDO npc = Create(resident.Npc, "RP_HumanNPC");
            npc.Set(NpcPersistence.UniqueId, id);
            npc.Set("RPNPC_WardrobeZDO", ZDOID.None);
            Track(npc);
            RestoreWardrobe(id, resident);
        }

        /// <summary>
        /// Leaves an intact two-way link alone; otherwise reuses the single stamped wardrobe whose
        /// resident is gone or is this one, throwing if there are two, and only recreates one from
        /// the snapshot when none exists. The chosen wardrobe is moved to the resident and both
        /// links are set.
        /// </summary>
        public void RestoreWardrobe(string id, NpcArchiveResident resident)
        {
            ZDOID residentId;
            if (!_residents.TryGetValue(id, out residentId)) { return; }
            ZDO npc = _manager.GetZDO(residentId);
            if (npc == null) { return; }
            ZDO current = _manager.GetZDO(npc.GetZDOID("RPNPC_WardrobeZDO"));
            if (current != null && current.GetPrefab() == StringExtensionMethods.GetStableHashCode("RP_NPCWardrobe") && current.GetZDOID("RPNPC_WardrobeNpcZDO") == npc.m_uid) { return; }
            ZDO match = null;
            List<ZDOID> owned;
            if (_wardrobes.TryGetValue(id, out owned)) foreach (ZDOID wardrobeId in owned) { ZDO wardrobe = _manager.GetZDO(wardrobeId); if (wardrobe != null) { ZDO owner = _manager.GetZDO(wardrobe.GetZDOID("RPNPC_WardrobeNpcZDO")); if (owner == null || owner == npc) { if (match != null) throw new InvalidDataException("Conflicting wardrobe archives; automatic recovery stopped."); match = wardrobe; } } }
            if (match == null && resident.Wardrobe != null) { match = Create(resident.Wardrobe, "RP_NPCWardrobe"); }
            if (match != null)
            {
                match.SetPosition(npc.GetPosition());
                match.Set(WardrobeResidentKey, id);
                match.Set("RPNPC_WardrobeNpcZDO", npc.m_uid);
                npc.Set("RPNPC_WardrobeZDO", match.m_uid);
            }
        }

        /// <summary>
        /// Applies the transform and every archived field table; fixture links are resolved against
        /// current objects only for residents, and each listed key not archived is set to none.
        /// </summary>
        private ZDO Create(NpcArchiveData data, string prefab)
        {
            ZDO zdo = _manager.CreateNewZDO(Vector(data.Position), StringExtensionMethods.GetStableHashCode(prefab));
            zdo.SetPrefab(StringExtensionMethods.GetStableHashCode(prefab));
            zdo.SetPosition(Vector(data.Position));
            zdo.SetRotation(new Quaternion(data.Rotation.X, data.Rotation.Y, data.Rotation.Z, data.Rotation.W));
            foreach (KeyValuePair<int, float> item in data.Floats) zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, NpcArchivePoint> item in data.Vectors) zdo.Set(item.Key, Vector(item.Value));
            foreach (KeyValuePair<int, NpcArchivePoint> item in data.Quaternions) zdo.Set(item.Key, new Quaternion(item.Value.X, item.Value.Y, item.Value.Z, item.Value.W));
            foreach (KeyValuePair<int, int> item in data.Ints) zdo.Set(item.Key, item.Value, false);
            foreach (KeyValuePair<int, long> item in data.Longs) zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, string> item in data.Strings) zdo.Set(item.Key, item.Value);
            foreach (KeyValuePair<int, byte[]> item in data.Bytes) zdo.Set(item.Key, item.Value);
            NpcArchiveReference reference;
            if (prefab == "RP_HumanNPC")
                foreach (string key in NpcArchiveData.ReferenceKeys)
                    zdo.Set(key, data.References.TryGetValue(key, out reference) ? Resolve(reference) : ZDOID.None);
            zdo.Persistent = true;
            // Residents get the prioritized object type and wardrobes the default; both are made
            // non-distant and owned by this session.
            zdo.SetType(prefab == "RP_HumanNPC" ? ZDO.ObjectType.Prioritized : ZDO.ObjectType.Default);
            zdo.SetDistant(false);
            zdo.SetOwner(ZDOMan.GetSessionID());
            return zdo;
        }

        /// <summary>
        /// Finds the one object with the archived prefab within 0.05 units of the archived
        /// position. Zero matches or two matches both give none, so an object 0.03 away is linked
        /// only if no other same-prefab object is also that close.
        /// </summary>
        private ZDOID Resolve(NpcArchiveReference reference)
        {
            Dictionary<ZDOID, ZDO> objects = ObjectsField.GetValue(_manager) as Dictionary<ZDOID, ZDO>;
            if (objects == null) { return ZDOID.None; }
            ZDOID match = ZDOID.None;
            Vector3 position = Vector(reference.Position);
            foreach (ZDO zdo in objects.Values)
            {
                if (zdo.GetPrefab() != reference.Prefab || Vector3.Distance(zdo.GetPosition(), position) > 0.05f) { continue; }
                if (!match.IsNone()) { return ZDOID.None; }
                match = zdo.m_uid;
            }
            return match;
        }

        /// <summary>
        /// Copies each typed field table from the object's extra data, cloning byte arrays so later
        /// changes to the live object do not alter the snapshot.
        /// </summary>
        private NpcArchiveData Snapshot(ZDO zdo)
        {
            List<KeyValuePair<int, float>> floats;
            List<KeyValuePair<int, Vector3>> vectors;
            List<KeyValuePair<int, Quaternion>> quaternions;
            List<KeyValuePair<int, int>> ints;
            List<KeyValuePair<int, long>> longs;
            List<KeyValuePair<int, string>> strings;
            List<KeyValuePair<int, byte[]>> bytes;
            ZDOConnection connection;
            ZDOExtraData.GetData(zdo.m_uid, out floats, out vectors, out quaternions, out ints, out longs, out strings, out bytes, out connection);
            Vector3 position = zdo.GetPosition();
            Quaternion rotation = zdo.GetRotation();
            NpcArchiveData data = new NpcArchiveData { Position = Point(position), Rotation = new NpcArchivePoint { X = rotation.x, Y = rotation.y, Z = rotation.z, W = rotation.w } };
            foreach (KeyValuePair<int, float> item in floats) data.Floats.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, Vector3> item in vectors) data.Vectors.Add(item.Key, Point(item.Value));
            foreach (KeyValuePair<int, Quaternion> item in quaternions) data.Quaternions.Add(item.Key, new NpcArchivePoint { X = item.Value.x, Y = item.Value.y, Z = item.Value.z, W = item.Value.w });
            foreach (KeyValuePair<int, int> item in ints) data.Ints.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, long> item in longs) data.Longs.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, string> item in strings) data.Strings.Add(item.Key, item.Value);
            foreach (KeyValuePair<int, byte[]> item in bytes) data.Bytes.Add(item.Key, (byte[])item.Value.Clone());
            // Only residents record fixture links; each is stored as the fixture's prefab and
            // position so Resolve can find it again by location.
            if (zdo.GetPrefab() == StringExtensionMethods.GetStableHashCode("RP_HumanNPC"))
                foreach (string key in NpcArchiveData.ReferenceKeys)
                {
                    ZDO reference = _manager.GetZDO(zdo.GetZDOID(key));
                    if (reference != null) data.References.Add(key, new NpcArchiveReference { Prefab = reference.GetPrefab(), Position = Point(reference.GetPosition()) });
                }
            return data;
        }

        private static NpcArchivePoint Point(Vector3 p) { return new NpcArchivePoint { X = p.x, Y = p.y, Z = p.z }; }
        private static Vector3 Vector(NpcArchivePoint p) { return new Vector3(p.X, p.Y, p.Z); }
    }
}
