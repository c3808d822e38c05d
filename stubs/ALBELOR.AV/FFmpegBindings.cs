// Stand-in for the FFmpeg.AutoGen bindings, which no registry serves: binds the one function of
// FFmpeg.AutoGen.Abstractions that the project calls, av_channel_layout_default, to Debian's
// libavutil.so.57 (package libavutil57, installed with ffmpeg) when this assembly is first used.
// Debian has FFmpeg 5.1: AVChannelLayout is laid out there as in the package; call nothing else.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using FFmpeg.AutoGen.Abstractions;

namespace ALBELOR.AV
{
  internal static unsafe class FFmpegBindings
  {
    [DllImport("libavutil.so.57")]
    private static extern void av_channel_layout_default(AVChannelLayout* channelLayout, int channels);

#pragma warning disable CA2255 // the project calls ffmpeg.av_channel_layout_default without binding it first
    [ModuleInitializer]
    internal static void Bind()
    {
      vectors.av_channel_layout_default = av_channel_layout_default;
    }
  }
}
