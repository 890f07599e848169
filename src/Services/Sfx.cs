/*
 * Plays short cue sounds that are synthesized the first time each cue is used and then cached as
 * loaded SoundPlayer instances. Score maps a cue to notes, Render turns them into 16-bit mono PCM
 * at 44.1 kHz with a smooth fade at each note's edges, and Wav wraps that in a WAV header for the
 * player. Playback is skipped when the Sounds setting is off, and failures are only logged.
 */
using System.IO;
using System.Media;

namespace LightVoice.Services;

/// <summary>
/// Short interface sounds, synthesized at runtime.
/// </summary>
public static class Sfx
{
    private static readonly Dictionary<Cue, SoundPlayer> Players = new();
    private static readonly object Lock = new();
    private const int SampleRate = 44100;
    private const double Level = 0.22;

    public static void Play(Cue cue)
    {
        if (!Settings.Current.Sounds) return;
        try
        {
            SoundPlayer player;
            // Rendering and caching run under the lock so two threads cannot build the same cue
            // twice; Play itself runs outside it.
            lock (Lock)
            {
                if (!Players.TryGetValue(cue, out player!))
                {
                    player = new SoundPlayer(new MemoryStream(Render(cue)));
                    player.Load();
                    Players[cue] = player;
                }
            }
            player.Play();
        }
        catch (Exception ex) { Log.Warn($"Sound {cue}: {ex.Message}"); }
    }

    /// <summary>Tone sequence per cue: frequencies in Hz, durations in ms.</summary>
    private static Note[] Score(Cue cue) => cue switch
    {
        Cue.JoinVoice   => [new(587.33, 80), new(880.00, 130)],
        Cue.LeaveVoice  => [new(880.00, 80), new(587.33, 130)],
        Cue.MuteOn      => [new(440.00, 95)],
        Cue.MuteOff     => [new(659.25, 95)],
        Cue.DeafenOn    => [new(329.63, 115)],
        Cue.DeafenOff   => [new(523.25, 115)],
        Cue.PeerJoin    => [new(783.99, 65, 0.55)],
        Cue.PeerLeave   => [new(523.25, 65, 0.55)],
        _               => [new(660.00, 80)],
    };

    private readonly record struct Note(double Hz, int Ms, double Gain = 1.0);

    private static byte[] Render(Cue cue)
    {
        var notes = Score(cue);
        // Uses the same integer formula as the loop, so the buffer fits exactly; JoinVoice needs
        // 3528 + 5733 = 9261 samples.
        int totalSamples = notes.Sum(n => n.Ms * SampleRate / 1000);
        var pcm = new short[totalSamples];
        int idx = 0;

        foreach (var note in notes)
        {
            int n = note.Ms * SampleRate / 1000;
            // At most 12 ms (529 samples) and never more than a quarter of the note; an 80 ms note
            // of 3528 samples gets 529.
            int fade = Math.Min(n / 4, SampleRate * 12 / 1000);   // attack/release envelope
            for (int i = 0; i < n; i++)
            {
                double t = i / (double)SampleRate;
                // sine + a soft third harmonic for a less "test tone" sound
                double s = (Math.Sin(2 * Math.PI * note.Hz * t) +
                            0.16 * Math.Sin(2 * Math.PI * note.Hz * 3 * t)) / 1.16;
                double env = 1.0;
                if (fade > 0)
                {
                    // Raised-cosine ramp from 0 up to 1 over the first fade samples, mirrored down
                    // to 0 over the last ones, so each note starts and ends at silence.
                    if (i < fade) env = 0.5 - 0.5 * Math.Cos(Math.PI * i / fade);
                    else if (i >= n - fade) env = 0.5 - 0.5 * Math.Cos(Math.PI * (n - 1 - i) / fade);
                }
                // Dividing by 1.16 above keeps the waveform within ±1, so with Level 0.22 and Gain
                // 0.55 the peak is about 0.12 of full scale.
                double v = s * env * Level * note.Gain;
                pcm[idx + i] = (short)(Math.Clamp(v, -1.0, 1.0) * short.MaxValue);
            }
            // Notes are laid end to end with no gap between them.
            idx += n;
        }
        return Wav(pcm);
    }

    private static byte[] Wav(short[] samples)
    {
        int dataBytes = samples.Length * 2;
        using var ms = new MemoryStream(44 + dataBytes);
        using var w = new BinaryWriter(ms);
        // A 44-byte header; the RIFF size counts everything after its own 8 bytes, so 9261 samples
        // give 18522 data bytes and a RIFF size of 18558.
        w.Write("RIFF"u8.ToArray()); w.Write(36 + dataBytes);
        w.Write("WAVE"u8.ToArray()); w.Write("fmt "u8.ToArray()); w.Write(16);
        w.Write((short)1);                       // PCM
        w.Write((short)1);                       // mono
        w.Write(SampleRate);
        w.Write(SampleRate * 1 * 2);             // byte rate
        w.Write((short)2);                       // block align
        w.Write((short)16);                      // bits
        w.Write("data"u8.ToArray()); w.Write(dataBytes);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return ms.ToArray();
    }
}

public enum Cue { JoinVoice, LeaveVoice, MuteOn, MuteOff, DeafenOn, DeafenOff, PeerJoin, PeerLeave }
