/*
 * Tests the soundtrack and the engine sound. Music tests fill the music folder with WAV tones
 * written through NAudio, rescan it from the console, and read the loudness index file back.
 * Director is driven directly with timestamps and per-player song catalogs, while the riding test
 * checks playback, syncing, fading and pausing through SoundtrackManager. The constructor and
 * Dispose both reset play state and water, and Dispose also empties the library and skips, so the
 * next test starts with no song playing. EngineAudio's Audible string gives a readable snapshot of
 * which sound layers play and how loud.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;
using MotorMod.Soundtrack;
using NAudio.Wave;
using UnityEngine;
using Xunit;

namespace MotorMod.Tests;

[Collection("game")]
public class SoundTests : IDisposable
{
    /// <summary>
    /// Kept for the game root and config file paths the command test checks.
    /// </summary>
    readonly GameFixture m_game;

    public SoundTests(GameFixture game) { m_game = game; Play.Reset(); Floating.ClearWater(); }

    public void Dispose()
    {
        Play.Reset();
        Floating.ClearWater();
        Library();
        Play.Seconds(1.1f);                 // the host hears that nobody has songs now,
        Music.RequestSkip();                // so a skip leaves it silent for the next test
        Play.Seconds(0.1f);
    }

    static SoundtrackManager Music => SoundtrackManager.Instance;
    static string Folder => Music.MusicFolderPath;

    /// <summary>A mono WAV of a 997 Hz sine of this peak amplitude, then `tail` seconds of it 40 dB lower.</summary>
    static void Tone(string file, float amplitude, float seconds, int rate = 48000, float tail = 0f)
    {
        // 16-bit mono at the given rate; the using block disposes the writer, which finishes the
        // file.
        using var w = new WaveFileWriter(Path.Combine(Folder, file), new WaveFormat(rate, 16, 1));
        // Total samples are (seconds + tail) × rate; 2 s plus a 1 s tail at 48000 Hz gives 144000.
        float[] s = new float[(int)((seconds + tail) * rate)];
        // Samples after `seconds` use a hundredth of the amplitude, which is 40 dB lower.
        for (int i = 0; i < s.Length; i++) s[i] = (i < seconds * rate ? amplitude : amplitude / 100) * (float)Math.Sin(2 * Math.PI * 997 * i / rate);
        w.WriteSamples(s, 0, s.Length);
    }

    /// <summary>Empties the music folder, lets `write` put files in, rescans and waits for the measuring.</summary>
    static void Library(Action? write = null)
    {
        // README.txt is kept because the folder command test expects it to exist.
        foreach (string f in Directory.GetFiles(Folder)) if (Path.GetFileName(f) != "README.txt") File.Delete(f);
        foreach (string d in Directory.GetDirectories(Folder)) Directory.Delete(d, true);
        write?.Invoke();
        Rescan();
    }

    static string Rescan()
    {
        // Counting lines first means only what this rescan logs is returned.
        int before = Logger.Lines.Count;
        Play.Type("motor music rescan");
        // Waits up to 10 s for measuring to finish; a timeout reports the current Describe text.
        Assert.True(EngineLoop.RunUntil(() => !Music.Describe().Contains("being measured"), 10f), Music.Describe());
        return string.Join("\n", Logger.Lines.Skip(before));
    }

    /// <summary>The index line of a file: seconds, LUFS and gain.</summary>
    static float[]? Indexed(string file) => File.ReadAllLines(Path.Combine(Folder, ".motormod-index.tsv"))
        .Select(l => l.Split('\t')).Where(p => p[0] == file)
        .Select(p => p.Skip(3).Select(v => float.Parse(v, System.Globalization.CultureInfo.InvariantCulture)).ToArray()).FirstOrDefault();

    static MotorcycleController FueledBike()
    {
        Play.Type("devcommands");
        return Play.Spawn(fuel: 100);
    }

    [Fact]
    public void LibraryMeasuresNewSongsOnceAndSkipsWhatItCannotRead()
    {
        Library(() =>
        {
            Tone("tone.wav", 0.1f, 2f, tail: 1f);
            Tone("quiet.wav", 0.001f, 1f);
            // A prepared Ogg from the test data, renamed so its log line can be found.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "data", "tone.ogg"), Path.Combine(Folder, "sea.ogg"));
            File.WriteAllText(Path.Combine(Folder, "broken.mp3"), "not music at all");
            // A file in a subfolder is counted neither as ready nor as unreadable: the totals come
            // to four, not five.
            Directory.CreateDirectory(Path.Combine(Folder, "sub"));
            Tone(Path.Combine("sub", "deep.wav"), 0.1f, 1f);
        });
        string log = string.Join("\n", Logger.Lines.TakeLast(12));
        Assert.Contains("Soundtrack: 0 songs ready, 4 new to measure in " + Folder, log);
        Assert.Contains("Soundtrack: cannot read broken.mp3", log);
        Assert.Contains("Soundtrack: measured sea.ogg: 1.0 s", log);
        Assert.Contains("songs 3 songs, 1 unreadable;", Music.Describe());
        // A full-scale 997 Hz sine is -3.01 LUFS, one at 0.1 -23.01; the tail, 40 dB down, falls under the
        // relative gate but the three 400 ms blocks across the step count: 18.5/20 of the power, -23.35 LUFS
        // (the meter's cookbook shelf reads 1 kHz 0.26 dB lower than the standard's filter).
        float[] tone = Indexed("tone.wav")!;
        Assert.Equal(3f, tone[0], 3);
        Assert.Equal(-23.35f, tone[1], 0.4f);
        // The gain brings the song to -18 LUFS: a song at -23.35 gets +5.35 dB.
        Assert.Equal(-18f - tone[1], tone[2], 0.01f);
        Assert.Equal(10f, Indexed("quiet.wav")![2]);          // -63 LUFS wants +45 dB: held at +10
        Assert.Null(Indexed("broken.mp3"));

        log = Rescan();
        Assert.Contains("Soundtrack: 3 songs ready, 1 new to measure", log);
        // Unchanged files are not measured again; only the unreadable file is tried again.
        Assert.DoesNotContain("measured tone.wav", log);

        Tone("tone.wav", 0.2f, 2f, tail: 1f);
        // Moving the write time a minute ahead marks the file changed, so it is measured again
        // along with the unreadable one.
        File.SetLastWriteTimeUtc(Path.Combine(Folder, "tone.wav"), DateTime.UtcNow.AddMinutes(1));
        log = Rescan();
        Assert.Contains("Soundtrack: 2 songs ready, 2 new to measure", log);
        Assert.Contains("measured tone.wav: 3.0 s", log);
        // Doubling the amplitude raises loudness by 20·log10(2), about 6.02 dB.
        Assert.Equal(tone[1] + 6.02f, Indexed("tone.wav")![1], 0.05f);
    }

    [Fact]
    public void DirectorPausesResumesAndPlaysEverySongBeforeRepeating()
    {
        // A 5 s grace before pausing and a 3 s gap between songs; the times below are in seconds.
        var director = new Director(7) { GraceSeconds = 5, GapSeconds = 3 };
        var catalogs = new Dictionary<long, Dictionary<string, double>> { [1] = new() { ["a"] = 10, ["b"] = 10, ["c"] = 10 } };
        long[] rider = { 1 }, none = { };
        // No rider at time 0, so nothing starts and Tick reports no change.
        Assert.False(director.Tick(0, none, catalogs));
        Assert.True(director.Tick(1, rider, catalogs));
        string first = director.Song;
        // At 5 the last rider was seen 4 s ago, within the grace.
        Assert.False(director.Tick(5, none, catalogs));           // within the grace it plays on
        // At 7 the grace is over, so the song pauses and Tick reports the change.
        Assert.True(director.Tick(7, none, catalogs));
        Assert.True(director.Paused);
        // It played from 1 to 7, so the paused position is 6 s.
        Assert.Equal(6, director.Position(20));
        Assert.True(director.Tick(20, rider, catalogs));          // resumes where it paused
        Assert.Equal(first, director.Song);
        // Resumed at 20, one second later it is at 7 s.
        Assert.Equal(7, director.Position(21));

        var order = new List<string> { first };
        for (int i = 0; i < 5; i++)
        {
            double end = director.StartTime + 13;                 // a 10 s song and the 3 s gap
            Assert.False(director.Tick(end - 0.5, rider, catalogs));
            Assert.True(director.Tick(end, rider, catalogs));
            order.Add(director.Song);
        }
        // Each run of three plays all three songs once, and no song follows itself.
        Assert.Equal(3, order.Take(3).Distinct().Count());
        Assert.Equal(3, order.Skip(3).Take(3).Distinct().Count());
        Assert.All(order.Zip(order.Skip(1)), p => Assert.NotEqual(p.First, p.Second));

        // the song most listeners have comes first; nobody with songs means silence
        catalogs[2] = new() { ["c"] = 12 };
        Assert.Equal("c", new Director(1).PickNext(new long[] { 1, 2 }, catalogs, out double seconds));
        Assert.Equal(12, seconds);
        // A listener with no catalog leaves nothing to pick.
        Assert.Null(new Director(1).PickNext(new long[] { 3 }, catalogs, out _));
    }

    [Fact]
    public void RidingOnWaterPlaysTheHostsSongInStepAndLeavingFadesItOut()
    {
        Library(() => Tone("sea.wav", 0.3f, 30f, 8000));
        // Column 2 of the index is the gain in dB.
        float gain = Indexed("sea.wav")![2];
        // The game's music source is private, so it is read by reflection.
        AudioSource gameMusic = (AudioSource)AccessTools.Field(typeof(MusicMan), "m_musicSource").GetValue(MusicMan.instance)!;
        // Starting at full volume makes the later 0 show that the soundtrack muted it.
        gameMusic.volume = 1f;
        MotorcycleController bike = FueledBike();
        Play.Mount(bike);
        Play.Seconds(2f);                                          // riding on land: no music
        Assert.Null(Music.CurrentSong);
        Floating.SetWater(0.5f, Vector3.zero, 100f);
        Assert.True(EngineLoop.RunUntil(() => Music.Level >= 1f, 10f), Music.Describe());
        Assert.Equal("sea", Music.CurrentSong);
        Assert.Equal("sea", Music.ClipSong);
        Assert.Matches("host: 'sea' at [0-9.]+/30 s, riders reporting 1, listeners 1\\. me: .*listed True, riding on water True", Play.Type("motor music status"));
        // Source volume is the dB gain turned linear: -6 dB gives about 0.5.
        Assert.Equal(Math.Pow(10, gain / 20), Music.SourceVolume, 2);
        Assert.Equal(0f, gameMusic.volume);

        // a source that drifted from the host's clock is put back in step
        AudioSource source = Music.GetComponentInChildren<AudioSource>();
        float at = source.time;
        source.time = 0f;
        Play.Seconds(1.5f);
        // After the source is moved to 0, within 1.5 s it is back to where the host's clock puts
        // it, within 0.2 s.
        Assert.Equal(at + 1.5f, source.time, 0.2f);

        // off the bike the music fades out slowly, the host pauses after its grace, and riding on resumes it
        Play.Press(KeyCode.E);
        Play.Seconds(3f);
        // Three seconds off the bike the level has only fallen to 0.85 to 0.95.
        Assert.InRange(Music.Level, 0.85f, 0.95f);
        Assert.True(Music.Audible);
        float grace = SoundtrackManager.GraceSeconds.Value;
        try
        {
            // A one-second grace lets the host pause quickly; finally restores the configured
            // value.
            SoundtrackManager.GraceSeconds.Value = 1f;
            Assert.True(EngineLoop.RunUntil(() => Music.HostPaused && !Music.Audible, 5f), Music.Describe());
        }
        finally { SoundtrackManager.GraceSeconds.Value = grace; }
        float paused = Music.HostPausedOffset;
        Play.Mount(bike);
        Assert.True(EngineLoop.RunUntil(() => Music.Audible, 5f), Music.Describe());
        Assert.False(Music.HostPaused);
        // Resuming picks up near the offset where the host paused.
        Assert.Equal(paused, source.time, 0.5f);
    }

    [Fact]
    public void MusicCommandsShowTheFolderToggleTheSoundtrackAndSkipOnlyWithDevcommands()
    {
        string folder = Path.Combine(m_game.Root, "config", "MotorMod", "music");
        Assert.Contains("Music folder: " + folder, Play.Type("motor music folder"));
        Assert.True(File.Exists(Path.Combine(folder, "README.txt")));
        Assert.Contains("Music folder: " + folder, Play.Type("motor music open"));
        // "open" must hand the folder's file URI to the platform.
        Assert.Equal(new Uri(folder).AbsoluteUri, Application.LastOpenedURL);

        Assert.Contains("Soundtrack off", Play.Type("motor music"));
        // Turning the soundtrack off is saved to the config file.
        Assert.Contains("Enabled = false", File.ReadAllText(m_game.ConfigFile));
        Menu.instance.Show();
        Play.Press(KeyCode.F8);
        Menu.instance.Hide();
        // F8 pressed while the menu is open does not toggle the soundtrack.
        Assert.False(SoundtrackManager.Enabled.Value);
        Play.Press(KeyCode.F8);
        Assert.True(SoundtrackManager.Enabled.Value);
        Assert.Equal(new[] { "Soundtrack off", "Soundtrack on" }, Play.Messages.TakeLast(2));

        Library(() => { Tone("a.wav", 0.1f, 5f, 8000); Tone("b.wav", 0.1f, 5f, 8000); });
        Play.Seconds(1.5f);                                        // the next report carries the songs to the host
        int before = Logger.Lines.Count;
        Assert.Contains("motor music skip is a test tool: type devcommands first", Play.Type("motor music skip"));
        Play.Type("devcommands");
        Assert.Contains("Asked the host for the next song", Play.Type("motor music skip"));
        // Exactly one skip line must appear; it names the song the host moved to.
        string skipped = Assert.Single(Logger.Lines.Skip(before), l => l.Contains("Soundtrack: skipped to"));
        string song = skipped.Contains("'a'") ? "a" : "b";
        Assert.StartsWith($"host: '{song}'", Music.Describe());
    }

    [Fact]
    public void EngineSoundStartsRunsFollowsTheRideAndStopsWithTheRider()
    {
        MotorcycleController bike = FueledBike();
        EngineAudio audio = bike.GetComponent<EngineAudio>();
        AudioSource Source(string name) => bike.transform.Find("audio_" + name).GetComponent<AudioSource>();
        // Audible gives the state, then each playing layer with its volume.
        Assert.Equal("Off", audio.Audible());
        Play.Mount(bike);
        // 0.80 is the engine volume the finally block restores.
        Assert.Equal("Starting once:0.80", audio.Audible());
        Assert.Equal("startup_short", Source("oneshot").clip.name);
        Play.Seconds(1.7f);
        Assert.Equal("Running idle:0.80 once:0.80", audio.Audible());   // the loops start under the end of the start-up
        Play.Seconds(0.4f);
        Assert.Equal("Running idle:0.80", audio.Audible());

        ZInput.SetKey(KeyCode.W, true);
        Play.Seconds(0.3f);
        Assert.Contains("accel:", audio.Audible());
        // Holding W must bring in the high layer within 5 s.
        Assert.True(EngineLoop.RunUntil(() => audio.Audible().Contains("high:"), 5f), audio.Audible());
        ZInput.SetKey(KeyCode.W, false);
        Play.Seconds(0.3f);
        Assert.DoesNotContain("accel:", audio.Audible());
        Play.Press(KeyCode.Mouse1);
        Assert.Contains("blip:", audio.Audible());
        Assert.Equal("rev_blips", Source("blips").clip.name);

        Play.Press(KeyCode.E);
        Assert.StartsWith("Stopping", audio.Audible());
        Assert.Equal("shutoff", Source("oneshot").clip.name);
        Play.Seconds(0.3f);
        // After 0.3 s the engine is off while the shut-off sound still plays.
        Assert.Equal("Off once:0.80", audio.Audible());

        MotorModPlugin.UseFullStartup.Value = true;
        MotorModPlugin.EngineVolume.Value = 0.5f;
        try
        {
            Play.Mount(bike);
            // The one-shot plays at the configured 0.5, using the full start-up clip.
            Assert.Equal("Starting once:0.50", audio.Audible());
            Assert.Equal("startup_full", Source("oneshot").clip.name);
        }
        finally { MotorModPlugin.UseFullStartup.Value = false; MotorModPlugin.EngineVolume.Value = 0.8f; }
    }
}
