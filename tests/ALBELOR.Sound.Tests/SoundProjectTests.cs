/*
 * xUnit tests that pin down how SoundProject and SoundClip behave: editing and reading the clip
 * sequence by byte position, trimming clips in bytes and milliseconds, saving and loading with
 * per-data files, AAC round trips, and inlining data for transmission. Clips are constant-byte or
 * sine buffers at 44100 Hz mono, two bytes per sample, so expected bytes can be written out by
 * hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ALBELOR.Sound;
using Xunit;

namespace ALBELOR.Sound.Tests
{
  public class SoundProjectTests
  {
    // 16-bit mono PCM of a 440 Hz sine at 44100 Hz
    static byte[] Tone(int samples)
    {
      var bytes = new byte[samples * 2];
      for (int k = 0; k < samples; k++)
        BitConverter.TryWriteBytes(bytes.AsSpan(k * 2), (short)(10000 * Math.Sin(2 * Math.PI * 440 * k / 44100)));
      return bytes;
    }

    static byte[] Bytes(int count, byte value)
    {
      return Enumerable.Repeat(value, count).ToArray();
    }

    static SoundClip Clip(int count, byte value, int id)
    {
      return new SoundClip(Bytes(count, value), 44100, 1, new SoundData { Id = id });
    }

    static string NewProjectPath()
    {
      // Each call gives a new Guid-named directory, so file counts in one test never see another
      // test's files.
      return Path.Combine(Path.GetTempPath(), "albelor-" + Guid.NewGuid().ToString("N"), "song.proj");
    }

    [Fact]
    public void EditsTheClipSequence()
    {
      var project = new SoundProject(44100, 1);
      project.Append(Clip(10, 1, 1));
      project.Append(Clip(10, 2, 2));
      // Inserting 4 bytes at 5 splits the first clip and shifts the rest right to a length of 24;
      // Append at 8 then overwrites bytes 8 and 9, cutting the 3-clip to three bytes and the next
      // 1-clip to four, so the length stays 24.
      project.Insert(Clip(4, 3, 3), 5);
      project.Append(Clip(2, 4, 4), 8);
      // Split returns the index of the clip now starting at 17, the sixth.
      Assert.Equal(5, project.Split(17));

      Assert.Equal(24, project.Length);
      Assert.Equal(new long[] { 0, 5, 8, 10, 14, 17 }, project.Select(c => c.Position));
      Assert.Equal(new byte[] { 1, 1, 1, 1, 1, 3, 3, 3, 4, 4, 1, 1, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 2, 2 }, project.ReadAll());
    }

    [Fact]
    public void ReadsAcrossClipBorders()
    {
      var project = new SoundProject(44100, 1);
      project.Append(Clip(4, 1, 1));
      project.Append(Clip(4, 2, 2));
      var buffer = new byte[6];

      // Copies project bytes 2 to 5 into buffer slots 1 to 4, across the clip border; near the end
      // only the bytes left are returned, and at the end 0.
      Assert.Equal(4, project.Read(2, buffer, 1, 4));
      Assert.Equal(new byte[] { 0, 1, 1, 2, 2, 0 }, buffer);
      Assert.Equal(2, project.Read(6, buffer, 0, 6));
      Assert.Equal(0, project.Read(8, buffer, 0, 6));
    }

    [Fact]
    public void TrimsAClipInBytesAndTime()
    {
      var project = new SoundProject(44100, 1);
      var clip = Clip(1000, 1, 1);
      project.Append(clip);

      clip.Start = 100;
      // Length is clamped to what the 1000-byte source holds after Start: 2000 becomes 900.
      clip.Length = 2000;
      Assert.Equal(900, clip.Length);
      clip.Stop = 500;
      Assert.Equal(400, clip.Length);
      // Times are milliseconds: 1 ms at 88200 bytes per second is 88.2 bytes, giving 88; 2 ms
      // gives 176.
      clip.StartTime = 1;
      Assert.Equal(88, clip.Start);
      clip.LengthTime = 2;
      Assert.Equal(176, clip.Length);
      Assert.Equal(88 + 176, clip.Stop);
      Assert.Equal(1000 * 264 / 88200.0, clip.StopTime, 9);
      // A start past the end is held at the last byte, leaving one byte.
      clip.Start = 5000;
      Assert.Equal((999, 1), (clip.Start, clip.Length));

      var stereo = new SoundProject(48000, 2);
      // Two channels of 16-bit samples make 4 bytes per sample; times 48000 that is 192000 bytes
      // per second.
      Assert.Equal((4, 192000), (stereo.BytesPerSample, stereo.BytesPerSecond));
      Assert.Equal(192000, stereo.TimeToByteCount(1000));
      Assert.Equal(500, stereo.ByteCountToTime(96000));
    }

    [Fact]
    public void SavesOnlyWhenChangedAndKeepsHistory()
    {
      var path = NewProjectPath();
      var project = new SoundProject(44100, 1) { ProjectPath = path };
      project.Append(Clip(10, 1, 1));
      project.Append(Clip(10, 2, 2));
      project.Split(5);

      // The split clips share data 1, so only two data files are written, .0001 holding the whole
      // unsplit buffer.
      Assert.True(project.Save());
      Assert.Equal(Bytes(10, 1), File.ReadAllBytes(Path.ChangeExtension(path, ".0001")));
      Assert.True(File.Exists(Path.ChangeExtension(path, ".0002")));

      // With nothing changed Save returns false and writes nothing: the project file and two data
      // files remain.
      Assert.False(project.Save());
      Assert.Equal(3, Directory.GetFiles(Path.GetDirectoryName(path)).Length);

      project.Append(Clip(10, 3, 3));
      Assert.True(project.Save(path));
      // Saving over an existing project keeps the old one as song.proj plus twelve digits.
      Assert.Single(Directory.GetFiles(Path.GetDirectoryName(path)), f => Regex.IsMatch(f, @"song\.proj\.\d{12}$"));
      Assert.True(File.Exists(Path.ChangeExtension(path, ".0003")));

      // Trimming a clip alone counts as a change.
      project.Clips[0].Start = 1;
      Assert.True(project.Save());
    }

    [Theory]
    [InlineData(SoundProject.DefaultVersion, ".0007", ".0003")]
    [InlineData(0, ".0001", ".0002")]
    public void LoadsClipsAndTheirData(int version, string firstFile, string secondFile)
    {
      var path = NewProjectPath();
      // DefaultVersion names data files by Id (7, 3); version 0 numbers them in the order first
      // met.
      var project = new SoundProject(44100, 1) { Version = version };
      project.Append(Clip(6, 1, 7));
      project.Append(Clip(4, 2, 3));
      project.Append(Clip(6, 1, 7));
      project.Clips[2].Start = 2;
      project.Save(path);

      Assert.True(File.Exists(Path.ChangeExtension(path, firstFile)));
      Assert.True(File.Exists(Path.ChangeExtension(path, secondFile)));
      var loaded = SoundProject.Load(path);
      Assert.Equal(new long[] { 0, 6, 10 }, loaded.Select(c => c.Position));
      Assert.Equal(project.ReadAll(), loaded.ReadAll());
      // Clips naming the same Id share one SoundData after loading.
      Assert.Same(loaded.Clips[0].Data, loaded.Clips[2].Data);

      Assert.Null(SoundProject.Load(path + ".missing"));
    }

    [Fact]
    public void KeepsAacClipsAsMp4AndReadsThemBackAsPcm()
    {
      var path = NewProjectPath();
      var tone = Tone(44100);
      var project = new SoundProject(44100, 1);
      project.Append(new SoundClip(tone, 44100, 1, new SoundData { Id = 1 }, SoundClip.CompressionType.AAC));
      // An AAC clip stores compressed data, so its length differs from the PCM's.
      Assert.NotEqual(tone.Length, project.Clips[0].Data.Data.Length);
      project.Save(path);

      var file = Path.ChangeExtension(path, ".0001.mp4");
      // Bytes 4 to 7 of an MP4 file hold the ftyp box type.
      Assert.Equal("ftyp", System.Text.Encoding.ASCII.GetString(File.ReadAllBytes(file), 4, 4));
      var loaded = SoundProject.Load(path);
      // Decoding may yield extra bytes, yet ReadAll returns exactly the original length.
      Assert.True(loaded.Clips[0].Bytes.Length >= tone.Length);
      var read = loaded.ReadAll();
      Assert.Equal(tone.Length, read.Length);
      // The coding is lossy, so sampled values need only stay within 1000 of the original.
      for (int k = 2000; k < tone.Length; k += 2000)
        Assert.InRange(BitConverter.ToInt16(read, k) - BitConverter.ToInt16(tone, k), -1000, 1000);

      Assert.ThrowsAny<Exception>(() => SoundClip.CompressAAC(tone, 44100, 2));
    }

    [Fact]
    public void InlinesOnlyDataTheLastSentVersionLacks()
    {
      var last = new SoundProject(44100, 1) { ProjectPath = "song.proj" };
      last.Append(Clip(4, 1, 1));
      var project = new SoundProject(44100, 1) { ProjectPath = "song.proj" };
      project.Append(Clip(4, 1, 1));
      project.Append(Clip(4, 2, 2));

      // Data already in the last sent version of the same project path is left out; only data 2 is
      // inlined.
      project.InlineSoundDataForTransmission(last);
      Assert.Null(project.Clips[0].Data.InlineData);
      Assert.Equal(Bytes(4, 2), project.Clips[1].Data.InlineData);

      // With a different path nothing counts as already sent, so data 1 is inlined too.
      last.ProjectPath = "other.proj";
      project.InlineSoundDataForTransmission(last);
      Assert.Equal(Bytes(4, 1), project.Clips[0].Data.InlineData);
    }

    [Fact]
    public void RefusesSoundDataThatAlreadyHoldsData()
    {
      var data = new SoundData { Id = 1, Data = Bytes(4, 1) };
      // A SoundData that already holds bytes cannot take a new clip's PCM.
      Assert.ThrowsAny<Exception>(() => new SoundClip(Bytes(4, 2), 44100, 1, data));
    }
  }
}
