/*
 * Writes a 440 Hz stereo sine at 48 kHz and gain 0.2 to a WAV file in a temp-folder cache and
 * returns its path, reusing any file already written for the same length.
 */
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AVCue.Media.Audio;

public static class SampleToneWriter
{
    public static string EnsureDemoTone(TimeSpan? duration = null)
    {
        var cacheDirectory = Path.Combine(Path.GetTempPath(), "AVCue");
        Directory.CreateDirectory(cacheDirectory);
        var length = duration ?? TimeSpan.FromSeconds(4);
        // The name rounds to whole seconds, so 4.4s maps to the 4s file and reuses it if present.
        var path = Path.Combine(cacheDirectory, $"demo-tone-{length.TotalSeconds:0}s.wav");
        if (File.Exists(path))
        {
            return path;
        }

        var generator = new SignalGenerator(48_000, 2)
        {
            Type = SignalGeneratorType.Sin,
            Frequency = 440,
            Gain = 0.2
        }.Take(length);

        WaveFileWriter.CreateWaveFile(path, generator.ToWaveProvider());
        return path;
    }
}
