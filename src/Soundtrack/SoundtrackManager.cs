/*
 * Keeps one music playlist in time across a multiplayer session, with the server deciding and each
 * game client playing on its own. Every non-dedicated instance sends a report each second
 * (on-water flag, position, and at most every ten seconds its song catalog) over a routed RPC. The
 * server keeps the latest report per peer, works out the qualifying listeners, lets a Director
 * advance the playlist against server time and broadcasts the whole state. Clients store that
 * state, load the named song from their own library in a coroutine, and each frame fade and seek
 * their own audio source to the host's clock. A session begins when a new ZRoutedRpc instance
 * appears, which registers the handlers and resets all state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Networking;

namespace MotorMod.Soundtrack
{
    /// <summary>
    /// A shared soundtrack for riders on the water.
    ///
    /// The host decides: every player reports whether they ride on water, where they are and which songs
    /// they have. The host picks songs that all qualifying riders have, keeps the playlist running against
    /// the server clock and broadcasts the current song, its start time and who should hear it.
    ///
    /// Each player loads the song from their own music folder and plays it in time with the host's clock,
    /// fading in and out on their own, through the game's music mixer.
    /// </summary>
    public class SoundtrackManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; the most recently woken manager wins.
        /// </summary>
        public static SoundtrackManager Instance;

        const string RpcReport = "MM_Soundtrack_Report";
        const string RpcState = "MM_Soundtrack_State";
        const string RpcSkip = "MM_Soundtrack_Skip";

        /// <summary>
        /// Accessor for MusicMan's private m_musicSource; it stays null when the lookup throws, and
        /// LateUpdate then leaves the game's music alone.
        /// </summary>
        static AccessTools.FieldRef<MusicMan, AudioSource> s_gameMusic;
        /// <summary>
        /// Host only: the latest report per peer ID. Entries older than ForgetAfter server seconds
        /// are dropped in HostUpdate.
        /// </summary>
        readonly Dictionary<long, RiderReport> m_reports = new Dictionary<long, RiderReport>();
        HashSet<long> m_qualifying = new HashSet<long>();
        /// <summary>
        /// Together with m_sentVersion, this records what the last Broadcast carried, so HostUpdate
        /// sends again as soon as either differs; -1 forces the first broadcast.
        /// </summary>
        HashSet<long> m_sentListeners = new HashSet<long>();
        int m_sentVersion = -1;
        /// <summary>
        /// The listener set received from the host; the local player hears music only while its own
        /// UID is in it.
        /// </summary>
        readonly HashSet<long> m_listeners = new HashSet<long>();

        internal static BepInEx.Configuration.ConfigEntry<bool> Enabled;
        internal static BepInEx.Configuration.ConfigEntry<bool> QuietGameMusic;
        internal static BepInEx.Configuration.ConfigEntry<string> MusicFolder;
        internal static BepInEx.Configuration.ConfigEntry<KeyCode> ToggleKey;
        internal static BepInEx.Configuration.ConfigEntry<float> Volume;
        internal static BepInEx.Configuration.ConfigEntry<float> FadeOutSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> RadiusMeters;
        internal static BepInEx.Configuration.ConfigEntry<float> GraceSeconds;
        internal static BepInEx.Configuration.ConfigEntry<float> GapSeconds;
        /// <summary>
        /// These are in real seconds on Time.unscaledTime: HostInterval throttles HostUpdate, and
        /// BroadcastInterval is the longest gap between broadcasts when nothing has changed.
        /// </summary>
        const float FadeInSeconds = 2f, QuickFadeSeconds = 1.5f, ReportInterval = 1f, HostInterval = 0.5f, BroadcastInterval = 2f;
        /// <summary>
        /// These are in server seconds: StaleAfter goes to Listeners.Qualifying, and ForgetAfter
        /// drops reports. DriftLimit is how far the source may stray from the host's position
        /// before a seek.
        /// </summary>
        const double StaleAfter = 4.0, ForgetAfter = 15.0, DriftLimit = 0.3;

        MusicLibrary m_library;
        bool m_measuring;
        ZRoutedRpc m_rpc;
        Director m_director;
        float m_nextHostTick;
        float m_nextBroadcast;

        string m_song;             // from the host
        double m_startTime;        // song time T0 against the ZDO clock, when not paused
        /// <summary>
        /// The song position while the host is paused; it replaces now minus m_startTime in
        /// UpdatePlayback.
        /// </summary>
        double m_pausedOffset;
        double m_songSeconds;
        bool m_paused;
        bool m_haveState;
        float m_nextReport;
        float m_nextCatalog;
        bool m_lastOnWater;

        AudioSource m_source;
        AudioClip m_clip;
        string m_clipSong;
        string m_loadingSong;      // the song now being loaded, so a newer request can drop an older one
        float m_level;             // this player's own fade, over the host's state
        /// <summary>
        /// A linear factor from the song's GainDb; for example, -6 dB gives about 0.5.
        /// </summary>
        float m_gain = 1f;
        /// <summary>
        /// The earliest time of the next drift seek, which limits seeks to one per second.
        /// </summary>
        float m_nextSeek;
        /// <summary>
        /// Set only when this class paused the source for the game's pause, so UnPause only undoes
        /// its own pause.
        /// </summary>
        bool m_pausedByGame;
        int m_seeks;

        public string MusicFolderPath => m_library?.Folder;

        /// <summary>
        /// Must run before Update, because the update path reads most of these entries without
        /// checking them for null.
        /// </summary>
        public static void BindConfig(ConfigFile config)
        {
            Enabled = config.Bind("Soundtrack", "Enabled", true, "Hear the sea soundtrack (the ToggleKey flips this in game).");
            ToggleKey = config.Bind("Soundtrack", "ToggleKey", KeyCode.F8, "Key that switches the soundtrack off and on for you.");
            Volume = config.Bind("Soundtrack", "Volume", 1f, "Soundtrack loudness on top of the game's music slider (1 = balanced against the engines, up to 2 for louder).");
            MusicFolder = config.Bind("Soundtrack", "MusicFolder", "",
                "Folder with your songs (MP3, OGG, WAV). Empty = BepInEx/config/MotorMod/music. Friends who have the same files hear the same song.");
            QuietGameMusic = config.Bind("Soundtrack", "QuietGameMusic", true,
                "Hold the game's own music silent while the soundtrack is playing.");
            FadeOutSeconds = config.Bind("Soundtrack", "FadeOutSeconds", 30f, "Seconds the music takes to fade out after you leave the water (back on it sooner and it fades back in).");
            RadiusMeters = config.Bind("Soundtrack", "RadiusMeters", 500f, "Host: riders on water within this distance of each other share the music.");
            GraceSeconds = config.Bind("Soundtrack", "GraceSeconds", 30f, "Host: seconds off the water before the playlist pauses (back sooner and the same song carries on in time; keep it at least as long as FadeOutSeconds).");
            GapSeconds = config.Bind("Soundtrack", "GapSeconds", 3f, "Host: seconds of silence between songs.");
        }

        void Awake()
        {
            Instance = this;
            // A blank or whitespace value falls back to MotorMod/music under the BepInEx config
            // folder; a set value is trimmed.
            string folder = MusicFolder != null && !string.IsNullOrWhiteSpace(MusicFolder.Value)
                ? MusicFolder.Value.Trim() : Path.Combine(Paths.ConfigPath, "MotorMod", "music");
            m_library = new MusicLibrary(folder);
            // Any exception from the lookup leaves s_gameMusic null, which switches off the
            // quieting in LateUpdate.
            try { s_gameMusic = AccessTools.FieldRefAccess<MusicMan, AudioSource>("m_musicSource"); }
            catch { s_gameMusic = null; }
            if (!Application.isBatchMode) Rescan();
        }

        public void Rescan()
        {
            // Resetting m_nextCatalog makes the next report carry the catalog. A measuring
            // coroutine starts only when the library has queued work and none is already running.
            m_library.Scan();
            m_nextCatalog = 0f;
            if (m_library.Busy && !m_measuring) StartCoroutine(MeasureNewSongs());
        }

        IEnumerator MeasureNewSongs()
        {
            m_measuring = true;
            // Runs the library's measuring enumerator as a nested coroutine and resumes when it
            // finishes.
            yield return m_library.MeasureQueued();
            m_measuring = false;
            m_nextCatalog = 0f; // let the next report carry the new numbers
        }

        /// <summary>
        /// Example output: "12 songs (3 still being measured), 1 unreadable"; each part in brackets
        /// appears only when its count is above zero.
        /// </summary>
        string LibraryNote() =>
            $"{m_library.Songs.Count} songs{(m_library.Pending > 0 ? $" ({m_library.Pending} still being measured)" : "")}{(m_library.Unreadable > 0 ? $", {m_library.Unreadable} unreadable" : "")}";

        void Update()
        {
            ZNet znet = ZNet.instance;
            // m_rpc is non-null only during a session, so losing the network ends the session once
            // rather than every frame.
            if (znet == null || ZRoutedRpc.instance == null) { if (m_rpc != null) EndSession(); return; }
            // A different routed RPC instance means a new connection, so the handlers must be
            // registered on it afresh.
            if (ZRoutedRpc.instance != m_rpc) StartSession();

            // A listen-server host runs both paths, a dedicated server runs only the host path,
            // and a client runs only the player path.
            if (znet.IsServer()) HostUpdate(znet);
            if (!znet.IsDedicated()) PlayerUpdate(znet);
        }

        void StartSession()
        {
            // Stops the previous session's playback before the state is reset.
            EndSession();
            m_rpc = ZRoutedRpc.instance;
            m_rpc.Register<ZPackage>(RpcReport, RPC_Report);
            m_rpc.Register<ZPackage>(RpcState, RPC_State);
            m_rpc.Register<int>(RpcSkip, RPC_Skip);
            m_director = new Director(Environment.TickCount);
            // Clears the previous session's reports, listeners and song so that none of them carry
            // over. A session that starts while measuring is running skips the rescan, since
            // MeasureNewSongs resets m_nextCatalog itself when it finishes.
            m_reports.Clear(); m_qualifying.Clear(); m_sentListeners.Clear(); m_sentVersion = -1;
            m_haveState = false; m_song = null; m_listeners.Clear(); m_nextCatalog = 0f;
            if (!Application.isBatchMode && !m_measuring) Rescan(); // the host's own songs join the list
        }

        void EndSession()
        {
            m_rpc = null;
            StopPlayback();
        }

        /// <summary>After the game's music system, which otherwise owns its own source.</summary>
        void LateUpdate()
        {
            // Acts only when quieting is configured, the accessor resolved and the game's music
            // system exists.
            if (QuietGameMusic == null || !QuietGameMusic.Value || s_gameMusic == null || MusicMan.instance == null) return;
            // The game's music is silenced only while this source is actually playing above
            // near-zero volume. Running in LateUpdate makes this the last write after every Update
            // of the frame.
            if (m_source != null && m_source.isPlaying && m_source.volume > 0.001f)
            {
                AudioSource gm = s_gameMusic(MusicMan.instance);
                if (gm != null) gm.volume = 0f;
            }
        }

        // --- Host ---------------------------------------------------------------------------------

        void RPC_Report(long sender, ZPackage pkg)
        {
            // Reports are only acted on by the server.
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                // The format version is read and ignored. The fields follow SendReport's order:
                // version, onWater, x, z, catalog flag, then the count and name/seconds pairs.
                pkg.ReadInt();
                // A peer gets its record on its first report.
                if (!m_reports.TryGetValue(sender, out RiderReport r)) m_reports[sender] = r = new RiderReport { Peer = sender };
                r.OnWater = pkg.ReadBool();
                r.X = pkg.ReadSingle();
                r.Z = pkg.ReadSingle();
                // A catalog replaces the old one wholesale, and duplicate names keep their last
                // length. Without a catalog, the previous Songs stay.
                if (pkg.ReadBool())
                {
                    int n = pkg.ReadInt();
                    var songs = new Dictionary<string, double>();
                    for (int i = 0; i < n; i++) { string name = pkg.ReadString(); double secs = pkg.ReadDouble(); songs[name] = secs; }
                    r.Songs = songs;
                }
                r.ReportedAt = ZNet.instance.GetTimeSeconds();
            }
            catch (Exception e)
            {
                // Fields read before the failure stay updated on the record, but ReportedAt does
                // not, so the report still ages toward stale.
                MotorModPlugin.Log.LogWarning($"Soundtrack: bad report from {sender}: {e.Message}");
            }
        }

        void RPC_Skip(long sender, int unused)
        {
            // Any peer may ask for a skip; only the server acts on it.
            if (ZNet.instance == null || !ZNet.instance.IsServer() || m_director == null) return;
            double now = ZNet.instance.GetTimeSeconds();
            // The log line appears only when the Director reports a change, but the state is
            // broadcast either way.
            if (m_director.Skip(now, m_qualifying, Catalogs()))
            {
                MotorModPlugin.Log.LogInfo($"Soundtrack: skipped to '{m_director.Song}'");
            }
            Broadcast();
        }

        /// <summary>
        /// The per-peer song catalogs passed to the Director, keyed by peer ID.
        /// </summary>
        Dictionary<long, Dictionary<string, double>> Catalogs() =>
            m_reports.ToDictionary(kv => kv.Key, kv => kv.Value.Songs);

        void HostUpdate(ZNet znet)
        {
            // Throttles the host logic to every HostInterval (0.5 s) of real time.
            if (Time.unscaledTime < m_nextHostTick || m_director == null) return;
            m_nextHostTick = Time.unscaledTime + HostInterval;
            double now = znet.GetTimeSeconds();

            // ToList copies the keys first, because removing from a dictionary while enumerating
            // it throws.
            foreach (long p in m_reports.Where(kv => now - kv.Value.ReportedAt > ForgetAfter).Select(kv => kv.Key).ToList())
                m_reports.Remove(p);

            // Listeners are recomputed every tick from the fresh reports, the player count, the
            // radius and the staleness limit.
            m_qualifying = Listeners.Qualifying(m_reports.Values, znet.GetNrOfPlayers(), RadiusMeters.Value, now, StaleAfter);
            // The config values are copied each tick, so edits take effect without a restart.
            m_director.GraceSeconds = GraceSeconds.Value;
            m_director.GapSeconds = GapSeconds.Value;
            // The previous song is kept so the log can tell a song change from a pause or a
            // resume.
            string lastSong = m_director.Song;
            bool changed = m_director.Tick(now, m_qualifying, Catalogs());
            if (changed && MotorModPlugin.Verbose)
                MotorModPlugin.Log.LogInfo($"Soundtrack host: {(m_director.Song != lastSong ? $"now '{m_director.Song}'" : m_director.Paused ? $"paused at {m_director.PausedOffset:0.0} s" : $"resumed at {m_director.Position(now):0.0} s")}, listeners {m_qualifying.Count}");

            // Besides any change, a broadcast goes out at least every BroadcastInterval. Because
            // each one carries the whole state, a client that missed one catches up within 2 s.
            if (m_director.Version != m_sentVersion || !m_qualifying.SetEquals(m_sentListeners) || Time.unscaledTime >= m_nextBroadcast) Broadcast();
        }

        void Broadcast()
        {
            if (m_rpc == null || m_director == null) return;
            var pkg = new ZPackage();
            // RPC_State reads the fields in exactly this order. A null song goes out as "", which
            // RPC_State turns back into null.
            pkg.Write(1); // version
            pkg.Write(m_director.Version);
            pkg.Write(m_director.Song ?? "");
            pkg.Write(m_director.StartTime);
            pkg.Write(m_director.Paused);
            pkg.Write(m_director.PausedOffset);
            pkg.Write(m_director.SongSeconds);
            pkg.Write(m_qualifying.Count);
            foreach (long p in m_qualifying) pkg.Write(p);
            // Target 0L addresses every peer, so a hosting player's own client receives the state
            // through RPC_State too.
            m_rpc.InvokeRoutedRPC(0L, RpcState, pkg);
            m_sentVersion = m_director.Version;
            // A snapshot, so the comparison in HostUpdate sees the set as it was sent.
            m_sentListeners = new HashSet<long>(m_qualifying);
            m_nextBroadcast = Time.unscaledTime + BroadcastInterval;
        }

        // --- All players --------------------------------------------------------------------------

        void RPC_State(long sender, ZPackage pkg)
        {
            // A dedicated server has no one to play to.
            if (ZNet.instance == null || ZNet.instance.IsDedicated()) return;
            try
            {
                pkg.ReadInt();
                pkg.ReadInt(); // the director's version; each broadcast carries the whole state
                string song = pkg.ReadString();
                // An empty string means the host has chosen no song.
                m_song = song.Length == 0 ? null : song;
                m_startTime = pkg.ReadDouble();
                m_paused = pkg.ReadBool();
                m_pausedOffset = pkg.ReadDouble();
                m_songSeconds = pkg.ReadDouble();
                int n = pkg.ReadInt();
                m_listeners.Clear();
                for (int i = 0; i < n; i++) m_listeners.Add(pkg.ReadLong());
                m_haveState = true;
                // A load starts only for a song neither loaded nor loading. If the host moves on
                // mid-load, the newer Load overwrites m_loadingSong and the older one then
                // discards its clip.
                if (m_song != null && m_song != m_clipSong && m_song != m_loadingSong)
                    StartCoroutine(Load(m_song));
            }
            catch (Exception e)
            {
                MotorModPlugin.Log.LogWarning($"Soundtrack: bad state message: {e.Message}");
            }
        }

        /// <summary>The local player rides a motorcycle that is on the water.</summary>
        public static bool LocalRidingOnWater()
        {
            // The result is false with no local player or when the controlled doodad is not a
            // MotorcycleController.
            Player p = Player.m_localPlayer;
            if (p == null) return false;
            MotorcycleController mc = p.GetDoodadController() as MotorcycleController;
            return mc != null && mc.IsOnWater;
        }

        void PlayerUpdate(ZNet znet)
        {
            Player player = Player.m_localPlayer;
            bool onWater = LocalRidingOnWater();

            // The player reports every ReportInterval, and immediately when the on-water flag
            // flips, so the host hears of the change without waiting up to a second.
            if (player != null && (Time.unscaledTime >= m_nextReport || onWater != m_lastOnWater))
                SendReport(player, onWater);
            m_lastOnWater = onWater;

            // The key is ignored while typing in the console, chat, a text input or a menu.
            if (player != null && ZInput.GetKeyDown(ToggleKey.Value) && !Typing()) Toggle();

            UpdatePlayback(znet, onWater);
        }

        void SendReport(Player player, bool onWater)
        {
            if (m_rpc == null) return;
            m_nextReport = Time.unscaledTime + ReportInterval;
            // The catalog is sent at most every 10 s, or sooner after Rescan or MeasureNewSongs
            // resets m_nextCatalog to 0.
            bool wantCatalog = Time.unscaledTime >= m_nextCatalog;
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(onWater);
            Vector3 p = player.transform.position;
            pkg.Write(p.x);
            pkg.Write(p.z);
            pkg.Write(wantCatalog);
            if (wantCatalog)
            {
                // the whole catalog: name and length of each song
                var songs = m_library.Songs.Values.ToList();
                pkg.Write(songs.Count);
                foreach (Song s in songs) { pkg.Write(s.Name); pkg.Write(s.Seconds); }
                m_nextCatalog = Time.unscaledTime + 10f;
            }
            // Without a target argument, this overload routes the report to the server.
            m_rpc.InvokeRoutedRPC(RpcReport, pkg);
        }

        static bool Typing()
        {
            if (Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus()) || TextInput.IsVisible() || Menu.IsVisible()) return true;
            return false;
        }

        public void Toggle()
        {
            // Turning the soundtrack off makes fadingOut false in UpdatePlayback, so the music
            // drops over QuickFadeSeconds rather than FadeOutSeconds.
            Enabled.Value = !Enabled.Value;
            MessageHud.instance?.ShowMessage(MessageHud.MessageType.TopLeft, Enabled.Value ? "Soundtrack on" : "Soundtrack off");
        }

        public void RequestSkip()
        {
            // Does nothing outside a session.
            m_rpc?.InvokeRoutedRPC(RpcSkip, 0);
        }

        // --- Playback on the local audio source ----------------------------------------------------

        void EnsureSource()
        {
            // The source is created once, as a child of this object, so it lives and dies with the
            // manager.
            if (m_source != null) return;
            var go = new GameObject("MotorcycleSoundtrack");
            go.transform.SetParent(transform, false);
            m_source = go.AddComponent<AudioSource>();
            m_source.playOnAwake = false;
            m_source.loop = false;
            // Plain 2D playback with the highest Unity priority, so positional audio and voice
            // stealing do not affect it.
            m_source.spatialBlend = 0f;
            m_source.priority = 0;
            m_source.bypassReverbZones = true;
            m_source.volume = 0f;
            if (MusicMan.instance != null && MusicMan.instance.m_musicMixer != null)
                m_source.outputAudioMixerGroup = MusicMan.instance.m_musicMixer; // the player's own music slider
        }

        void UpdatePlayback(ZNet znet, bool onWater)
        {
            EnsureSource();
            if (m_source.outputAudioMixerGroup == null && MusicMan.instance != null)
                m_source.outputAudioMixerGroup = MusicMan.instance.m_musicMixer; // for what was created before the mixer stood

            // Pause menu etc.: never run music on into the pause
            if (Game.IsPaused())
            {
                // Only a playing source is paused, and the flag remembers that, so a source
                // stopped by other logic is not restarted here.
                if (m_source.isPlaying) { m_source.Pause(); m_pausedByGame = true; }
                return;
            }
            if (m_pausedByGame) { m_pausedByGame = false; m_source.UnPause(); }

            // A clip left over from the previous song does not count; it must match the host's
            // current song.
            bool haveSong = m_haveState && m_song != null && m_clip != null && m_clipSong == m_song;
            // Example: m_startTime 1000.0 and server time 1042.5 give pos 42.5 s. During the gap
            // before a song, pos is negative and the song is not live.
            double pos = m_paused ? m_pausedOffset : znet.GetTimeSeconds() - m_startTime;
            // The last 0.05 s is excluded, so a source at its end is not restarted by the Play
            // branch below.
            bool live = haveSong && !m_paused && pos >= 0d && pos < m_clip.length - 0.05;

            bool listed = m_listeners.Contains(ZNet.GetUID());
            bool playable = Enabled.Value && onWater && listed && live;

            // This player's own fade over the host's state.
            float target = playable ? 1f : 0f;
            bool fadingOut = Enabled.Value && live && !onWater;
            // Fading in takes FadeInSeconds (2 s). Leaving the water takes FadeOutSeconds; at 30,
            // level falls by 1/30 per second, so full volume reaches silence in 30 s. Being
            // unlisted, toggling off or the song ending uses 1.5 s. The 0.1 floor keeps the rate
            // finite.
            float rate = target > m_level ? (1f / FadeInSeconds) : (1f / (fadingOut ? Mathf.Max(0.1f, FadeOutSeconds.Value) : QuickFadeSeconds));
            m_level = Mathf.MoveTowards(m_level, target, Time.unscaledDeltaTime * rate);

            // The source keeps playing while level is above 0 even when not playable, so the
            // fade-out is heard. A paused or finished song is not live and falls to the stop
            // branch.
            if (live && (playable || m_level > 0f))
            {
                if (m_source.clip != m_clip)
                { m_source.Stop(); m_source.clip = m_clip; }

                // A stopped source starts at the host's position, not at zero. A running one is
                // re-seeked only when it is more than DriftLimit away, and at most once a second.
                if (!m_source.isPlaying)
                {
                    m_source.time = (float)pos;
                    m_source.Play();
                }
                else if (Math.Abs(m_source.time - pos) > DriftLimit && Time.unscaledTime >= m_nextSeek)
                {
                    m_source.time = (float)pos; // drifted from the host's clock: seek back into time
                    m_nextSeek = Time.unscaledTime + 1f;
                    m_seeks++;
                }
            }
            else if (m_level <= 0f && m_source.isPlaying)
            {
                // Stops only after the fade reaches zero. If the host pauses, the source still
                // plays while level falls over QuickFadeSeconds.
                m_source.Stop();
            }

            // Example: level 1, gain 0.5, Volume 1 and master music 0.25 give 1 × 0.5 × 1 × 0.5 =
            // 0.25. Volume is clamped to 0..2, and the product is clamped to 0..1.
            m_source.volume = Mathf.Clamp01(m_level * m_gain * Mathf.Clamp(Volume.Value, 0f, 2f) * Mathf.Sqrt(Mathf.Max(0f, MusicMan.m_masterMusicVolume)));
        }

        IEnumerator Load(string name)
        {
            // This marks the wanted song; Load calls that find it changed on resuming give up
            // their result.
            m_loadingSong = name;
            // A player without the host's song stays silent; its report catalog lets the host
            // avoid such songs for qualifying riders.
            if (!m_library.Songs.TryGetValue(name, out Song song))
            {
                MotorModPlugin.Log.LogInfo($"Soundtrack: the host plays '{name}', which this player doesn't have (silence until the next song)");
                m_loadingSong = null;
                yield break;
            }
            float t0 = Time.realtimeSinceStartup;
            // The file path becomes a file URI, and MusicLibrary.TypeOf picks the audio type for
            // the decoder.
            using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(song.File).AbsoluteUri, MusicLibrary.TypeOf(song.File)))
            {
                ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true; // keep the clip compressed in memory
                yield return req.SendWebRequest();
                if (req.result != UnityWebRequest.Result.Success)
                {
                    MotorModPlugin.Log.LogWarning($"Soundtrack: cannot load {Path.GetFileName(song.File)}: {req.error}");
                    // Clears the marker only when no newer request has replaced it.
                    if (m_loadingSong == name) m_loadingSong = null;
                    yield break;
                }
                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                // A newer request replaced this one during the wait, so the clip is destroyed
                // instead of installed.
                if (m_loadingSong != name) { if (clip) Destroy(clip); yield break; }
                if (clip == null || clip.length <= 0f)
                {
                    MotorModPlugin.Log.LogWarning($"Soundtrack: {Path.GetFileName(song.File)} decoded to nothing");
                    if (clip) Destroy(clip);
                    m_loadingSong = null;
                    yield break;
                }
                // The old clip is detached from the source before it is destroyed.
                if (m_source != null) { m_source.Stop(); m_source.clip = null; }
                if (m_clip != null) Destroy(m_clip);
                clip.name = name;
                m_clip = clip;
                m_clipSong = name;
                m_loadingSong = null;
                // loudness normalisation from the song's measured gain
                m_gain = Mathf.Pow(10f, song.GainDb / 20f);
                MotorModPlugin.Log.LogInfo($"Soundtrack: loaded '{name}' ({clip.length:0.0} s, gain {song.GainDb:+0.0;-0.0} dB) in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
            }
        }

        /// <summary>Loads every song in the folder, one by one, and compares each clip's length with what was measured.</summary>
        public IEnumerator CheckAllSongs(List<string> log, List<string> errors)
        {
            // Rescans first, then waits up to 180 s for measuring. Each clip is loaded and
            // destroyed at once, leaving m_clip untouched.
            Rescan();
            float wait = Time.realtimeSinceStartup;
            while (m_library.Busy && Time.realtimeSinceStartup - wait < 180f) yield return null; // wait for measuring, at most three minutes
            log.Add("songs: " + LibraryNote() + " in " + m_library.Folder);
            foreach (Song song in m_library.Songs.Values.OrderBy(s => s.Name).ToList())
            {
                float t0 = Time.realtimeSinceStartup;
                using (var req = UnityWebRequestMultimedia.GetAudioClip(new Uri(song.File).AbsoluteUri, MusicLibrary.TypeOf(song.File)))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).compressed = true; // keep the clip compressed in memory
                    yield return req.SendWebRequest();
                    if (req.result != UnityWebRequest.Result.Success) { errors.Add($"songs: '{song.Name}' does not load: {req.error}"); continue; }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    float played = clip != null ? clip.length : 0f;
                    if (clip != null) Destroy(clip);
                    log.Add($"songs: '{song.Name}' plays {played:0.0} s (measured {song.Seconds:0.0} s, {song.Lufs:0.0} LUFS, gain {song.GainDb:+0.0;-0.0} dB) in {(Time.realtimeSinceStartup - t0) * 1000f:0} ms");
                    // Example: measured 200.0 s and decoded 203.5 s differ by 3.5 s, which is more
                    // than 3, so this is an error; a clip that decoded to nothing is one too.
                    if (played <= 0f || Math.Abs(played - (float)song.Seconds) > 3.0)
                        errors.Add($"songs: '{song.Name}' plays {played:0.0} s but measured {song.Seconds:0.0} s");
                }
            }
        }

        void StopPlayback()
        {
            // With m_clipSong null afterwards, the next state message triggers a fresh Load.
            if (m_source != null) { m_source.Stop(); m_source.clip = null; m_source.volume = 0f; }
            if (m_clip != null) { Destroy(m_clip); m_clip = null; }
            m_clipSong = null;
            // Clearing this makes any Load still in flight discard its clip.
            m_loadingSong = null;
            m_level = 0f;
            m_pausedByGame = false;
        }

        // --- Introspection (for the harness) ------------------------------------------------------

        public bool Audible => m_source != null && m_source.isPlaying && m_level > 0.01f;
        /// <summary>
        /// -1 signals that the source is not playing.
        /// </summary>
        public float SourceTime => m_source != null && m_source.isPlaying ? m_source.time : -1f;
        public string CurrentSong => m_song;
        public string ClipSong => m_clipSong;
        public bool HostPaused => m_paused;
        public float HostPausedOffset => (float)m_pausedOffset;
        public float Level => m_level;
        public float SourceVolume => m_source != null ? m_source.volume : 0f;

        /// <summary>
        /// Returns a one-line status string. The host part appears only on the server with a
        /// Director, and the player part always follows it.
        /// </summary>
        public string Describe()
        {
            ZNet znet = ZNet.instance;
            double now = znet != null ? znet.GetTimeSeconds() : 0d;
            string host = znet != null && znet.IsServer() && m_director != null
                ? $"host: {(m_director.Song == null ? "nothing chosen" : $"'{m_director.Song}' {(m_director.Paused ? "paused" : "at")} {m_director.Position(now):0.0}/{m_director.SongSeconds:0} s")}, riders reporting {m_reports.Count}, listeners {m_qualifying.Count}. "
                : "";
            string me = $"me: music slider x master {MusicMan.m_masterMusicVolume:0.00}; songs {LibraryNote()}; state {(m_haveState ? $"'{m_song ?? "-"}' {(m_paused ? "paused" : "playing")}" : "none yet")}; " +
                        $"listed {m_listeners.Contains(ZNet.GetUID())}, riding on water {LocalRidingOnWater()}, enabled {Enabled.Value}; " +
                        $"clip {(m_clip != null ? $"'{m_clipSong}' {m_clip.length:0.0} s" : (m_loadingSong != null ? "loading" : "none"))}; " +
                        $"source {(m_source != null && m_source.isPlaying ? $"at {m_source.time:0.0} s" : "stopped")}, level {m_level:0.00}, volume {SourceVolume:0.000}, seeks {m_seeks}";
            return host + me;
        }
    }
}
