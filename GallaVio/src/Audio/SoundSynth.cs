/*
 * Builds each game sound from math at startup and plays it through Raylib's audio device. The
 * constructor opens the device. Only if the device reports ready does it render each SoundEvent
 * with a Synth* generator, encode the samples as an in-memory 16-bit mono WAV, and load the result
 * as a cached Raylib Sound. Play looks up the cache, sets pitch and volume, and starts the sound.
 * Dispose unloads the cached sounds and closes the device. If the device never became ready, the
 * cache stays empty and Play and Dispose return at once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Audio;

public sealed class SoundSynth : IDisposable
{
    /// <summary>
    /// Shared by every generator (t = i / SampleRate) and by the WAV header, so durations in
    /// seconds stay consistent; for example, 0.16 s is 7056 samples.
    /// </summary>
    private const int SampleRate = 44100;
    /// <summary>
    /// False when the device failed to open or threw during setup; Play and Dispose check it before
    /// making any Raylib audio call.
    /// </summary>
    private bool _audioReady;
    private readonly Dictionary<SoundEvent, Sound> _sounds = new();
    /// <summary>
    /// Used only for per-play pitch jitter; each generator seeds its own Random, so a sound's noise
    /// is identical on every launch.
    /// </summary>
    private readonly Random _rng = new();
    public bool Muted { get; set; }

    public SoundSynth()
    {
        // Any exception from device setup leaves the synth silent instead of propagating.
        try
        {
            Raylib.InitAudioDevice();
            _audioReady = Raylib.IsAudioDeviceReady();
        }
        catch
        {
            _audioReady = false;
        }
        if (!_audioReady) return;

        _sounds[SoundEvent.Bump] = CreateSound(SynthBump());
        _sounds[SoundEvent.Set] = CreateSound(SynthSet());
        _sounds[SoundEvent.Spike] = CreateSound(SynthSpike(perfect: false));
        _sounds[SoundEvent.PerfectSpike] = CreateSound(SynthSpike(perfect: true));
        _sounds[SoundEvent.Block] = CreateSound(SynthBlock());
        _sounds[SoundEvent.Dive] = CreateSound(SynthDive());
        _sounds[SoundEvent.NetHit] = CreateSound(SynthNetHit());
        _sounds[SoundEvent.Bounce] = CreateSound(SynthBounce());
        _sounds[SoundEvent.Whistle] = CreateSound(SynthWhistle());
        // The arguments are note frequencies, the delay between note starts in seconds, and each
        // note's length; the win notes rise and the loss notes fall.
        _sounds[SoundEvent.PointWin] = CreateSound(SynthChord([523.25f, 659.25f, 783.99f, 1046.5f], 0.055f, 0.34f));
        _sounds[SoundEvent.PointLose] = CreateSound(SynthChord([392f, 329.63f, 261.63f], 0.075f, 0.28f));
        _sounds[SoundEvent.MatchWin] = CreateSound(SynthChord([523.25f, 659.25f, 783.99f, 1046.5f, 1318.51f], 0.07f, 0.55f));
        _sounds[SoundEvent.UiClick] = CreateSound(SynthClick(620f, 0.045f));
        _sounds[SoundEvent.UiHover] = CreateSound(SynthClick(460f, 0.025f));
    }

    public void Play(SoundEvent evt, float volume = 1f)
    {
        if (!_audioReady || Muted) return;
        if (!_sounds.TryGetValue(evt, out Sound s)) return;
        // Whistle, PointWin, PointLose and MatchWin play at fixed pitch, which depends on
        // SoundEvent's declared order; every other sound gets a random pitch in [0.94, 1.06).
        float pitch = evt is >= SoundEvent.Whistle and <= SoundEvent.MatchWin
            ? 1f
            : 0.94f + (float)_rng.NextDouble() * 0.12f;
        Raylib.SetSoundPitch(s, pitch);
        // The requested volume is scaled by 0.65 and then clamped to [0.05, 1], so 1.0 gives 0.65
        // and 0.02 gives 0.05.
        Raylib.SetSoundVolume(s, MathUtil.Clamp(volume * 0.65f, 0.05f, 1f));
        Raylib.PlaySound(s);
    }

    public void Dispose()
    {
        // Setting _audioReady false at the end makes a second Dispose a no-op and causes later
        // Play calls to be ignored.
        if (!_audioReady) return;
        foreach (Sound s in _sounds.Values) Raylib.UnloadSound(s);
        _sounds.Clear();
        Raylib.CloseAudioDevice();
        _audioReady = false;
    }

    private static Sound CreateSound(float[] samples)
    {
        byte[] wav = EncodeWav16(samples);
        // The intermediate Wave is released once the Sound has been created from it.
        Wave w = Raylib.LoadWaveFromMemory(".wav", wav);
        Sound s = Raylib.LoadSoundFromWave(w);
        Raylib.UnloadWave(w);
        return s;
    }

    private static float[] SynthBump()
    {
        int dur = (int)(SampleRate * 0.16f);
        float[] buf = new float[dur];
        // A fixed seed makes the noise burst the same on every run.
        Random rng = new(11);
        float phase = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * 24f);
            // Pitch glides from 165 Hz toward 80 Hz (165 - 85) with a time constant of 1/32 s.
            float f = 165f - 85f * (1f - MathF.Exp(-t * 32f));
            // Adding frequency to phase each sample makes f the actual instantaneous pitch;
            // sin(2*pi*f*t) with a changing f would not.
            phase += 2f * MathF.PI * f / SampleRate;
            float body = MathF.Sin(phase) * 0.72f + MathF.Sin(phase * 2.02f) * 0.15f;
            float noise = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 70f) * 0.35f;
            buf[i] = (body + noise) * env;
        }
        return buf;
    }

    private static float[] SynthSet()
    {
        int dur = (int)(SampleRate * 0.11f);
        float[] buf = new float[dur];
        Random rng = new(22);
        float phase = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * 38f);
            // Glides from 310 Hz toward 200 Hz, faster and higher than the bump.
            float f = 310f - 110f * (1f - MathF.Exp(-t * 45f));
            phase += 2f * MathF.PI * f / SampleRate;
            float tone = MathF.Sin(phase) * 0.6f;
            float noise = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 110f) * 0.25f;
            buf[i] = (tone + noise) * env;
        }
        return buf;
    }

    private static float[] SynthSpike(bool perfect)
    {
        // A perfect spike lasts 0.32 s (14112 samples) instead of 0.22 s (9702 samples) and also
        // decays more slowly.
        int dur = (int)(SampleRate * (perfect ? 0.32f : 0.22f));
        float[] buf = new float[dur];
        Random rng = new(perfect ? 33 : 34);
        float phase = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * (perfect ? 14f : 19f));
            // Frequency falls from 277 Hz (225 + 52), or 242 Hz for a normal spike, toward a 52 Hz
            // floor.
            float f = (perfect ? 225f : 190f) * MathF.Exp(-t * 18f) + 52f;
            phase += 2f * MathF.PI * f / SampleRate;
            // Tanh soft-clips the overdriven sine into a rounder, squarer thud.
            float thud = MathF.Tanh(MathF.Sin(phase) * 2.1f) * 0.78f;
            float crack = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 65f) * 0.65f;
            // Only a perfect spike adds this 880/1320 Hz ring; its pitch is fixed, so it uses t
            // directly.
            float ring = perfect
                ? (MathF.Sin(2f * MathF.PI * 880f * t) * 0.18f + MathF.Sin(2f * MathF.PI * 1320f * t) * 0.12f) * MathF.Exp(-t * 10f)
                : 0f;
            // Thud, crack and ring can sum to about 1.73, so the sample is clamped to ±0.95.
            buf[i] = MathUtil.Clamp((thud + crack) * env + ring, -0.95f, 0.95f);
        }
        return buf;
    }

    private static float[] SynthBlock()
    {
        int dur = (int)(SampleRate * 0.2f);
        float[] buf = new float[dur];
        Random rng = new(44);
        float phase = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * 20f);
            // Frequency drops from 195 Hz toward a 60 Hz floor.
            float f = 135f * MathF.Exp(-t * 14f) + 60f;
            phase += 2f * MathF.PI * f / SampleRate;
            float body = MathF.Tanh(MathF.Sin(phase) * 1.8f) * 0.8f;
            float snap = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 50f) * 0.45f;
            buf[i] = (body + snap) * env;
        }
        return buf;
    }

    private static float[] SynthDive()
    {
        int dur = (int)(SampleRate * 0.24f);
        float[] buf = new float[dur];
        Random rng = new(55);
        // n low-passes white noise with a one-pole filter (coefficient 0.16), softening it into a
        // scuff.
        float n = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            // A quarter-sine fade-in over the first 30 ms avoids a click before the exponential
            // decay begins.
            float env = MathF.Sin(MathF.Min(1f, t / 0.03f) * MathF.PI * 0.5f) * MathF.Exp(-t * 11f);
            float noise = (float)rng.NextDouble() * 2f - 1f;
            n += (noise - n) * 0.16f;
            // The instantaneous frequency is 140 - 400t Hz, so it falls from 140 Hz to 44 Hz by
            // 0.24 s.
            float thump = MathF.Sin(2f * MathF.PI * (140f - t * 200f) * t) * MathF.Exp(-t * 25f) * 0.5f;
            buf[i] = (n * 0.9f + thump) * env;
        }
        return buf;
    }

    private static float[] SynthNetHit()
    {
        int dur = (int)(SampleRate * 0.18f);
        float[] buf = new float[dur];
        Random rng = new(66);
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * 22f);
            // Both partials have a fixed pitch (108 and 247 Hz), so no phase accumulator is
            // needed.
            float tone = MathF.Sin(2f * MathF.PI * 108f * t) * 0.45f + MathF.Sin(2f * MathF.PI * 247f * t) * 0.28f;
            float noise = ((float)rng.NextDouble() * 2f - 1f) * MathF.Exp(-t * 36f) * 0.35f;
            buf[i] = (tone + noise) * env;
        }
        return buf;
    }

    private static float[] SynthBounce()
    {
        int dur = (int)(SampleRate * 0.14f);
        float[] buf = new float[dur];
        float phase = 0f;
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            float env = MathF.Exp(-t * 28f);
            // A pure sine falling from 153 Hz toward 48 Hz; there is no noise term, so no Random
            // is created.
            float f = 105f * MathF.Exp(-t * 16f) + 48f;
            phase += 2f * MathF.PI * f / SampleRate;
            buf[i] = MathF.Sin(phase) * 0.72f * env;
        }
        return buf;
    }

    private static float[] SynthWhistle()
    {
        int dur = (int)(SampleRate * 0.36f);
        float[] buf = new float[dur];
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            // A 25 ms linear attack, plus a 60 ms linear release that reaches zero exactly at the
            // 0.36 s end.
            float attack = MathUtil.Clamp(t / 0.025f, 0f, 1f);
            float release = MathUtil.Clamp((0.36f - t) / 0.06f, 0f, 1f);
            // Amplitude and pitch both wobble at 36 Hz: gain between 0.44 and 1, pitch within 2780
            // ± 95 Hz.
            float trill = 0.72f + 0.28f * MathF.Sin(2f * MathF.PI * 36f * t);
            float f = 2780f + 95f * MathF.Sin(2f * MathF.PI * 36f * t);
            // A second partial detuned by 0.8% beats against the first.
            float s = MathF.Sin(2f * MathF.PI * f * t) * 0.32f + MathF.Sin(2f * MathF.PI * (f * 1.008f) * t) * 0.16f;
            buf[i] = s * attack * release * trill;
        }
        return buf;
    }

    private static float[] SynthChord(float[] freqs, float stagger, float noteLen)
    {
        // Length is the last note's start plus its length plus a 50 ms tail; for PointWin that is
        // 3*0.055 + 0.34 + 0.05 = 0.555 s, about 24475 samples.
        float total = (freqs.Length - 1) * stagger + noteLen + 0.05f;
        int dur = (int)(SampleRate * total);
        float[] buf = new float[dur];
        for (int n = 0; n < freqs.Length; n++)
        {
            float start = n * stagger;
            float f = freqs[n];
            for (int i = 0; i < dur; i++)
            {
                float t = i / (float)SampleRate - start;
                // Samples outside this note's window are skipped, so overlapping notes are summed
                // into the same samples.
                if (t < 0f || t > noteLen) continue;
                // A 12 ms attack then exponential decay; each note peaks near 0.29, so stacked
                // notes can exceed the limit before the final clamp.
                float env = MathUtil.Clamp(t / 0.012f, 0f, 1f) * MathF.Exp(-t * 6.5f);
                buf[i] += (MathF.Sin(2f * MathF.PI * f * t) * 0.22f
                    + MathF.Sin(2f * MathF.PI * f * 2f * t) * 0.07f) * env;
            }
        }
        // Clamps the summed mix to ±0.9.
        for (int i = 0; i < dur; i++) buf[i] = MathUtil.Clamp(buf[i], -0.9f, 0.9f);
        return buf;
    }

    private static float[] SynthClick(float freq, float duration)
    {
        int dur = (int)(SampleRate * duration);
        float[] buf = new float[dur];
        for (int i = 0; i < dur; i++)
        {
            float t = i / (float)SampleRate;
            // A fast decay (rate 75 per second) makes a short tick; the hover click is lower and
            // shorter than the click.
            float env = MathF.Exp(-t * 75f);
            buf[i] = MathF.Sin(2f * MathF.PI * freq * t) * 0.35f * env;
        }
        return buf;
    }

    private static byte[] EncodeWav16(float[] samples)
    {
        // Each mono 16-bit sample takes two bytes.
        int dataSize = samples.Length * 2;
        using MemoryStream ms = new(44 + dataSize);
        using BinaryWriter bw = new(ms);
        bw.Write("RIFF"u8.ToArray());
        // The RIFF size excludes the first 8 bytes: it counts the remaining 36 header bytes plus
        // the data; BinaryWriter writes the little-endian values that WAV expects.
        bw.Write(36 + dataSize);
        bw.Write("WAVE"u8.ToArray());
        bw.Write("fmt "u8.ToArray());
        // The fmt chunk is 16 bytes: PCM format 1, then one channel.
        bw.Write(16);
        bw.Write((short)1);
        bw.Write((short)1);
        bw.Write(SampleRate);
        // Byte rate is SampleRate * 2 for mono 16-bit; block align is 2 and bit depth is 16.
        bw.Write(SampleRate * 2);
        bw.Write((short)2);
        bw.Write((short)16);
        bw.Write("data"u8.ToArray());
        bw.Write(dataSize);
        for (int i = 0; i < samples.Length; i++)
        {
            // Scaling by 32760 maps ±1.0 to ±32760, and the cast truncates toward zero.
            short v = (short)(MathUtil.Clamp(samples[i], -1f, 1f) * 32760f);
            bw.Write(v);
        }
        return ms.ToArray();
    }
}
