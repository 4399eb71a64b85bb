using System;
using System.Collections.Generic;
using System.Linq;

namespace MotorMod.Soundtrack
{
    /// One report from one rider: where they are, whether they are on the water, and the songs they have.
    public sealed class RiderReport
    {
        public long Peer;
        public bool OnWater;
        public float X, Z;
        public double ReportedAt;
        /// <summary>
        /// Keyed by file name without extension; the match between riders rests on this.
        /// </summary>
        public Dictionary<string, double> Songs = new Dictionary<string, double>();   // song name → seconds
    }

    /// Who counts as a listener. Pure logic, so it can be tested without Unity or a socket.
    public static class Listeners
    {
        /// Qualifying riders for this tick: on the water with a report that has not gone stale,
        /// and (if there is more than one player here) within radius of another qualifying one.
        public static HashSet<long> Qualifying(IEnumerable<RiderReport> reports, int playersOnServer, float radius, double now, double staleAfter)
        {
            // Reports that are null, off the water, or older than staleAfter are removed before
            // any grouping.
            var all = reports.Where(r => r != null && r.OnWater && now - r.ReportedAt <= staleAfter).ToList();
            var result = new HashSet<long>();
            if (all.Count == 0) return result;
            // A lone player, or one on a private world, qualifies with no partner needed.
            if (playersOnServer <= 1) { foreach (var r in all) result.Add(r.Peer); return result; }
            // union-find over pairs within radius
            int n = all.Count;
            var parent = new int[n];
            for (int i = 0; i < n; i++) parent[i] = i;
            // Path halving keeps the chains short; with the pair loop the whole cost is O(n²).
            int Find(int i) { while (parent[i] != i) { parent[i] = parent[parent[i]]; i = parent[i]; } return i; }
            float r2 = radius * radius;
            for (int a = 0; a < n; a++)
                for (int b = a + 1; b < n; b++)
                {
                    float dx = all[a].X - all[b].X, dz = all[a].Z - all[b].Z;
                    // Squared distances avoid a square root; being joined carries through chains,
                    // so A–B–C is one group even when A and C are far apart.
                    if (dx * dx + dz * dz <= r2) parent[Find(a)] = Find(b);
                }
            var size = new Dictionary<int, int>();
            for (int i = 0; i < n; i++) { int root = Find(i); size[root] = size.TryGetValue(root, out var s) ? s + 1 : 1; }
            // Only riders in a group of at least two qualify; a rider alone on the water does not.
            for (int i = 0; i < n; i++) if (size[Find(i)] >= 2) result.Add(all[i].Peer);
            return result;
        }
    }

    /// The whole sea's shared radio: which song is playing, from when, and when it changes.
    public sealed class Director
    {
        private readonly Random m_rng;
        /// <summary>
        /// A song playing with no one listening is paused only after this many seconds without a
        /// qualifying rider.
        /// </summary>
        public double GraceSeconds = 5;            // keep playing briefly through a moment without a listener
        public double GapSeconds = 3;              // silence between songs
        public double LastQualifiedAt = double.NegativeInfinity;
        private readonly HashSet<string> m_played = new HashSet<string>();

        public string Song;                        // null while silent
        public double SongSeconds;                 // length of the current track
        public double StartTime;                   // the 'now' at which the current song started
        public bool Paused;                        // nobody on the water; position frozen at PausedOffset
        /// <summary>
        /// Clients compare this value to notice changes, so every change to the state must
        /// increment it.
        /// </summary>
        public int Version;                        // bumped on every change the clients must hear

        public Director(int seed) { m_rng = new Random(seed); }

        /// <summary>
        /// While playing, the position keeps growing past SongSeconds during the gap until Tick
        /// moves to the next song.
        /// </summary>
        public double Position(double now) { return Song == null ? 0 : (Paused ? PausedOffset : now - StartTime); }
        public double PausedOffset;

        /// Call regularly. True when something the clients must hear happened.
        public bool Tick(double now, ICollection<long> qualifying, IReadOnlyDictionary<long, Dictionary<string, double>> catalogs)
        {
            if (qualifying.Count > 0) LastQualifiedAt = now;
            // Listener status survives brief drop-outs shorter than GraceSeconds.
            bool listener = now - LastQualifiedAt <= GraceSeconds;

            // nothing is playing
            if (Song == null) return qualifying.Count > 0 && StartNext(now, qualifying, catalogs);

            // paused
            if (Paused)
            {
                if (qualifying.Count == 0) return false;
                // A song paused at or after its end does not resume; the next song is picked
                // instead.
                if (PausedOffset >= SongSeconds) return StartNext(now, qualifying, catalogs);
                // StartTime is moved back so that Position continues from the frozen offset.
                Paused = false; StartTime = now - PausedOffset; Version++; return true;
            }

            // playing, nobody here for a while
            if (!listener)
            {
                // The clamp keeps a pause that falls during the gap from storing an offset beyond
                // the song's end.
                Paused = true; PausedOffset = Math.Min(now - StartTime, SongSeconds); Version++;
                return true;
            }

            // playing and songs run out: change, with a silence, to the song most riders have
            if (now - StartTime >= SongSeconds + GapSeconds)
                return StartNext(now, qualifying.Count > 0 ? qualifying : (ICollection<long>)catalogs.Keys.ToList(), catalogs);
            return false;
        }

        /// The skip vote passed: next song now, same rule as a change, even mid-song.
        public bool Skip(double now, ICollection<long> qualifying, IReadOnlyDictionary<long, Dictionary<string, double>> catalogs)
            => StartNext(now, qualifying.Count > 0 ? qualifying : (ICollection<long>)catalogs.Keys.ToList(), catalogs);

        private bool StartNext(double now, ICollection<long> listeners, IReadOnlyDictionary<long, Dictionary<string, double>> catalogs)
        {
            string next = PickNext(listeners, catalogs, out double seconds);
            // nobody has any song: fall silent
            if (next == null) { if (Song == null) return false; Song = null; Paused = false; Version++; return true; }
            Song = next; SongSeconds = seconds; StartTime = now; Paused = false; PausedOffset = 0; Version++;
            m_played.Add(next);
            return true;
        }

        /// Songs somebody here has: those most listeners have first, each played once before repeating,
        /// none in a row unless that is all there is.
        public string PickNext(ICollection<long> listeners, IReadOnlyDictionary<long, Dictionary<string, double>> catalogs, out double seconds)
        {
            seconds = 0;
            var votes = new Dictionary<string, int>();
            var lengths = new Dictionary<string, double>();     // the longest length anyone reports wins
            foreach (long peer in listeners)
            {
                if (!catalogs.TryGetValue(peer, out var songs) || songs == null || songs.Count == 0) continue;
                foreach (var kv in songs)
                {
                    votes[kv.Key] = votes.TryGetValue(kv.Key, out var n) ? n + 1 : 1;
                    // Riders can report different lengths for the same name; taking the longest
                    // keeps the song from being cut off early.
                    lengths[kv.Key] = lengths.TryGetValue(kv.Key, out var s) ? Math.Max(s, kv.Value) : kv.Value;
                }
            }
            if (votes.Count == 0) return null;
            int best = votes.Values.Max();
            // Ordinal sorting makes the candidate order, and so the seeded random choice, the same
            // on every run with the same input.
            var top = votes.Where(kv => kv.Value == best).Select(kv => kv.Key).OrderBy(s => s, StringComparer.Ordinal).ToList();
            var fresh = top.Where(s => !m_played.Contains(s) && s != Song).ToList();
            // When every top song has played, the history is reset; the current song repeats only
            // if it is the one candidate.
            if (fresh.Count == 0) { m_played.Clear(); fresh = top.Where(s => s != Song).ToList(); if (fresh.Count == 0) fresh = top; }
            string pick = fresh[m_rng.Next(fresh.Count)];
            seconds = lengths[pick];
            return pick;
        }
    }
}
