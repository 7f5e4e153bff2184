using System.Runtime.InteropServices;

namespace Zalnolin.Terminal.App.Services;

public enum SoundKind { Done, Refused, Unknown, Alert }

/// <summary>
/// The terminal announces order outcomes and alerts with short tones. The player
/// is an interface so everything that should not make sound in tests can have a
/// silent one.
/// </summary>
public interface ISoundPlayer
{
    void Play(SoundKind kind);
}

public sealed class SilentSoundPlayer : ISoundPlayer
{
    public void Play(SoundKind kind) { }
}

/// <summary>
/// Plays from memory, so there is no file beside the app to lose. Windows is the
/// platform a terminal runs on in practice; elsewhere the call does nothing
/// rather than failing.
/// </summary>
public sealed class WindowsSoundPlayer : ISoundPlayer
{
    private const uint SndAsync = 0x0001;
    private const uint SndNoDefault = 0x0002;
    private const uint SndMemory = 0x0004;

    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    private static extern bool PlaySound(byte[] sound, nint module, uint flags);

    // Built once: a scalping alarm that allocates a wave on every tick would be
    // spending the terminal's whole point on garbage collection.
    private static readonly Dictionary<SoundKind, byte[]> Waves = new()
    {
        [SoundKind.Done] = Pinned(Tones.Wave((880, 70), (0, 25), (1320, 90))),         // an order landed — ascending
        [SoundKind.Refused] = Pinned(Tones.Wave((330, 110), (0, 50), (262, 160))),     // a rejection — falling, flatter
        [SoundKind.Unknown] = Pinned(Tones.Wave((660, 160))),                          // nothing came back
        [SoundKind.Alert] = Pinned(Tones.Wave((1046, 90), (0, 60), (1046, 90), (0, 60), (1046, 140))),
    };

    // SND_ASYNC goes on reading the wave after PlaySound returns, so each wave lives on the
    // pinned heap, where the garbage collector never moves it.
    private static byte[] Pinned(byte[] wave)
    {
        var pinned = GC.AllocateArray<byte>(wave.Length, pinned: true);
        wave.CopyTo(pinned, 0);
        return pinned;
    }

    public void Play(SoundKind kind)
    {
        // On other platforms nothing is played and nothing is thrown.
        if (!OperatingSystem.IsWindows()) return;
        // SND_ASYNC returns at once. SND_NODEFAULT keeps the system default sound from playing
        // when the wave fails. SND_MEMORY treats the argument as the wave bytes rather than a file
        // name. Waves[kind] throws for any kind missing from the table.
        try { PlaySound(Waves[kind], 0, SndAsync | SndNoDefault | SndMemory); }
        catch (DllNotFoundException) { }            // winmm missing: run silent
        catch (EntryPointNotFoundException) { }
    }
}

/// <summary>Picks the player this platform has.</summary>
public static class SoundKit
{
    public static ISoundPlayer Best() =>
        OperatingSystem.IsWindows() ? new WindowsSoundPlayer() : new SilentSoundPlayer();
}

public static class Tones
{
    public const int Rate = 22050;

    /// <summary>A PCM wave from (frequency, milliseconds) steps, 0 Hz being silence.</summary>
    public static byte[] Wave(params (int Hz, int Ms)[] steps)
    {
        var samples = new List<short>();
        foreach (var (hz, ms) in steps)
        {
            // Samples per step. For example, 70 ms at 22050 Hz gives 1543, because integer
            // division truncates.
            var n = Rate * ms / 1000;
            // A few milliseconds of ramp soften the edges, so a tone does not
            // put a click at its start and end.
            var ramp = Math.Min(n / 4, Rate / 167);
            for (var i = 0; i < n; i++)
            {
                // Gain rises from 0 to 1 over the ramp at both ends. Math.Max guards against a
                // zero ramp on steps shorter than 4 samples.
                var envelope = Math.Min(1.0, (double)Math.Min(i, n - 1 - i) / Math.Max(1, ramp));
                // A peak of 9000 keeps the tones well below the 16-bit limit of 32767.
                var v = hz == 0 ? 0 : Math.Sin(2 * Math.PI * hz * i / Rate) * envelope * 9000;
                samples.Add((short)v);
            }
        }

        using var stream = new MemoryStream();
        using var w = new BinaryWriter(stream);
        // Data size in bytes is two bytes per 16-bit mono sample.
        var data = samples.Count * 2;
        // The RIFF size is the 36-byte header remainder plus the data.
        w.Write("RIFF"u8); w.Write(36 + data); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        // Byte rate is Rate × 2, and block align is 2, for mono 16-bit PCM.
        w.Write(Rate); w.Write(Rate * 2); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(data);
        foreach (var s in samples) w.Write(s);
        w.Flush();
        return stream.ToArray();
    }
}
