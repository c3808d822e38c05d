// Stand-in for the ALBELOR.AV library's coders (the maker's own audio/video library, served nowhere):
// AVEncoder and AVDecoder hand the real work to Debian's ffmpeg program (package ffmpeg), through
// temporary files, as the mp4 muxer needs a seekable output. Audio only.
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.AV
{
  public enum StreamFlags
  {
    Audio
  }

  // decoded samples in native memory, freed on dispose
  public class AVSamples : IDisposable
  {
    public IntPtr Samples;
    public long LengthInUnits;
    public int ChannelsPerSample;
    public int BytesPerSample;

    public void Dispose()
    {
      Marshal.FreeHGlobal(Samples);
      Samples = IntPtr.Zero;
    }
  }

  // encodes raw samples into a container, written to the IOManager's stream on Flush
  public unsafe class AVEncoder : IDisposable
  {
    private readonly string Arguments;
    private readonly int BytesPerUnit;
    private readonly IOManager IO;
    private readonly AVMemoryStream Raw = new AVMemoryStream();

    public AVEncoder(string format, string codec, AVSampleFormat sampleFormat, int sampleRate, AVChannelLayout* channelLayout, IOManager io)
    {
      int channels = channelLayout->nb_channels;
      BytesPerUnit = channels * FFmpegProgram.BytesPerSample(sampleFormat);
      Arguments = $"-f {FFmpegProgram.RawFormat(sampleFormat)} -ar {sampleRate} -ac {channels} -i {{0}} -c:a {codec} -f {format} {{1}}";
      IO = io;
    }

    public void Write(byte* samples, long lengthInUnits)
    {
      Raw.Write(samples, (int)lengthInUnits * BytesPerUnit);
    }

    public void Flush()
    {
      var encoded = FFmpegProgram.Run(Raw.GetBytes(), Arguments);
      IO.Open().Write(encoded, 0, encoded.Length);
    }

    public void Dispose()
    {
      Raw.Dispose();
    }
  }

  // decodes the IOManager's stream to the sample format, rate (0 keeps the source's) and channel layout asked
  public unsafe class AVDecoder : IDisposable
  {
    public enum Flags
    {
      None
    }

    private const int UnitsPerRead = 1024; // one AAC frame
    private readonly byte[] Decoded;
    private readonly int Channels;
    private readonly int BytesPerSample;
    private int Position;

    // url, format, the video arguments and codec are not used by this stand-in: it reads io, audio only
    public AVDecoder(string url, string format, StreamFlags streams, Flags flags, AVPixelFormat pixelFormat, Size frameSize, AVSampleFormat sampleFormat, int sampleRate, AVChannelLayout* channelLayout, string codec, IOManager io)
    {
      Channels = channelLayout->nb_channels;
      BytesPerSample = FFmpegProgram.BytesPerSample(sampleFormat);
      var rate = sampleRate > 0 ? $"-ar {sampleRate}" : "";
      using (var input = new MemoryStream())
      {
        io.Open().CopyTo(input);
        Decoded = FFmpegProgram.Run(input.ToArray(), $"-i {{0}} -f {FFmpegProgram.RawFormat(sampleFormat)} -ac {Channels} {rate} {{1}}");
      }
    }

    // the next samples, null at the end
    public IDisposable ReadAndDecode()
    {
      int count = Math.Min(UnitsPerRead * Channels * BytesPerSample, Decoded.Length - Position);
      if (count <= 0)
        return null;

      var samples = new AVSamples { Samples = Marshal.AllocHGlobal(count), LengthInUnits = count / (Channels * BytesPerSample), ChannelsPerSample = Channels, BytesPerSample = BytesPerSample };
      Marshal.Copy(Decoded, Position, samples.Samples, count);
      Position += count;
      return samples;
    }

    public void Dispose()
    {
    }
  }

  internal static class FFmpegProgram
  {
    public static string RawFormat(AVSampleFormat sampleFormat)
    {
      switch (sampleFormat)
      {
        case AVSampleFormat.AV_SAMPLE_FMT_S16:
          return "s16le";
        case AVSampleFormat.AV_SAMPLE_FMT_FLT:
          return "f32le";
      }
      throw new NotSupportedException("sample format " + sampleFormat);
    }

    public static int BytesPerSample(AVSampleFormat sampleFormat)
    {
      return sampleFormat == AVSampleFormat.AV_SAMPLE_FMT_S16 ? sizeof(short) : sizeof(float);
    }

    // runs ffmpeg with arguments naming its input file {0} and output file {1}, gives back the output
    public static byte[] Run(byte[] input, string arguments)
    {
      var inputPath = Path.GetTempFileName();
      var outputPath = inputPath + ".out";
      try
      {
        File.WriteAllBytes(inputPath, input);
        var start = new ProcessStartInfo("ffmpeg", "-v error -nostdin -y " + string.Format(arguments, $"\"{inputPath}\"", $"\"{outputPath}\""))
        {
          RedirectStandardError = true
        };
        using (var process = Process.Start(start))
        {
          var errors = process.StandardError.ReadToEnd();
          process.WaitForExit();
          if (process.ExitCode != 0)
            throw new InvalidOperationException("ffmpeg failed: " + errors);
        }
        return File.ReadAllBytes(outputPath);
      }
      finally
      {
        File.Delete(inputPath);
        File.Delete(outputPath);
      }
    }
  }
}
