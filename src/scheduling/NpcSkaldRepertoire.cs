/*
 * Loads five fixed 90-second Skald performances and synthesizes plucked-string audio for them,
 * then times a performance session that credits listeners and awards them at the end. Each
 * performance has six cues at fixed times with English and Russian text. The performances come
 * from an embedded JSON resource, optionally overlaid by a size-limited override file.
 * NpcSkaldRepertoire.Get loads lazily, and each song hands out copies of its cues to a cursor or a
 * session. The session's Tick must be called repeatedly and delegates the clock, hold checks,
 * listener observation, speech, awards and ending to its host. The file also has helpers for sleep
 * replies, sleep-retry state, paired NPC conversations and affinity ranking.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

namespace RoleplayNPCs
{
    /// <summary>
    /// One timed line of a performance: its start second and length within the piece plus English
    /// and Russian text, all fixed at construction.
    /// </summary>
    internal sealed class NpcSkaldCue
    {
        internal readonly float At, Duration;
        internal readonly string En, Ru, Text;
        internal NpcSkaldCue(float at, float duration, string en, string ru)
        {
            At = at; Duration = duration; En = en; Ru = ru;
            // Packs both languages into one tagged string, each encoded as UTF-8 then Base64 so
            // the separator cannot appear inside a segment; for example en "Hi" gives the segment
            // "SGk=". ValidateText forbids "@rpnpc" in any text, so a line cannot imitate this
            // prefix.
            Text = "@rpnpcd|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(en)) + "|" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ru)) + "|";
        }
    }

    internal sealed class NpcSkaldSong
    {
        internal readonly string Id, EnTitle, RuTitle;
        internal readonly float Duration;
        internal readonly bool Instrumental;
        private readonly NpcSkaldCue[] _cues;
        /// <summary>
        /// Returns a new copy on every read so callers can overwrite entries without affecting the
        /// song; the cue objects are shared but have only readonly fields.
        /// </summary>
        internal NpcSkaldCue[] Cues { get { return (NpcSkaldCue[])_cues.Clone(); } }
        internal NpcSkaldSong(string id, string en, string ru, NpcSkaldCue[] cues)
        {
            Id = id; EnTitle = en; RuTitle = ru; Duration = NpcSkaldSession.Duration;
            // The two ids tested here sit at indexes 0 and 2 of the repertoire's Ids list, which
            // matches what NpcSkaldRepertoire.IsInstrumental checks by index.
            Instrumental = id == "skald.shared_oar" || id == "skald.crooked_nail";
            _cues = (NpcSkaldCue[])cues.Clone();
        }
    }

    /// <summary>
    /// Walks a song's cues forward once for callers that poll with the current elapsed time; it
    /// owns its copy of the cue array and never rewinds.
    /// </summary>
    internal sealed class NpcSkaldCueCursor
    {
        private readonly NpcSkaldSong _work;
        private readonly NpcSkaldCue[] _cues;
        private int _next;
        internal NpcSkaldCueCursor(NpcSkaldSong work)
        {
            _work = work; _cues = work.Cues;
        }
        internal bool TryNext(float elapsed, out NpcSkaldCue cue, out float remaining)
        {
            cue = null; remaining = 0f;
            // NaN, infinite, negative or end-of-piece times return false without advancing the
            // cursor.
            if (!NpcSkaldRepertoire.Finite(elapsed) || elapsed < 0f || elapsed >= _work.Duration) return false;
            // Consumes every cue whose start has passed and returns the first one with at least 2
            // s left; shorter or expired cues are dropped for good. At elapsed 19 the cue at 4
            // (left -7) is skipped and the cue at 18 is returned with 9 s. At elapsed 27 that cue
            // has 1 s left, so it is dropped and false is returned.
            while (_next < _cues.Length && elapsed >= _cues[_next].At)
            {
                NpcSkaldCue candidate = _cues[_next++];
                float left = candidate.At + candidate.Duration - elapsed;
                if (left >= 2f) { cue = candidate; remaining = left; return true; }
            }
            return false;
        }
    }

    internal static class NpcSkaldRepertoire
    {
        internal const int MaxBytes = 65536;
        /// <summary>
        /// A work's position in this list is the song index used by Get, by Parse and by sessions;
        /// files match works by these exact strings.
        /// </summary>
        private static readonly string[] Ids = { "skald.shared_oar", "skald.empty_bowl", "skald.crooked_nail", "skald.borrowed_path", "skald.returned_name" };
        /// <summary>
        /// Start seconds and lengths of the six cues; Parse requires every cue to equal these, so
        /// files can change text but never timing.
        /// </summary>
        private static readonly float[] Starts = { 4f, 18f, 34f, 50f, 66f, 82f };
        private static readonly float[] Lengths = { 8f, 10f, 10f, 10f, 10f, 8f };
        private static NpcSkaldSong[] _works;
        internal static bool Finite(float value) { return !float.IsNaN(value) && !float.IsInfinity(value); }
        internal static bool IsInstrumental(int song) { return song == 0 || song == 2; }
        internal static NpcSkaldSong Get(int song)
        {
            if (song < 0 || song >= 5) throw new ArgumentOutOfRangeException("song");
            // Loads on first use; if the embedded load throws, _works stays null and the next call
            // tries again.
            if (_works == null) Load();
            return _works[song];
        }
        private static void Load()
        {
            using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream("RoleplayNPCs.SkaldPerformances.json"))
            {
                if (resource == null) throw new IOException("Embedded Skald repertoire is missing");
                using (StreamReader reader = new StreamReader(resource, Encoding.UTF8))
                    _works = Parse(reader.ReadToEnd(), null);
            }
            try
            {
                string path = Path.Combine(Path.Combine(BepInEx.Paths.ConfigPath, "RoleplayNPCs"), "skald-performances.overrides.json");
                if (File.Exists(path))
                    using (FileStream stream = File.OpenRead(path))
                    {
                        // The buffer is one byte larger than the limit, so a 65536-byte file fits
                        // while a longer one fills the extra byte and is rejected.
                        byte[] bytes = new byte[MaxBytes + 1]; int n = 0, r;
                        while (n < bytes.Length && (r = stream.Read(bytes, n, bytes.Length - n)) > 0) n += r;
                        if (n > MaxBytes) throw new FormatException("Skald override exceeds 64 KiB");
                        // The decoder throws on invalid UTF-8, and a leading BOM is stripped.
                        // Parsing against the current works lets a file replace only some songs,
                        // and _works changes only after Parse succeeds.
                        _works = Parse(new UTF8Encoding(false, true).GetString(bytes, 0, n).TrimStart('\uFEFF'), _works);
                    }
            }
            catch (Exception ex)
            {
                // Any failure with the override file, from I/O to validation, leaves the embedded
                // songs in place and is only logged.
                RoleplayNPCPlugin.Log.LogWarning("Skald override rejected; embedded repertoire retained: " + ex.Message);
            }
        }
        /// <summary>
        /// Validates in two passes: a token scan for comments and duplicate keys, then typed
        /// deserialization with structural checks. With a null basis all five works are required;
        /// otherwise listed works replace entries in a copy of basis.
        /// </summary>
        internal static NpcSkaldSong[] Parse(string json, NpcSkaldSong[] basis)
        {
            // The limit counts UTF-8 bytes, not characters.
            if (json == null || Encoding.UTF8.GetByteCount(json) > MaxBytes) throw new FormatException("Skald repertoire exceeds 64 KiB");
            // Each open object gets its own set of names, so a key may repeat across sibling or
            // nested objects but not within one object; arrays push nothing.
            var objects = new Stack<HashSet<string>>();
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                reader.MaxDepth = 12;
                while (reader.Read())
                {
                    if (reader.TokenType == JsonToken.Comment) throw new FormatException("Skald JSON comments are unsupported");
                    if (reader.TokenType == JsonToken.StartObject) objects.Push(new HashSet<string>(StringComparer.Ordinal));
                    else if (reader.TokenType == JsonToken.EndObject) objects.Pop();
                    else if (reader.TokenType == JsonToken.PropertyName && !objects.Peek().Add((string)reader.Value)) throw new FormatException("Duplicate Skald JSON property");
                }
            }
            // $type is not honoured, $-metadata is ignored, and any key without a matching field
            // fails.
            Document doc = JsonConvert.DeserializeObject<Document>(json, new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.None,
                MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
                MissingMemberHandling = MissingMemberHandling.Error,
                MaxDepth = 12
            });
            // A base document must hold exactly five works; an override may hold one to five.
            if (doc == null || doc.version != 1 || doc.performances == null || doc.performances.Length < 1 || doc.performances.Length > 5 || (basis == null && doc.performances.Length != 5))
                throw new FormatException("Expected version 1 with five default performances");
            // Working on a clone keeps basis untouched if a later work fails validation.
            NpcSkaldSong[] songs = basis == null ? new NpcSkaldSong[5] : (NpcSkaldSong[])basis.Clone();
            HashSet<int> seen = new HashSet<int>();
            foreach (Work performance in doc.performances)
            {
                int song = performance == null ? -1 : Array.IndexOf(Ids, performance.id);
                // Each work must have a known id not repeated in this file, a duration exactly
                // equal to 90, and exactly six cues.
                if (song < 0 || !seen.Add(song) || performance.duration != NpcSkaldSession.Duration || performance.cues == null || performance.cues.Length != 6)
                    throw new FormatException("Unknown/duplicate Skald work or invalid fixed 90-second structure");
                ValidateText(performance.enTitle); ValidateText(performance.ruTitle);
                NpcSkaldCue[] cues = new NpcSkaldCue[6];
                for (int i = 0; i < cues.Length; i++)
                {
                    Cue c = performance.cues[i];
                    // Timing must match exactly, so a first cue with at 4 and duration 8 passes,
                    // while at 4.5 rejects the whole file.
                    if (c == null || c.at != Starts[i] || c.duration != Lengths[i]) throw new FormatException("Skald cue timing cannot change");
                    ValidateText(c.en); ValidateText(c.ru);
                    cues[i] = new NpcSkaldCue(c.at, c.duration, c.en, c.ru);
                }
                songs[song] = new NpcSkaldSong(performance.id, performance.enTitle, performance.ruTitle, cues);
            }
            for (int i = 0; i < songs.Length; i++) if (songs[i] == null) throw new FormatException("Missing default Skald work");
            return songs;
        }
        private static void ValidateText(string value)
        {
            // Text must be non-blank, at most 240 UTF-16 characters, contain no "@rpnpc" and no
            // angle or curly brackets; "{name}" or "<b>" fail here.
            if (string.IsNullOrWhiteSpace(value) || value.Length > 240 || value.Contains("@rpnpc") || value.IndexOfAny(new[] { '<', '>', '{', '}' }) >= 0)
                throw new FormatException("Skald text must be 1–240 printable characters without markup/placeholders");
            // Any control character, including newline or tab, rejects the text.
            foreach (char c in value) if (char.IsControl(c)) throw new FormatException("Skald text must be a single printable line");
        }
        /// <summary>
        /// Field names are the JSON keys the deserializer maps.
        /// </summary>
        private sealed class Document { public int version; public Work[] performances; }
        private sealed class Work { public string id, enTitle, ruTitle; public float duration; public Cue[] cues; }
        private sealed class Cue { public float at, duration; public string en, ru; }
    }

    internal static class NpcSkaldScore
    {
        internal const int SampleRate = 11025;
        internal const int Seconds = 90;
        private static readonly double[] Strings = { 146.8324, 220, 261.6256, 293.6648, 329.6276, 391.9954 };
        private static readonly int[][] Motifs = { new[] { 0,1,3,1,0,3,5,3 }, new[] { 2,4,5,4,2,1,4,2 }, new[] { 0,1,0,3,1,2,1,0 }, new[] { 0,0,2,1,4,2,5,1 }, new[] { 1,2,3,2,1,4,3,1 } };
        /// <summary>
        /// Renders a repeatable mono buffer of 11025 × 90 = 992,250 samples by mixing plucks into
        /// silence, then clipping and fading it.
        /// </summary>
        internal static float[] Render(int song)
        {
            if (song < 0 || song >= Motifs.Length) throw new ArgumentOutOfRangeException("song");
            float[] samples = new float[SampleRate * Seconds];
            // Seconds between notes per song; song 1 at 0.5 s spans a phrase's eight notes in 3.5
            // s, and song 2 at 0.9 s spans them in 6.3 s.
            double tempo = song == 1 ? 0.5 : song == 3 ? 0.75 : song == 0 ? 0.65 : song == 2 ? 0.9 : 1.0;
            // A fixed seed per song makes the noise, and so the output, identical on every render;
            // song 0 starts at 173 and song 4 at 4081.
            uint noise = (uint)(173 + song * 977);
            for (int phrase = 0; phrase < 6; phrase++)
            {
                // Phrase starts are 0.4, 14, 30, 46, 62 and 78 s.
                double offset = phrase == 0 ? 0.4 : 14 + (phrase - 1) * 16;
                // The motif is rotated by two places per phrase, and notes 0 and 4 also get a
                // quieter pluck on the lowest string 35 ms later.
                for (int note = 0; note < 8; note++) { int s = Motifs[song][(note + phrase * 2) % 8]; Pluck(samples, offset + note * tempo, Strings[s], 0.18, ref noise); if (note % 4 == 0) Pluck(samples, offset + note * tempo + 0.035, Strings[0], 0.095, ref noise); }
                // The same start seconds as the repertoire's cue Starts.
                double[] starts = { 4, 18, 34, 50, 66, 82 };
                // Adds two soft plucks at 3 s and 6 s into each cue window.
                Pluck(samples, starts[phrase] + 3, Strings[Motifs[song][phrase]], 0.07, ref noise); Pluck(samples, starts[phrase] + 6, Strings[1], 0.055, ref noise);
            }
            // Ends with three descending plucks from 86 s.
            Pluck(samples, 86, Strings[3], 0.1, ref noise); Pluck(samples, 86.35, Strings[1], 0.1, ref noise); Pluck(samples, 86.7, Strings[0], 0.14, ref noise);
            // Clips to ±0.85, then fades linearly over the last 6615 samples (0.6 s), so the final
            // sample is exactly zero.
            for (int i = 0; i < samples.Length; i++) { double fade = Math.Min(1, (samples.Length - 1 - i) / 6615.0); samples[i] = (float)(Math.Max(-0.85, Math.Min(0.85, samples[i])) * fade); }
            return samples;
        }
        /// <summary>
        /// Adds one decaying string tone into the buffer. The shared noise state advances once per
        /// sample, so the order of calls changes the result.
        /// </summary>
        private static void Pluck(float[] samples, double at, double frequency, double gain, ref uint noise)
        {
            // Each pluck rings for at most 27,562 samples (2.5 s) and is cut at the buffer end; at
            // must lie from 0 up to, but not including, 90 s.
            int start = (int)(at * SampleRate), count = Math.Min(SampleRate * 5 / 2, samples.Length - start);
            for (int i = 0; i < count; i++)
            {
                double seconds = i / (double)SampleRate;
                // A 32-bit linear congruential step that wraps modulo 2^32 in C#'s default
                // unchecked context.
                noise = noise * 1664525u + 1013904223u;
                // A short noise burst for the attack, decaying to 1/e in about 9 ms.
                double excitation = (noise / 4294967295.0 * 2 - 1) * Math.Exp(-seconds * 110) * 0.13;
                double w = 2 * Math.PI * frequency * seconds;
                // The fundamental plus second and third harmonics; higher ones die faster, so the
                // tone dulls as it rings.
                double body = Math.Sin(w) * Math.Exp(-seconds * 3.3) + 0.30 * Math.Sin(w * 2) * Math.Exp(-seconds * 5.0) + 0.13 * Math.Sin(w * 3) * Math.Exp(-seconds * 8.0);
                // A linear attack ramp reaches full level after 1/900 s, about 12 samples.
                samples[start + i] += (float)((body + excitation) * gain * Math.Min(1, seconds * 900));
            }
        }
    }

    /// <summary>
    /// A listener counts as the same only if peer, player id and character all match.
    /// </summary>
    internal struct NpcSkaldListenerId : IEquatable<NpcSkaldListenerId>
    {
        internal long Peer, PlayerId;
        internal ZDOID Character;
        public bool Equals(NpcSkaldListenerId other) { return Peer == other.Peer && PlayerId == other.PlayerId && Character == other.Character; }
        public override bool Equals(object value) { return value is NpcSkaldListenerId && Equals((NpcSkaldListenerId)value); }
        public override int GetHashCode() { return Peer.GetHashCode() ^ PlayerId.GetHashCode() ^ Character.GetHashCode(); }
    }

    internal sealed class NpcSkaldSession
    {
        internal const float Duration = 90f;
        /// <summary>
        /// A listener needs 60 of the 90 seconds to earn an award.
        /// </summary>
        internal const float RequiredListening = 60f;
        internal readonly long Token, StartTicks;
        internal readonly int Song, StartDay, MoodScore;
        internal readonly bool MoodKnown;
        internal readonly float Rate;
        internal bool Finished { get; private set; }
        internal bool Completed { get; private set; }
        internal float Elapsed { get; private set; }
        private readonly INpcSkaldSessionHost _host;
        private readonly double _started;
        private double _lastTick;
        private double _lastObservation;
        private bool _observed;
        private readonly NpcSkaldCue[] _cues;
        private int _nextCue;
        private sealed class Listening { internal float Seconds; internal bool PreviousEligible, CurrentEligible; }
        private readonly Dictionary<NpcSkaldListenerId, Listening> _listeners = new Dictionary<NpcSkaldListenerId, Listening>();
        /// <summary>
        /// An unknown mood gives 1.75. A known score of 75 or more gives 2.0, 45 to 74 gives 1.75,
        /// and below 45 gives 1.5.
        /// </summary>
        internal static float MoodRate(int score, bool known)
        {
            if (!known) return 1.75f; if (score >= 75) return 2.0f; if (score >= 45) return 1.75f; return 1.5f;
        }
        internal NpcSkaldSession(INpcSkaldSessionHost host, long token, int song, int day, int score, bool known, long startTicks, NpcSkaldCue[] cues)
        {
            if (host == null || token == 0L || song < 0 || song > 4 || day < 0 || cues == null) throw new ArgumentException("Invalid Skald session admission");
            // Start time and last tick both come from the host clock; cues are copied so the
            // caller's array cannot shift the schedule.
            _host = host; Token = token; Song = song; StartDay = day; MoodScore = score; MoodKnown = known; Rate = MoodRate(score, known); StartTicks = startTicks; _started = _lastTick = host.Now; _cues = (NpcSkaldCue[])cues.Clone();
        }
        internal float Listened(NpcSkaldListenerId id)
        {
            Listening listening;
            return _listeners.TryGetValue(id, out listening) ? listening.Seconds : 0f;
        }
        internal void Tick()
        {
            if (Finished) return;
            double now = _host.Now;
            // A non-finite clock or one that runs backwards cancels the session.
            if (double.IsNaN(now) || double.IsInfinity(now) || now < _lastTick) { Cancel("performance clock changed"); return; }
            string reason;
            if (!_host.Hold(out reason)) { Cancel(reason); return; }
            // Hold calls into the host, which may already have ended this session, so Finished is
            // checked again.
            if (Finished) return;
            _lastTick = now; Elapsed = (float)Math.Min(Duration, Math.Max(0, now - _started));
            // Listeners are observed on the first tick, then at most every 0.25 s, and always on
            // the final tick so the last stretch is counted.
            if (!_observed || now - _lastObservation >= 0.25 || Elapsed >= Duration) Observe(now);
            if (Finished) return;
            if (Elapsed >= Duration)
            {
                Finished = Completed = true;
                // Only listeners eligible at the final observation with at least 60 s are awarded;
                // the finally block makes End(true) run even if an award throws.
                try { foreach (var pair in _listeners) if (pair.Value.CurrentEligible && pair.Value.Seconds >= RequiredListening) _host.Award(pair.Key, Rate); }
                finally { _host.End(true, "performance completed"); }
                return;
            }
            while (_nextCue < _cues.Length && Elapsed >= _cues[_nextCue].At + _cues[_nextCue].Duration) _nextCue++;
            // The current cue is consumed here and spoken only if at least 2 s of it remain.
            if (_nextCue < _cues.Length && Elapsed >= _cues[_nextCue].At)
            {
                NpcSkaldCue cue = _cues[_nextCue++];
                float remaining = cue.At + cue.Duration - Elapsed;
                if (remaining >= 2f) _host.Speak(cue, remaining);
            }
        }
        private void Observe(double now)
        {
            double measured = _observed ? now - _lastObservation : 0;
            // Time is credited only for gaps over 0 and up to 0.5 s; a 0.8 s stall earns nothing.
            float delta = measured > 0 && measured <= 0.5 ? (float)measured : 0;
            // Listeners missing from this observation end up ineligible.
            foreach (Listening state in _listeners.Values) state.CurrentEligible = false;
            int count = 0; HashSet<NpcSkaldListenerId> observed = new HashSet<NpcSkaldListenerId>();
            foreach (NpcSkaldListenerObservation o in _host.ObserveListeners())
            {
                // Stops after 128 reported entries, counting invalid and duplicate ones.
                if (++count > 128) break;
                if (o.Id.Peer == 0 || o.Id.PlayerId == 0 || o.Id.Character.IsNone() || !observed.Add(o.Id)) continue;
                Listening state;
                if (!_listeners.TryGetValue(o.Id, out state))
                {
                    // New listeners are tracked only when eligible and while fewer than 64 are
                    // tracked.
                    if (!o.Eligible || _listeners.Count >= 64) continue;
                    state = new Listening(); _listeners.Add(o.Id, state);
                }
                // Credit needs eligibility at both this and the previous observation, so a
                // listener first seen at 0 s earns 0.25 s at the 0.25 s observation; seconds are
                // capped at 90.
                state.CurrentEligible = o.Eligible; if (state.PreviousEligible && state.CurrentEligible) state.Seconds = Math.Min(Duration, state.Seconds + delta);
            }
            foreach (Listening state in _listeners.Values) state.PreviousEligible = state.CurrentEligible;
            _lastObservation = now; _observed = true;
        }
        internal void Cancel(string reason)
        {
            // Calling again after the session has finished does nothing; an empty reason becomes
            // "performance interrupted".
            if (Finished) return; Finished = true; _host.End(false, string.IsNullOrEmpty(reason) ? "performance interrupted" : reason);
        }
    }

    internal static class NpcSleepReplies
    {
        internal static bool TryTake(bool sleeping, bool authority, float now, ref float next, ref int index)
        { if (!sleeping || !authority || now < next) return false; next = now + 10f; index = (index + 1) % 3; return true; }
        internal static string Line(int index)
        {
            // Index 1 and 0 map to their own keys; any other index gives the third.
            if (index == 1) return NpcDialogueContent.Key("line.1aabcc168132b77d");
            return index == 0
                ? NpcDialogueContent.Key("line.828d47da1239b1f3")
                : NpcDialogueContent.Key("line.9dd94a3dab24c7fe");
        }
    }

    internal sealed class NpcSleepRetryHome
    {
        private ZDOID _bed; private Vector3 _home; private float _radius, _until; private string _schedule;
        internal string Cause { get; private set; } internal bool Running { get; set; }
        internal void Begin(float now, float seconds, ZDOID bed, Vector3 home, float radius, string schedule, string cause)
        { _bed = bed; _home = home; _radius = radius; _schedule = schedule; _until = now + seconds; Cause = cause; Running = false; }
        internal bool Active(float now, ZDOID bed, Vector3 home, float radius, string schedule)
        {
            // Active only before expiry and for the same non-empty bed, a home within 0.01 units,
            // a radius within 0.01, and an identical schedule string.
            return now < _until && !_bed.IsNone() && _bed == bed && Vector3.Distance(_home, home) < 0.01f && Math.Abs(_radius - radius) < 0.01f && string.Equals(_schedule, schedule, StringComparison.Ordinal);
        }
        internal void Clear()
        {
            // A zero expiry makes Active false for any non-negative time.
            _until = 0f; Running = false;
        }
    }

    internal sealed class NpcSocialActivity
    {
        internal readonly INpcSocialActivityHost Host;
        private NpcConversationSequence _sequence; private NpcConversationPlan _plan;
        private float _greetingRemaining; private bool _speaking, _completed;
        internal Transform Target { get; private set; } internal string TargetName { get; private set; } internal Vector3 TargetAnchor { get; private set; }
        internal NpcSocialActivity Partner { get; private set; } internal NpcSocialActivity ReservedBy { get; private set; } internal bool Workplace { get; private set; }
        internal float Deadline { get; private set; } internal bool HasExchange { get { return _sequence != null; } }
        internal bool Active { get; private set; }
        internal NpcSocialActivity(INpcSocialActivityHost host) { Host = host; }
        internal bool Begin(Transform target, string name, NpcSocialActivity partner, bool workplace, float deadline)
        {
            // Fails without a target, with itself as partner, or with a partner that is busy or
            // already reserved.
            if (target == null || object.ReferenceEquals(partner, this) || partner != null && (partner.Active || partner.ReservedBy != null)) return false;
            // Any earlier activity is cancelled first, releasing its reservations and calling its
            // callbacks.
            Cancel(); Target = target; TargetName = name; TargetAnchor = target.position; Partner = partner; Workplace = workplace; Deadline = deadline; Active = true;
            if (partner != null) partner.ReservedBy = this;
            return true;
        }
        internal void BeginSpeech()
        {
            if (!Active || _speaking || _completed) return;
            _speaking = true;
            // A solo greeting lasts the host's reported time plus 0.5 s, and the deadline allows
            // one more second.
            if (Partner == null) { _greetingRemaining = Host.Greet(Target) + 0.5f; Deadline = Time.time + _greetingRemaining + 1f; return; }
            _plan = Host.CreateExchange(Partner.Host);
            _sequence = new NpcConversationSequence(_plan.Lines);
            Deadline = Time.time + _sequence.TotalSeconds + 1f; SpeakTurn();
        }
        private void SpeakTurn()
        {
            // ListenerTurn swaps roles, so the partner speaks that line to this host.
            INpcSocialActivityHost speaker = _sequence.ListenerTurn ? Partner.Host : Host;
            INpcSocialActivityHost listener = _sequence.ListenerTurn ? Host : Partner.Host;
            speaker.Speak(_sequence.Lines[_sequence.Index], _sequence.Index, listener);
        }
        internal bool TickSpeech(float dt)
        {
            // Returns true when done or inactive, and false before speech starts or while it
            // continues.
            if (!Active || _completed) return true; if (!_speaking) return false;
            if (_sequence == null) { _greetingRemaining -= dt; if (_greetingRemaining > 0) return false; }
            else { if (!_sequence.Advance(dt)) return false; if (!_sequence.Finished) { Deadline = Time.time + _sequence.RemainingSeconds + 1f; SpeakTurn(); return false; } }
            _completed = true;
            if (Partner != null) Host.Completed(Partner.Host, _plan.Intent);
            return true;
        }
        internal void Cancel()
        {
            // State is captured first because the reset below clears the fields the callbacks
            // need.
            if (!Active && ReservedBy == null) return; NpcSocialActivity partner = Partner, reservedBy = ReservedBy; Transform target = Target; bool workplace = Workplace, hadExchange = HasExchange, spoke = _speaking;
            // This owns the partner only if the partner's reservation still points back here.
            bool ownsPartner = partner != null && partner.ReservedBy == this;
            // This is another activity's partner only if that activity still names this as its
            // partner.
            bool ownsPredecessor = reservedBy != null && reservedBy.Partner == this;
            Active = false; Target = null; TargetName = null; TargetAnchor = Vector3.zero; Partner = null; ReservedBy = null; Workplace = false; Deadline = 0f;
            _sequence = null; _plan = null; _greetingRemaining = 0f; _speaking = false; _completed = false;
            if (ownsPartner) partner.ReservedBy = null;
            // The predecessor's exchange made this host speak, so its speech is cleared too.
            if (spoke || workplace || ownsPredecessor && reservedBy.HasExchange) Host.ClearSpeech();
            if (ownsPartner) { if (hadExchange) partner.Host.ClearSpeech(); }
            Host.Cancelled(target, workplace);
            // ReservationReleased fires only if earlier callbacks did not re-reserve or activate
            // the partner.
            if (ownsPartner && partner.ReservedBy == null && !partner.Active) partner.Host.ReservationReleased();
            // The predecessor keeps its own state and is only notified.
            if (ownsPredecessor) reservedBy.Host.Interrupted();
        }
    }

    internal static class NpcSocialAffinityPolicy
    {
        /// <summary>
        /// Closeness is clamped to 0..100, giving a weight from 1 to 6.
        /// </summary>
        internal static double Weight(int closeness) { return 1 + Math.Max(0, Math.Min(100, closeness)) / 20.0; }
        internal static double Rank(int closeness, bool recentlyTalked, double sample)
        { sample = Math.Max(1e-6, Math.Min(1 - 1e-6, sample)); return -Math.Log(sample) / Weight(closeness) * (recentlyTalked ? 2 : 1); }
    }
}
