/*
 * Synthesizes a short mono 16-bit PCM WAV clip once in memory and plays it through one shared
 * SoundPlayer, counting each play request.
 */
using System;
using System.IO;
using System.Media;

namespace Bravivia.Desktop;

static class TrashSound
{
  static readonly MemoryStream Source = new(Create());
  static readonly SoundPlayer Player = new(Source);
  internal static int RequestCount { get; private set; }

  internal static byte[] Create()
  {
    using var stream = new MemoryStream();
    using var writer = new BinaryWriter(stream);
    // The clip has 22050 * 7 / 25 = 6174 samples, about 0.28 seconds.
    const int sampleRate = 22050, count = sampleRate * 7 / 25;
    writer.Write("RIFF"u8);
    // RIFF size is 36 header bytes plus 2 bytes per sample: 36 + 12348 = 12384.
    writer.Write(36 + count * 2);
    writer.Write("WAVEfmt "u8);
    writer.Write(16);
    writer.Write((short)1);
    writer.Write((short)1);
    writer.Write(sampleRate);
    writer.Write(sampleRate * 2);
    writer.Write((short)2);
    writer.Write((short)16);
    writer.Write("data"u8);
    writer.Write(count * 2);
    // A fixed seed makes every run produce identical audio.
    var random = new Random(731);
    var scrape = 0.0;
    for(var i = 0; i < count; i++) {
      var time = i / (double)sampleRate;
      // Smooths white noise with a one-pole low-pass filter.
      scrape = scrape * .62 + (random.NextDouble() * 2 - 1) * .38;
      var scrapeWave = scrape * Math.Sin(Math.PI * Math.Min(1, time / .18)) * Math.Exp(-time * 13);
      var metalTime = time - .09;
      // A 145 Hz tone starts at 0.09 seconds with a sharp attack and quick decay.
      var metalWave = metalTime < 0 ? 0 : Math.Sin(2 * Math.PI * 145 * metalTime) * Math.Exp(-metalTime * 35) * (1 - Math.Exp(-metalTime * 600));
      // Clamping keeps the short cast from overflowing.
      var sample = Math.Clamp(.7 * scrapeWave + .28 * metalWave, -.9, .9);
      writer.Write((short)(sample * short.MaxValue));
    }
    return stream.ToArray();
  }

  public static void Play()
  {
    // Counted before the smoke check so requests are visible without audio.
    RequestCount++;
    if(App.IsSmoke)
      return;
    try {
      if(!Player.IsLoadCompleted)
        Player.Load();
      Player.Play();
    } catch(Exception ex) when(ex is InvalidOperationException or System.ComponentModel.Win32Exception or IOException) {
      App.Log(ex);
    }
  }
}
