/*
 * Encodes interleaved float samples as AAC in an mp4 container held in memory. The encoder writes
 * through an IOManager bound to the memory stream, and it is flushed before the stream's bytes are
 * returned.
 */
using ALBELOR.AV;

namespace ALBELOR.Sound
{
  public partial class SoundClip
  {
    public static unsafe byte[] CompressAAC(float[] samples, int sampleRate, int channels)
    {
      using (var writeStream = new AVMemoryStream())
      {
        var channelLayout = new FFmpeg.AutoGen.Abstractions.AVChannelLayout();
        FFmpeg.AutoGen.Abstractions.ffmpeg.av_channel_layout_default(&channelLayout, channels);

        using (var io = new IOManager(IOModes.Write, write => writeStream))
        {
          using (var encoder = new AVEncoder("mp4", "aac", FFmpeg.AutoGen.Abstractions.AVSampleFormat.AV_SAMPLE_FMT_FLT, sampleRate, &channelLayout, io))
          {
            fixed (float* p = samples)
            {
              // The count is in frames, not floats: for example, 2000 floats in 2 channels give
              // 1000.
              encoder.Write((byte*)p, samples.Length / channels);
            }
            encoder.Flush();
          }
        }

        return writeStream.GetBytes();
      }
    }
  }
}
