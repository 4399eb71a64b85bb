/*
 * Plays engine sound from the bike's synced state (engine on, speed, throttle, blip requests), so
 * it needs no local input. Update runs a state machine from Off to Starting to Running to Stopping
 * and back to Off. A startup one-shot plays first, and the four band loops start near its end.
 * While running, MixLoops crossfades those loops by speed with hysteresis and UpdateAccel layers
 * the run-up sample on top. On switch-off a shutoff one-shot plays while everything else fades out
 * within a quarter second. Every source is a child made in Awake, sent to the SFX mixer group and
 * scaled by the EngineVolume setting.
 */
using UnityEngine;
using UnityEngine.Audio;
using Object = UnityEngine.Object;

namespace MotorMod;

/// <summary>
/// Looping engine with four speed bands crossfaded by speed: idle, cruise low, cruise high, fast. An
/// acceleration sample and throttle blips ride on top, and one-shots play when the engine starts and stops.
/// Driven off synced state rather than local input, so it runs wherever the bike is shown.
/// </summary>
public class EngineAudio : MonoBehaviour
{
    // assigned when the prefab is built
    public AudioClip m_startupShort;
    /// <summary>
    /// Awake copies these clips into their sources, so they need to be set before it runs.
    /// </summary>
    public AudioClip m_startupFull;
    public AudioClip m_idle;
    public AudioClip m_cruiseLow;
    public AudioClip m_cruiseHigh;
    public AudioClip m_cruiseFast;

    public AudioClip m_accel;          // run-up from a standstill
    public AudioClip m_revBlips;
    public AudioClip m_shutoff;

    /// <summary>
    /// The gap between 0.83 and 1.15 is hysteresis, so hovering near idle speed doesn't flip bands.
    /// </summary>
    private const float IdleSpeed = 0.83f;    // below this the engine drops back to idle
    private const float IdleLeave = 1.15f;    // above this it leaves idle
    /// <summary>
    /// Volume change per second: a band fades in from 0 to 1 in 0.2 s and out in about 0.11 s, and
    /// Cut silences a source in 0.1 s.
    /// </summary>
    private const float FadeUp = 5f;
    private const float FadeDown = 9f;
    private const float Cut = 10f;

    private MotorcycleController m_bike;

    private AudioSource m_idleSrc;
    private AudioSource m_lowSrc;
    private AudioSource m_highSrc;
    private AudioSource m_fastSrc;
    private AudioSource m_accelSrc;
    private AudioSource m_blipSrc;
    private AudioSource m_oneShot;

    // the state follows the synced engine state rather than events
    private enum State { Off, Starting, Running, Stopping }
    private State m_state = State.Off;
    private Band m_band = Band.Idle;
    private float m_stateTime;
    /// <summary>
    /// Values from the previous frame, used to detect the throttle being pressed and the bike
    /// slowing.
    /// </summary>
    private float m_lastThrottle;
    private float m_lastSpeed;
    /// <summary>
    /// Seconds since the run-up began; it is cut after 5.
    /// </summary>
    private float m_accelTime;
    private bool m_accelWanted;

    private void Awake()
    {
        m_bike = GetComponent<MotorcycleController>();
        m_idleSrc = MakeSource("idle", m_idle, true);
        m_lowSrc = MakeSource("cruise_low", m_cruiseLow, true);
        m_highSrc = MakeSource("cruise_high", m_cruiseHigh, true);
        m_fastSrc = MakeSource("cruise_fast", m_cruiseFast, true);
        m_accelSrc = MakeSource("accel", m_accel, false);
        m_blipSrc = MakeSource("blips", m_revBlips, false);
        m_oneShot = MakeSource("oneshot", null, false);
    }

    /// <summary>
    /// Linear rolloff gives full volume within 4 m and silence past 70 m. Sources start at zero
    /// volume and are only heard once faded up or played by PlayOnce.
    /// </summary>
    private AudioSource MakeSource(string name, AudioClip clip, bool loop)
    {
        // a silent 3D source on its own child of the bike
        var go = new GameObject("audio_" + name);
        go.transform.SetParent(transform, false);
        var s = go.AddComponent<AudioSource>();
        s.clip = clip;
        s.loop = loop;
        s.playOnAwake = false;
        s.spatialBlend = 1f;
        s.rolloffMode = AudioRolloffMode.Linear;
        s.minDistance = 4f;
        s.maxDistance = 70f;
        s.dopplerLevel = 0.2f;
        s.volume = 0f;

        // the SFX group, so the game's sound settings apply
        AudioMixer mixer = AudioMan.instance != null ? AudioMan.instance.m_masterMixer : null;
        if (mixer != null)
        {
            // The first group matching "SFX" is used; if none is found, the source keeps default
            // output.
            AudioMixerGroup[] sfx = mixer.FindMatchingGroups("SFX");
            if (sfx != null && sfx.Length > 0)
            {
                s.outputAudioMixerGroup = sfx[0];
            }
        }

        return s;
    }

    private void Update()
    {
        if (m_bike == null)
        {
            return;
        }

        float master = MotorModPlugin.EngineVolume.Value;
        bool on = m_bike.EngineOn;
        float speed = m_bike.SyncedSpeed;
        // Reverse speed counts as zero for the band mix.
        float absSpeed = Mathf.Max(0f, speed);
        float throttle = m_bike.SyncedThrottle;
        float dt = Time.deltaTime;
        m_stateTime += dt;

        switch (m_state)
        {
            case State.Off:
                if (on)
                {
                    // Stopping first cuts a shutoff one-shot that is still playing.
                    m_oneShot.Stop();
                    PlayOnce(m_oneShot, StartClip(), master);
                    Enter(State.Starting);
                }

                break;
            case State.Starting:
                if (!on)
                {
                    Shutdown(master);
                    break;
                }

                AudioClip startClip = StartClip();
                // Loops start 0.35 s before the startup clip ends, so the two overlap. With no
                // startup clip they start at once.
                if (startClip == null || m_stateTime >= startClip.length - 0.35f)
                {
                    StartLoops(master);
                    Enter(State.Running);
                }

                break;
            case State.Running:
                if (!on)
                {
                    Shutdown(master);
                    break;
                }

                MixLoops(absSpeed, master, dt);
                UpdateAccel(throttle, speed, absSpeed, master, dt);
                // Consuming the request makes each blip play only once.
                if (m_bike.BlipRequested)
                {
                    // a rev blip, played once when requested
                    m_bike.ConsumeBlip();
                    m_blipSrc.Stop();
                    PlayOnce(m_blipSrc, m_revBlips, master);
                }

                break;
            case State.Stopping:
                // The one-shot source isn't faded, so the shutoff sound plays through while the
                // loops die out.
                FadeAll(dt * Cut);
                if (m_stateTime > 0.25f)
                {
                    StopLoops();
                    Enter(State.Off);
                }

                break;
        }

        // outside Running the acceleration and blip sources still need pulling back down
        if (m_state != State.Running)
        {
            // Clears a run-up still pending from Running, so it can't resume later.
            m_accelWanted = false;
            Fade(m_accelSrc, 0f, dt * Cut);
            Fade(m_blipSrc, 0f, dt * Cut);
        }

        m_lastThrottle = throttle;
        m_lastSpeed = speed;
    }

    private AudioClip StartClip()
    {
        // The full startup is used only when the setting is on and that clip exists.
        return MotorModPlugin.UseFullStartup.Value && m_startupFull ? m_startupFull : m_startupShort;
    }

    private void Enter(State s)
    {
        m_state = s;
        m_stateTime = 0f;
    }

    private void Shutdown(float master)
    {
        m_oneShot.Stop();
        PlayOnce(m_oneShot, m_shutoff, master);
        Enter(State.Stopping);
    }

    private void StartLoops(float master)
    {
        foreach (AudioSource s in new[] { m_idleSrc, m_lowSrc, m_highSrc, m_fastSrc })
        {
            if (s.clip != null && !s.isPlaying)
            {
                s.Play();
            }
        }

        m_band = Band.Idle;
        // Idle jumps straight to full volume instead of fading in, since the loops take over from
        // the startup sound.
        m_idleSrc.volume = master;
    }

    private void StopLoops()
    {
        foreach (AudioSource s in new[] { m_idleSrc, m_lowSrc, m_highSrc, m_fastSrc, m_accelSrc, m_blipSrc })
        {
            s.Stop();
            s.volume = 0f;
        }
    }

    private void FadeAll(float step)
    {
        foreach (AudioSource s in new[] { m_idleSrc, m_lowSrc, m_highSrc, m_fastSrc, m_accelSrc, m_blipSrc })
        {
            s.volume = Mathf.MoveTowards(s.volume, 0f, step);
        }
    }

    private void MixLoops(float speed, float master, float dt)
    {
        float top = Mathf.Max(1f, m_bike.m_definition != null ? m_bike.m_definition.CfgTopSpeed.Value : 16f);

        // without a low cruise sample the high band takes over its range
        bool hasLow = m_cruiseLow != null;
        // With top 16 and a low clip: lowTop 6.08, highTop 10.88, margin 0.64. So Low goes to High
        // above 6.72, High to Low below 5.44, High to Fast above 11.52 and Fast to High below
        // 10.24.
        float lowTop = (hasLow ? 0.38f : 0.55f) * top;
        float highTop = (hasLow ? 0.68f : 0.9f) * top;
        float margin = 0.04f * top;

        // the band changes only past a margin either side of its edge, so it does not flicker
        Band next = m_band;
        // Bands move at most one step per frame, except that any band drops straight to idle. From
        // idle at high speed the bike steps up through the bands over several frames.
        switch (m_band)
        {
            case Band.Idle:
                if (speed > IdleLeave)
                {
                    next = hasLow ? Band.Low : Band.High;
                }

                break;
            case Band.Low:
                if (speed < IdleSpeed)
                {
                    next = Band.Idle;
                }
                else if (speed > lowTop + margin)
                {
                    next = Band.High;
                }

                break;
            case Band.High:
                if (speed < IdleSpeed)
                {
                    next = Band.Idle;
                }
                else if (hasLow && speed < lowTop - margin)
                {
                    next = Band.Low;
                }
                else if (speed > highTop + margin)
                {
                    next = Band.Fast;
                }

                break;
            case Band.Fast:
                if (speed < IdleSpeed)
                {
                    next = Band.Idle;
                }
                else if (speed < highTop - margin)
                {
                    next = Band.High;
                }

                break;
        }

        if (!hasLow && next == Band.Low)
        {
            next = Band.High;
        }

        m_band = next;

        // each band's pitch rises across its own speed range
        float blend = hasLow ? Mathf.InverseLerp(IdleSpeed, lowTop, speed) : 0f;
        Set(m_idleSrc, m_band == Band.Idle ? master : 0f, 1f, dt);
        if (hasLow)
        {
            Set(m_lowSrc, m_band == Band.Low ? master : 0f, Mathf.Lerp(0.92f, 1.12f, blend), dt);
        }

        Set(m_highSrc, m_band == Band.High ? master : 0f, Mathf.Lerp(0.9f, 1.15f, Mathf.InverseLerp(hasLow ? lowTop : IdleSpeed, highTop, speed)), dt);
        // The fast band keeps raising pitch up to 1.2 at 120% of top speed.
        Set(m_fastSrc, m_band == Band.Fast ? master : 0f, Mathf.Lerp(0.95f, 1.2f, Mathf.InverseLerp(highTop, top * 1.2f, speed)), dt);
    }

    /// <summary>
    /// The run-up starts when the throttle crosses 0.5 this frame, the bike is not reversing faster
    /// than 0.5, and speed is under 6. It restarts from silence.
    /// </summary>
    private void UpdateAccel(float throttle, float signedSpeed, float speed, float master, float dt)
    {
        // the run-up starts when the throttle comes on near a standstill, faded in from silence
        if (m_accel != null && throttle > 0.5f && m_lastThrottle <= 0.5f && signedSpeed > -0.5f && speed < 6f)
        {
            m_accelSrc.Stop();
            m_accelSrc.clip = m_accel;
            m_accelSrc.volume = 0f;
            m_accelSrc.Play();
            m_accelWanted = true;
            m_accelTime = 0f;
        }

        m_accelTime += dt;

        // throttle off, slowing down, reaching the fast band or the sample ending cuts it
        bool slowing = signedSpeed < m_lastSpeed - 0.05f;
        // Any one of these ends the run-up. The source then fades out at Cut rate rather than
        // stopping outright.
        if (m_accelWanted && (throttle <= 0.5f || slowing || m_band == Band.Fast || !m_accelSrc.isPlaying || m_accelTime > 5f))
        {
            m_accelWanted = false;
        }

        Fade(m_accelSrc, m_accelWanted ? master * 0.9f : 0f, dt * Cut);

        // Stopped only once it has faded to zero.
        if (!m_accelWanted && m_accelSrc.volume <= 0f && m_accelSrc.isPlaying)
        {
            m_accelSrc.Stop();
        }

        if (m_blipSrc.isPlaying && m_blipSrc.volume <= 0f)
        {
            m_blipSrc.Stop();
        }
    }

    /// <summary>
    /// Volume falls at FadeDown and rises at FadeUp, so an outgoing band drops faster than the new
    /// one comes in. Pitch moves 4 per second.
    /// </summary>
    private static void Set(AudioSource s, float vol, float pitch, float dt)
    {
        Fade(s, vol, dt * (vol < s.volume ? FadeDown : FadeUp));
        s.pitch = Mathf.MoveTowards(s.pitch, pitch, dt * 4f);
    }

    private static void Fade(AudioSource s, float vol, float step)
    {
        s.volume = Mathf.MoveTowards(s.volume, vol, step);
    }

    private static void PlayOnce(AudioSource s, AudioClip clip, float vol)
    {
        // A missing clip leaves the source as it was.
        if (clip == null)
        {
            return;
        }

        s.clip = clip;
        s.volume = vol;
        s.Play();
    }

    // for the status page: which sources are actually audible
    public string Audible()
    {
        string Part(string n, AudioSource s)
        {
            return s != null && s.isPlaying && s.volume > 0.02f ? $"{n}:{s.volume:0.00} " : "";
        }

        return $"{m_state} {Part("idle", m_idleSrc)}{Part("low", m_lowSrc)}{Part("high", m_highSrc)}{Part("fast", m_fastSrc)}{Part("accel", m_accelSrc)}{Part("blip", m_blipSrc)}{Part("once", m_oneShot)}".Trim();
    }

    private enum Band { Idle, Low, High, Fast }
}
