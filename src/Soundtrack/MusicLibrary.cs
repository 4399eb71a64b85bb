/*
 * Keeps a folder of MP3, OGG and WAV songs with each one's length and loudness, and saves those
 * measurements in a tab-separated index file inside the folder so they are only taken again when a
 * file's size or write time changes. Scan lists the folder, reuses the saved values for unchanged
 * files and queues the rest. MeasureQueued, run as a Unity coroutine, loads each queued file
 * through UnityWebRequest, feeds the decoded samples to LoudnessMeter and works out the gain that
 * brings the song to TargetLufs. It adds each song it measures to Songs and rewrites the index
 * after each one. Scan clears both the ready set and the queue, so a rescan during measuring
 * starts over from the index written so far.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace MotorMod.Soundtrack
{
    public sealed class Song
    {
        /// <summary>
        /// Song key: the file name without extension, matched without regard to case in the
        /// library.
        /// </summary>
        public string Name;
        public string File;
        /// <summary>
        /// File length in bytes, from FileInfo; with Stamp it decides whether a saved measurement
        /// still fits the file.
        /// </summary>
        public long Size;
        public long Stamp;              // file last-write time, to notice edits and file swaps
        /// <summary>
        /// Length as sample frames divided by sample rate; zero means the file could not be
        /// measured, and such songs are never made ready.
        /// </summary>
        public double Seconds;
        /// <summary>
        /// Integrated loudness; NaN when the file was too large to decode, negative infinity when
        /// no block passed the gates.
        /// </summary>
        public float Lufs;
        /// <summary>
        /// Gain that moves Lufs to TargetLufs, clamped to -20..+10 dB, e.g. -12 LUFS gives -6 dB
        /// and -35 LUFS gives +17, clamped to +10; zero when Lufs was not usable.
        /// </summary>
        public float GainDb;
    }

    /// The folder of songs, their cached measurements and loudness.
    public sealed class MusicLibrary
    {
        public const float TargetLufs = -18f;
        private static readonly string[] Extensions = { ".mp3", ".ogg", ".wav" };
        private const string IndexName = ".motormod-index.tsv";
        /// <summary>
        /// 40 &lt;&lt; 20 is 41,943,040 bytes; files of this size or smaller are decoded in full
        /// and measured, larger ones keep their length but get no gain.
        /// </summary>
        private const long MaxMeasureBytes = 40L << 20;   // decode whole up to this; longer files play unmeasured

        /// <summary>
        /// Measures loudness the BS.1770 way: each channel goes through the two-stage prefilter,
        /// squared samples are summed over channels, and 100 ms sums are kept so Integrated can
        /// build overlapping 400 ms blocks.
        /// </summary>
        public sealed class LoudnessMeter
        {
            private readonly Biquad[] m_shelf, m_highPass;
            private readonly int m_channels, m_stepFrames;
            /// <summary>
            /// Running power sum and frame count of the step being filled; both carry over between
            /// Add calls, so chunk edges need not line up with steps.
            /// </summary>
            private double m_stepSum;
            private int m_stepFill;
            private readonly List<double> m_steps = new List<double>();

            public LoudnessMeter(int sampleRate, int channels)
            {
                m_channels = Math.Max(1, channels);
                // At 48000 Hz a step is 4800 frames; the Math.Max keeps a step of at least one
                // frame for very low or zero rates.
                m_stepFrames = Math.Max(1, sampleRate / 10);        // 100 ms steps, summed into 400 ms blocks
                m_shelf = new Biquad[m_channels];
                m_highPass = new Biquad[m_channels];
                // Each channel gets its own filter pair, because a Biquad keeps its past inputs
                // and outputs as state.
                for (int c = 0; c < m_channels; c++)
                {
                    m_shelf[c] = Biquad.HighShelf(sampleRate, 1681.974450955533, 3.999843853973347, 0.7071752369554196);
                    m_highPass[c] = Biquad.HighPass(sampleRate, 38.13547087602444, 0.5003270373238773);
                }
            }

            /// Interleaved samples [L R L R ...]; may be called repeatedly with consecutive chunks.
            public void Add(float[] interleaved)
            {
                // A trailing partial frame, when the length is not a multiple of the channel
                // count, is ignored.
                int frames = interleaved.Length / m_channels;
                for (int i = 0; i < frames; i++)
                {
                    double power = 0;
                    for (int c = 0; c < m_channels; c++)
                    {
                        // Shelf first, then high-pass, the order the prefilter is specified in.
                        double y = m_highPass[c].Run(m_shelf[c].Run(interleaved[i * m_channels + c]));
                        power += y * y;
                    }
                    m_stepSum += power;
                    if (++m_stepFill == m_stepFrames)
                    {
                        m_steps.Add(m_stepSum);             // sum of channel powers, ITU channel weights of 1
                        m_stepSum = 0;
                        m_stepFill = 0;
                    }
                }
            }

            /// Integrated loudness in LUFS, gated per ITU-R BS.1770: absolute -70, then relative -10.
            /// Minus infinity for anything shorter than one block or without audible content.
            public float Integrated()
            {
                // Fewer than four steps means not even one 400 ms block exists.
                if (m_steps.Count < 4) return float.NegativeInfinity;
                var blocks = new List<double>(m_steps.Count);       // 400 ms blocks at 100 ms steps
                // Blocks overlap by 75%: ten steps give seven blocks. Dividing by 4 * m_stepFrames
                // turns the summed power into a mean per frame.
                for (int i = 0; i + 3 < m_steps.Count; i++)
                    blocks.Add((m_steps[i] + m_steps[i + 1] + m_steps[i + 2] + m_steps[i + 3]) / (4.0 * m_stepFrames));
                // Zero-power blocks are dropped before taking a logarithm; the rest must be louder
                // than -70.
                var absolute = blocks.Where(z => z > 0 && Lkfs(z) > -70).ToList();
                if (absolute.Count == 0) return float.NegativeInfinity;
                // The relative gate sits 10 below the loudness of the mean power of the blocks
                // that passed, not below the mean of their loudness values.
                double relative = Lkfs(absolute.Average()) - 10;
                var gated = absolute.Where(z => Lkfs(z) > relative).ToList();
                return gated.Count == 0 ? float.NegativeInfinity : (float)Lkfs(gated.Average());
            }

            /// <summary>
            /// Turns a mean square power into loudness units with the BS.1770 offset; a power of 1
            /// gives -0.691.
            /// </summary>
            internal static double Lkfs(double z) { return -0.691 + 10 * Math.Log10(z); }

            private struct Biquad
            {
                double b0, b1, b2, a1, a2, x1, x2, y1, y2;

                /// <summary>
                /// Direct form I: the output mixes the new input with the two previous inputs and
                /// outputs, then shifts them along.
                /// </summary>
                public double Run(double x)
                {
                    double y = b0 * x + b1 * x1 + b2 * x2 - a1 * y1 - a2 * y2;
                    x2 = x1; x1 = x;
                    y2 = y1; y1 = y;
                    return y;
                }

                /// Audio-EQ-Cookbook high shelf; the first biquad of the BS.1770-4 prefilter.
                public static Biquad HighShelf(double rate, double f0, double gainDb, double q)
                {
                    // a is the cookbook's amplitude from the shelf gain and w the centre frequency
                    // in radians per sample; every coefficient is divided by a0 so the recursion
                    // needs no a0 term.
                    double a = Math.Pow(10, gainDb / 40), w = 2 * Math.PI * f0 / rate;
                    double cos = Math.Cos(w), al = Math.Sin(w) / (2 * q), sq = 2 * Math.Sqrt(a) * al;
                    double a0 = a + 1 - (a - 1) * cos + sq;
                    return new Biquad
                    {
                        b0 = a * (a + 1 + (a - 1) * cos + sq) / a0,
                        b1 = -2 * a * (a - 1 + (a + 1) * cos) / a0,
                        b2 = a * (a + 1 + (a - 1) * cos - sq) / a0,
                        a1 = 2 * (a - 1 - (a + 1) * cos) / a0,
                        a2 = (a + 1 - (a - 1) * cos - sq) / a0
                    };
                }

                /// Audio-EQ-Cookbook high-pass; second biquad of the BS.1770-4 prefilter.
                public static Biquad HighPass(double rate, double f0, double q)
                {
                    double w = 2 * Math.PI * f0 / rate;
                    double cos = Math.Cos(w), al = Math.Sin(w) / (2 * q), a0 = 1 + al;
                    return new Biquad
                    {
                        b0 = (1 + cos) / 2 / a0,
                        b1 = -(1 + cos) / a0,
                        b2 = (1 + cos) / 2 / a0,
                        a1 = -2 * cos / a0,
                        a2 = (1 - al) / a0
                    };
                }
            }
        }

        public string Folder { get; }
        public IReadOnlyDictionary<string, Song> Songs => m_ready;
        /// <summary>
        /// Counts the song being measured as well as those still queued.
        /// </summary>
        public int Pending => m_queue.Count + (m_measuring != null ? 1 : 0);
        public int Unreadable { get; private set; }
        public bool Busy => m_measuring != null || m_queue.Count > 0;

        /// <summary>
        /// Found once by reflection for the GetData overload taking a buffer and a frame offset;
        /// Measure binds it to each clip as a delegate.
        /// </summary>
        private static readonly MethodInfo s_getData = typeof(AudioClip).GetMethod(
            "GetData", new Type[] { typeof(float[]), typeof(int) });

        private readonly Dictionary<string, Song> m_ready = new Dictionary<string, Song>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<Song> m_queue = new Queue<Song>();
        private Song m_measuring;

        public MusicLibrary(string folder)
        {
            Folder = folder;
        }

        /// Cached measurements of unchanged files are reused; everything
        /// new is queued for the measuring coroutine.
        public void Scan()
        {
            // WriteReadme runs inside the try, so a failure to write it also ends the scan and
            // keeps the previous state.
            try { Directory.CreateDirectory(Folder); WriteReadme(); }
            catch (Exception e) { MotorModPlugin.Log.LogWarning($"Soundtrack: cannot use the music folder {Folder}: {e.Message}"); return; }
            var cached = ReadIndex();
            m_ready.Clear();
            m_queue.Clear();
            Unreadable = 0;
            // Only the three known extensions are taken, sorted without regard to case, which
            // makes the tie rule below predictable: song.mp3 comes before song.wav.
            foreach (var file in Directory.GetFiles(Folder).Where(f => Extensions.Contains(Path.GetExtension(f).ToLowerInvariant())).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var fi = new FileInfo(file);
                var song = new Song { Name = Path.GetFileNameWithoutExtension(file), File = file, Size = fi.Length, Stamp = fi.LastWriteTimeUtc.Ticks };
                if (m_ready.ContainsKey(song.Name) || m_queue.Any(q => string.Equals(q.Name, song.Name, StringComparison.OrdinalIgnoreCase)))
                    continue;           // song.mp3 next to song.wav: first one wins
                // The index is keyed by the file name with extension, and a saved entry counts
                // only when both size and write time still match.
                if (cached.TryGetValue(Path.GetFileName(file), out var old) && old.Size == song.Size && old.Stamp == song.Stamp)
                {
                    song.Seconds = old.Seconds; song.Lufs = old.Lufs; song.GainDb = old.GainDb;
                    m_ready[song.Name] = song;
                }
                else m_queue.Enqueue(song);
            }
            MotorModPlugin.Log.LogInfo($"Soundtrack: {m_ready.Count} songs ready{(m_queue.Count > 0 ? $", {m_queue.Count} new to measure" : "")} in {Folder}");
        }

        public IEnumerator MeasureQueued()
        {
            // m_measuring stays set while Measure yields, so Busy and Pending count the song in
            // progress.
            while (m_queue.Count > 0)
            {
                m_measuring = m_queue.Dequeue();
                yield return Measure(m_measuring);
                // Writing the index after each song keeps finished measurements if the game stops
                // mid-queue.
                if (m_measuring.Seconds > 0) { m_ready[m_measuring.Name] = m_measuring; WriteIndex(); }
                m_measuring = null;
            }
        }

        private IEnumerator Measure(Song song)
        {
            float t0 = Time.realtimeSinceStartup;
            // Large files are kept compressed: their length can still be read, but their samples
            // are not decoded.
            bool whole = song.Size <= MaxMeasureBytes;
            // The local path goes through Uri to get a file URI the web request accepts.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(song.File).AbsoluteUri, TypeOf(song.File)))
            {
                var dh = (DownloadHandlerAudioClip)req.downloadHandler;
                dh.compressed = !whole;             // too big to decode: keep it compressed
                dh.streamAudio = false;
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success) { Unreadable++; MotorModPlugin.Log.LogWarning($"Soundtrack: cannot read {Path.GetFileName(song.File)}: {req.error}"); yield break; }
                var clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null || clip.samples <= 0) { if (clip) UnityEngine.Object.Destroy(clip); Unreadable++; MotorModPlugin.Log.LogWarning($"Soundtrack: {Path.GetFileName(song.File)} has no audio"); yield break; }
                // clip.samples counts frames per channel here, so dividing by the rate gives
                // seconds.
                song.Seconds = (double)clip.samples / clip.frequency;

                if (whole)
                {
                    var getData = (Func<float[], int, bool>)Delegate.CreateDelegate(typeof(Func<float[], int, bool>), clip, s_getData);
                    var meter = new LoudnessMeter(clip.frequency, clip.channels);
                    // Half a second of frames per call, e.g. 22050 frames and 44100 floats for
                    // 44.1 kHz stereo.
                    var buffer = new float[clip.frequency / 2 * clip.channels];     // half a second per GetData call
                    int frames = clip.samples, at = 0;
                    float lastYield = Time.realtimeSinceStartup;
                    while (at < frames)
                    {
                        int take = Math.Min(buffer.Length / clip.channels, frames - at);
                        // The last chunk gets a buffer of exact size so the meter does not see
                        // samples left over from the chunk before.
                        if (take * clip.channels != buffer.Length) buffer = new float[take * clip.channels];
                        // The offset passed to GetData is in frames; if a read fails the loop
                        // stops and the song is measured on what was read.
                        if (!getData(buffer, at)) break;
                        meter.Add(buffer);
                        at += take;
                        // Yields once about 6 ms of real time has gone by, spreading the decode
                        // over frames instead of stalling one.
                        if (Time.realtimeSinceStartup - lastYield > 0.006f) { yield return null; lastYield = Time.realtimeSinceStartup; }
                    }
                    song.Lufs = meter.Integrated();
                    song.GainDb = float.IsNegativeInfinity(song.Lufs) ? 0 : Mathf.Clamp(TargetLufs - song.Lufs, -20f, 10f);
                }
                else { song.Lufs = float.NaN; song.GainDb = 0; }    // too long to decode here; plays at its own level
                // The decoded clip is only needed for measuring; destroying it frees its audio
                // memory.
                UnityEngine.Object.Destroy(clip);
            }
            MotorModPlugin.Log.LogInfo($"Soundtrack: measured {Path.GetFileName(song.File)}: {song.Seconds:0.0} s, {(float.IsNaN(song.Lufs) ? "too long to measure, played as is" : $"{song.Lufs:0.0} LUFS, gain {song.GainDb:+0.0;-0.0} dB")} ({Time.realtimeSinceStartup - t0:0.0} s)");
        }

        public static AudioType TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                // Any other extension is treated as MP3; Scan only admits .mp3, .ogg and .wav.
                default: return AudioType.MPEG;
            }
        }

        private Dictionary<string, Song> ReadIndex()
        {
            var cached = new Dictionary<string, Song>(StringComparer.OrdinalIgnoreCase);
            string index = Path.Combine(Folder, IndexName);
            if (!File.Exists(index)) return cached;
            foreach (var line in File.ReadAllLines(index))
            {
                // Comment lines and blank lines are skipped; WriteIndex puts a comment as the
                // header.
                if (line.Length == 0 || line[0] == '#') continue;
                var p = line.Split('\t');
                // Columns: file name, size, write ticks, seconds, LUFS, gain. Lines with missing
                // or unparsable size, stamp or seconds are dropped.
                if (p.Length < 6) continue;
                if (!long.TryParse(p[1], out var size) || !long.TryParse(p[2], out var stamp)
                    || !double.TryParse(p[3], NumberStyles.Float, CultureInfo.InvariantCulture, out var seconds)) continue;
                // A LUFS or gain value that does not parse becomes 0 through TryParse's out value
                // instead of dropping the line.
                float.TryParse(p[4], NumberStyles.Float, CultureInfo.InvariantCulture, out var lufs);
                float.TryParse(p[5], NumberStyles.Float, CultureInfo.InvariantCulture, out var gain);
                // Only the measurements are read here; Scan fills in Name and File from the file
                // on disk.
                cached[p[0]] = new Song { Size = size, Stamp = stamp, Seconds = seconds, Lufs = lufs, GainDb = gain };
            }
            return cached;
        }

        private void WriteIndex()
        {
            try
            {
                var lines = new List<string> { "# MotorMod soundtrack: measured once per file (file, size, modified, seconds, LUFS, gain dB). Safe to delete." };
                // Invariant culture on both write and read keeps the decimal point the same on
                // every system locale.
                foreach (var s in m_ready.Values.OrderBy(s => s.Name, StringComparer.OrdinalIgnoreCase))
                    lines.Add(string.Join("\t", new[] { Path.GetFileName(s.File), s.Size.ToString(CultureInfo.InvariantCulture), s.Stamp.ToString(CultureInfo.InvariantCulture),
                        s.Seconds.ToString("0.###", CultureInfo.InvariantCulture), s.Lufs.ToString("0.##", CultureInfo.InvariantCulture), s.GainDb.ToString("0.##", CultureInfo.InvariantCulture) }));
                File.WriteAllLines(Path.Combine(Folder, IndexName), lines);
            }
            catch (Exception e) { MotorModPlugin.Log.LogWarning($"Soundtrack: cannot write the song index: {e.Message}"); }
        }

        private void WriteReadme()
        {
            string readme = Path.Combine(Folder, "README.txt");
            // An existing README is left untouched, so edits to it survive.
            if (File.Exists(readme)) return;
            File.WriteAllText(readme, "MotorMod sea soundtrack\r\n\r\nDrop MP3, OGG or WAV files in this folder. While you ride a bike on water with friends nearby\r\n(or alone on your own world), they play as a shared soundtrack.\r\n\r\nEveryone hears the same song at the same moment when they have the same files (matched by file name),\r\nso share this folder with your friends: zip it and send it, or put it on a shared drive.\r\nNew files are picked up when you join a world, or at once with the console command: motor music rescan\r\nThe mod measures each new song once (length and loudness, so all songs play equally loud).\r\n");
        }
    }
}
