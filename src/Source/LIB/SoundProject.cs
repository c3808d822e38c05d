/*
 * Models an audio timeline as an ordered list of clips, each a window (Start, Length) into a
 * SoundData byte buffer that several clips may share, placed at a byte Position in the project.
 * Insert and Append split clips at byte positions to place new ones, and CalcPositions recomputes
 * positions as a running sum of lengths. Read and ScaledRead walk clips in list order starting
 * from the clip that IndexOfPosition's binary search finds. Load and Save persist the clip list
 * with DataContractSerializer and keep each buffer in a side file named from its data id,
 * optionally AAC-compressed. The inline helpers choose which buffers to embed for transmission and
 * restore missing ones from a previous version by id.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Runtime.Serialization;
using System.Threading;

using ALBELOR.AV;
using System.Diagnostics;
using System.Linq;

namespace ALBELOR.Sound
{
  internal static class ListExtension
  {
    /// <summary>
    /// Recursive binary search over the range from start to stop. The comparer returns 0 on a
    /// match, a positive value when the element lies after the target (search left) and a negative
    /// value otherwise (search right); the method returns -1 when nothing matches. Bounds are
    /// clamped into the list first.
    /// </summary>
    public static int BinaryFindIndex<T>(this List<T> list, Func<T, int> comparer, int start, int stop )
    {
      int size = list.Count;
      int lastindex = size - 1;
      
      if (start < 0)
        start = 0;

      if (stop < 0)
        stop = 0;

      if (start > lastindex )
        start = lastindex;

      if (stop > lastindex)
        stop = lastindex;

      // After clamping, this fires only for an empty list: lastindex is -1, so start is clamped
      // down to -1.
      if ( start < 0 || start >= size )
        throw new Exception( $"start {start} out of range");

      if (stop < 0 || stop >= size)
        throw new Exception($"stop {stop} out of range");

      int middle = (start + stop) / 2;
      int cmp = comparer( list[middle] );
      if ( cmp == 0 )
        return middle;

      // Tested after the middle comparison so that a one-element range still checks its element
      // before giving up.
      if (start >= stop)
        return -1; // not found

      if ( cmp > 0 )
        return BinaryFindIndex( list, comparer, start, middle - 1 );
      else
        return BinaryFindIndex( list, comparer, middle + 1, stop );
    }
  }

  // a clip referencing a part of the sound data by start and length
  [Serializable]
  [DataContract( Name = "Clip")]
  public partial class SoundClip
  {
    // a clip can be part of only one project at for a time
    [NonSerialized]
    public SoundProject Project;

    // with data and starttime, length in time can be calculated
    [DataMember]
    public SoundData Data;
    

    public override string ToString()
    {
      return $"pos:{Position} start:{Start} len:{Length}";
    }

    // accesssor used for serialization
    [DataMember]
    private int IdData
    {
      // The setter swaps in a fresh SoundData that carries only the id when the ids differ;
      // LoadClipData later loads or shares the real buffer for that id.
      get { return Data.Id; }
      set { if (IdData != value) Data = new SoundData() { Id = value }; }
    }

    /// <summary>
    /// read only accessor for bytes, compress/decompresses bytes if needed
    /// </summary>
    public byte[] Bytes
    { get 
      {
        // Decoded once and cached in _Bytes. For AAC clips the stored Data is decoded to 16-bit
        // PCM; otherwise the stored bytes are used as they are. Clones made by MemberwiseClone
        // share this cached array.
        if ( _Bytes == null )
        {
          byte[] bytes = Data.Data;
          if( Compression == CompressionType.AAC )
          {
            bytes = DecompressAAC( bytes );
          }
          
          _Bytes = bytes;
        }
        return _Bytes;
      }
    }

    public enum CompressionType
    {
      /// <summary>
      /// no compression
      /// </summary>
      None,
      
      /// <summary>
      /// Advanced Audio Codec (mp4 video container is overkill but m4a audio container is not always supported)
      /// </summary>
      AAC
    }

    /// <summary>
    /// _Bytes is set to the raw PCM first, so TotalLength, and with it _Length, reflects the
    /// uncompressed size; only Data.Data receives the compressed bytes. A SoundData that already
    /// holds content is rejected because its Data setter does not allow replacing the buffer.
    /// </summary>
    public SoundClip(byte[] rawBytes, int sampleRate, int channels, SoundData data = null, CompressionType compression = CompressionType.None)
    {
      Compression = compression;
      _Bytes = rawBytes;
      // The clip starts out covering the whole buffer: Start is 0 and Length equals
      // rawBytes.Length.
      _Length = TotalLength;      

      byte[] processedBytes = rawBytes;
      if (compression == CompressionType.AAC)
      {
        processedBytes = CompressAAC(processedBytes, sampleRate, channels );
      }      

      if( data != null && data.Data != null )
      {
        throw new Exception( "cannot reuse sounddata with existing content for new soundclip" );
      }

      Data = data ?? new SoundData();
      Data.Data = processedBytes;
    }

    /// <summary>
    /// Reads the bytes as 16-bit samples and scales them to floats by dividing by 32767, so 16384
    /// becomes about 0.5 and -32768 lands just below -1.0. An odd trailing byte is dropped by the
    /// integer division.
    /// </summary>
    public static unsafe byte[] CompressAAC(byte[] samples, int sampleRate, int channels)
    {
      if (channels != 1)
        throw new Exception("can only encode mono");

      var count = samples.Length / sizeof(short);
      var tmp = new float[count];
      fixed (byte* p = samples)
      {
        var p2 = (short*)p;
        for (var k = 0; k < count; k++)
          tmp[k] = *p2++ / (float)short.MaxValue;
      }
      return CompressAAC(tmp, sampleRate, channels);
    }

    /// <summary>
    /// Decodes the whole container back to interleaved S16 PCM. The decoder is given audio streams,
    /// S16 output and a one-channel default layout, and each decoded block is appended to the
    /// memory stream until ReadAndDecode yields null.
    /// </summary>
    public static unsafe byte[] DecompressAAC(byte[] bytes)
    {
      using (var writeStream = new AVMemoryStream())
      {
        var channelLayout = new FFmpeg.AutoGen.Abstractions.AVChannelLayout();
        FFmpeg.AutoGen.Abstractions.ffmpeg.av_channel_layout_default(&channelLayout, 1);

        using (var readStream = new AVMemoryStream(bytes))
        {
          using (var io = new IOManager(IOModes.Read, write => readStream))
          {
            using (var decoder = new AVDecoder(null, null, StreamFlags.Audio, AVDecoder.Flags.None, FFmpeg.AutoGen.Abstractions.AVPixelFormat.AV_PIX_FMT_NONE, default, FFmpeg.AutoGen.Abstractions.AVSampleFormat.AV_SAMPLE_FMT_S16, 0, &channelLayout, null, io))
            {
              // Each block is disposed after its bytes are copied; the final null result passes
              // through using without error.
              while (true)
                using (var samples = (AVSamples)decoder.ReadAndDecode())
                {
                  if (samples == null)
                    break;
                  writeStream.Write((byte*)samples.Samples, GetByteLength(samples));
                }
            }
          }
        }

        return writeStream.GetBytes();
      }
    }

    /// <summary>
    /// Units times channels times bytes per sample; for example, 1024 units of mono S16 give 1024 *
    /// 1 * 2 = 2048 bytes.
    /// </summary>
    public static int GetByteLength(AVSamples samples)
    {
      return (int)samples.LengthInUnits * samples.ChannelsPerSample * samples.BytesPerSample;
    }

    private byte[] _Bytes;

    /// <summary>
    /// A shallow copy: the clone shares Data, Project and the cached _Bytes array, so splitting a
    /// clip never duplicates audio.
    /// </summary>
    public SoundClip Clone()
    {
      return (SoundClip)MemberwiseClone();
    }

    [DataMember]
    public CompressionType Compression;

    // wants to be internal, but want a simple accesor for viz (add method with flag for visualize only?)
    internal long _Position;
    public long Position { get { return _Position; } }

    /// <summary>
    /// The time properties convert through the owning Project in milliseconds, so Project must be
    /// set first; Add and LoadClipData set it.
    /// </summary>
    public double StartTime
    {
      get { return Project.ByteCountToTime(Start); }
      set { Start = Project.TimeToByteCount(value); }
    }

    public double StopTime
    {
      get { return Project.ByteCountToTime(Stop); }
      set { Stop = Project.TimeToByteCount(value); }
    }

    public double LengthTime
    {
      get { return Project.ByteCountToTime(Length); }
      set { Length = Project.TimeToByteCount(value); }
    }

    /// <summary>
    /// The length of the decoded buffer; reading it may trigger AAC decoding through Bytes.
    /// </summary>
    private int TotalLength { get { return Bytes.Length; } }

    [DataMember(Name = "Length")]
    private int _Length = 0;
    /// <summary>
    /// Clamped so that Start + Length does not pass the buffer end; for example, with a buffer of
    /// 1000, Start 600 and a value of 500, Length becomes 400.
    /// </summary>
    public int Length
    {
      get { return _Length; }
      set
      {
        var tlen = TotalLength;
        if (Start + value > tlen )
          _Length = tlen - Start;
        else
          _Length = value;
      }
    }

    [DataMember(Name="Start")]
    private int _Start = 0;
    /// <summary>
    /// Start is capped at the last byte index, and Length is then shortened to fit. For example,
    /// with a buffer of 1000 and Length 800, setting Start to 400 leaves Length at 600, so Stop
    /// moves.
    /// </summary>
    public int Start
    {
      get { return _Start; }
      set
      { 
        var len = TotalLength;
        if ( value >= len )
          _Start = len - 1;
        else
          _Start = value;
        if (_Start + _Length > len )
          _Length = len - Start;
      }
    }

    /// <summary>
    /// Stop is exclusive (Start + Length). Setting it changes only Length, capped at the buffer
    /// end.
    /// </summary>
    public int Stop
    {
      get { return Start + Length; }
      set
      { 
        var tlen = TotalLength;
        if (value > tlen )
        {
          Length = tlen - Start;
        }
        else
        {
          Length = value - Start;
        }
      }
    }
  }

  // the actual sound data
  [Serializable]
  [DataContract]
  public class SoundData
  {
    [DataMember]
    public int Id;

    // can be serialized, but is saved to disk after project save
    [NonSerialized]
    private byte[] _Data;

    /// <summary>
    /// Replaces the buffer directly through _Data, bypassing Data's write-once check, and clears
    /// any inline data.
    /// </summary>
    public void Load( string filename )
    {
      var finfo = new FileInfo(filename);
      int size = (int)finfo.Length;
      _Data = new byte[size];
      _InlineData = null;
      using (var readstream = new System.IO.FileStream(filename, FileMode.Open, FileAccess.Read))
      {
        readstream.Read(_Data, 0, size);
        if( SoundProject.DebugOutput )
          System.Diagnostics.Trace.WriteLine("sounddata load " + filename + " " + size );
      }
    }

    /// <summary>
    /// Writes the current Data, whether loaded from a file or inline, creating or truncating the
    /// file.
    /// </summary>
    public void Save( string filename )
    {
      using (var writeStream = new System.IO.FileStream(filename, FileMode.Create, FileAccess.Write))
      {
        var bytes = Data;
        int length = bytes.Length;
        writeStream.Write(bytes, 0, length);
        if( SoundProject.DebugOutput )
          System.Diagnostics.Trace.WriteLine("sounddata save " + filename + " " + length );
      }
    }

    private byte[] _InlineData;
    /// <summary>
    /// Inline data can be set once and cleared with null. Before the switch, a missing _Data is
    /// filled from the old inline array, so clearing inline data keeps the buffer. A non-null value
    /// is also stored as Data, which throws if _Data already holds a different array.
    /// </summary>
    public byte[] InlineData
    {
      get { return _InlineData; }
      set
      {
        if (_InlineData != null && value != null && _InlineData != value)
          throw new Exception("cannot change existing inline data on immutable sounddata");

        if (_Data == null)
          _Data = _InlineData;

        _InlineData = value;
        if (value != null)
          Data = value;
      }
    }

    public byte[] Data
    {
      // Prefers the file-loaded buffer and falls back to the inline array.
      get { return _Data ?? _InlineData; }
      set
      {
        // Assigning the same array is a no-op, which lets InlineData pass the existing buffer back
        // through.
        if (_Data == value)
          return;

        if (_Data != null && value != _Data)
          throw new Exception("cannot change immutable data on sounddata");

        _Data = value;
      }
    }
  }

  // manage SoundClips
  [Serializable]
  [DataContract(Name="Project")]
  public class SoundProject : IEnumerable<SoundClip>
  {
    // just for debuging
    public static bool DetailedDebug = false;

    /// <summary>
    /// When true, Save renames the existing project file to a timestamped backup before writing.
    /// </summary>
    public static bool KeepHistory = true;

    /// <summary>
    /// Enables trace lines for sound data load, save and inlining.
    /// </summary>
    public static bool DebugOutput = false;

    [DataMember]
    public string Info;

    /// <summary>
    /// Versions below 1 take the legacy side-file numbering, in which files are numbered
    /// sequentially instead of by data id.
    /// </summary>
    [DataMember]
    public int Version;
    public const int DefaultVersion = 1;

    /// <summary>
    /// should new clips be compressed and which codec
    /// </summary>
    [DataMember]
    public SoundClip.CompressionType Compression = SoundClip.CompressionType.None;
    /// <summary>
    /// OnDemand compression (saves memory)
    /// </summary>
    public SoundClip.CompressionType DefaultCompression = SoundClip.CompressionType.AAC;
    

    /// <summary>
    /// Concatenates the visible window of every clip into one PCM buffer. The length is cast to
    /// int, so the whole project must fit in one array.
    /// </summary>
    public byte[] ReadAll()
    {
      var length = Length;
      var bytes = new byte[length];
      Read( 0, bytes, 0, (int)length );
      return bytes;
    }  

    // if reading only changed manage states
    public bool ReadOnly = false;    

    // filepath of project, where backups come from
    public string ProjectPath;

    /// <summary>
    /// saved sounds for (legacy) projects saved without the embedded audio
    /// </summary>
    private Dictionary<int, string> LastSavedFiles = null;


    // Data

    [DataMember]
    public List<SoundClip> Clips = new List<SoundClip>();
    
    [DataMember]
    public int SampleRate = 44100;

    // internal use for playback/record mostly
    [DataMember]
    public int Channels = 1;

    /// <summary>
    /// Time values in the conversions below are in milliseconds.
    /// </summary>
    public const int MilliSeconds = 1000;

    /// <summary>
    /// New projects get the current version, and Compression is set to DefaultCompression (AAC).
    /// </summary>
    public SoundProject(int sampleRate, int channels)
    {
      Version = DefaultVersion;
      Compression = DefaultCompression;
      SampleRate = sampleRate;
      Channels = channels;
    }

    public override string ToString()
    {
      return $"soundproject {ProjectPath} clips:{Clips.Count} length:{Length} inlined:{InlineLength}";
    }

    /// <summary>
    /// The sum of the lengths of clips whose data carries inline bytes; ToString shows it.
    /// </summary>
    private long InlineLength
    {
      get
      {
        return Clips.Sum(c => c.Data.InlineData != null ? c.Length : 0 );
      }
    }

    /// <summary>
    /// The end of the last clip, which relies on the list being ordered by position. For example, a
    /// last clip at 8000 with length 2000 gives 10000.
    /// </summary>
    public long Length
    {
      get
      {
        int count = Clips.Count;
        if( count <= 0 )
          return 0;

        var lastclip = Clips[count - 1];
        return lastclip.Position + lastclip.Length;
      }
    }

    /// <summary>
    /// Lays the clips end to end from 0 in list order; for example, lengths 100, 50 and 200 give
    /// positions 0, 100 and 150.
    /// </summary>
    public void CalcPositions()
    {
      long pos = 0;
      foreach (var clip in Clips)
      {
        clip._Position = pos;
        pos += clip.Length;
      }
    }

    /// <summary>
    /// Copies the list and each clip, but the cloned clips still share SoundData objects and still
    /// point to this project through their Project field.
    /// </summary>
    internal SoundProject Clone()
    {
      var clone = (SoundProject)MemberwiseClone();
      clone.Clips = new List<SoundClip>();
      foreach (var clip in Clips)
      {
        clone.Clips.Add(clip.Clone());
      }
      return clone;
    }

    /// <summary>
    /// Inserts without overwriting: later clips shift right because Add recomputes positions.
    /// </summary>
    public void Insert(SoundClip clip, long position)
    {
      Add(clip, position, false);
    }

    public void Append(SoundClip clip)
    {
      Append(clip, Length);
    }

    /// <summary>
    /// Writes over existing content from position onward for the length of the clip.
    /// </summary>
    public void Append(SoundClip clip, long position)
    {
      Add(clip, position, true );
    }

    /// <summary>
    /// Splits the clip that contains position so the new clip can sit between two list entries.
    /// When no clip contains position (an empty project, or a position at or past the end), the
    /// clip is appended at the current end whatever position was. With overwrite, the range is also
    /// split at its end and the covered clips are removed, so the other positions stay valid
    /// without recalculation. Without overwrite, CalcPositions shifts the later clips.
    /// </summary>
    void Add(SoundClip clip, long position, bool overwrite)
    {
      try
      {
        // Locks on the project. Split and CreateSoundData take the same lock, and Monitor locks
        // are reentrant for the same thread.
        lock (this)
        {
          clip.Project = this;

          int idxinsert = Split(position);

          if (idxinsert == -1)
          {
            if (DetailedDebug)
              System.Diagnostics.Trace.WriteLine("soundproject add clip#" + clip.Data.Id + " with len " + clip.Length + " @" + Length);

            // empty clips or insert at end of stream 
            clip._Position = Length;
            Clips.Add(clip);
            return;
          }

          // avoid split here
          clip._Position = position;

          if (overwrite)
          {
            // split end of inserted clip
            long after = position + clip.Length;
            // For example, a clip of length 500 placed at 1000 splits at 1500; removing the
            // entries between the two split indexes drops exactly the overwritten bytes.
            int idxAfter = Split(after);
            // The end lies past the project, so everything from idxinsert on is replaced.
            if (idxAfter == -1)
              idxAfter = Clips.Count;

            // remove clips that overlap and override
            Clips.RemoveRange(idxinsert, idxAfter - idxinsert);
          }

          // insert at calculated position
          Clips.Insert(idxinsert, clip);

          if (!overwrite)
            CalcPositions();

          if (DetailedDebug)
            System.Diagnostics.Trace.WriteLine("soundproject insert clip#" + clip.Data.Id + " with len " + clip.Length + " @" + position + "/" + idxinsert);
        }
      }
      finally
      {
        if (DetailedDebug)
        {
          var sb = new StringBuilder();
          foreach (var c in Clips)
          {
            sb.Append(" #" + c.Data.Id + "@" + c.Position + ">" + c.Start + "-" + c.Length);
          }
          System.Diagnostics.Trace.WriteLine(sb.ToString());
        }
      }
    }

    /// <summary>
    /// Returns the index of the clip that starts at position, splitting the containing clip in two
    /// when needed, or -1 when no clip contains it. Both halves share the data. For example, a clip
    /// at 1000 with Start 0 and Length 600, split at 1200, keeps Length 200, and a clone at 1200
    /// gets Start 200 and Length 400.
    /// </summary>
    public int Split(long position)
    {
      lock (this)
      {
        var idxSplit = IndexOfPosition(position);

        // no split
        if (idxSplit == -1)
          return -1;

        var dataClip = Clips[idxSplit];

        // already split at this point
        if (dataClip.Position == position)
          return idxSplit;

        // split clips, duplicate and set positions
        var clonedClip = dataClip.Clone();

        var splitAt = (int)(position - dataClip.Position);
        dataClip.Length = splitAt;
        // Length is reduced before Start is moved; otherwise the Start setter would see the old
        // full length and clamp the clone shorter.
        clonedClip.Length -= splitAt;

        clonedClip.Start = clonedClip.Start + splitAt;
        clonedClip._Position = position;

        int idxinsert = idxSplit + 1;
        Clips.Insert(idxinsert, clonedClip);

        if (DetailedDebug)
          System.Diagnostics.Trace.WriteLine("soundproject split @" + position + " clip#" + idxSplit + " start:" + dataClip.Position + " split@" + splitAt);

        return idxinsert;
      }
    }

    /// <summary>
    /// Copies up to bytecount bytes from project position into buffer and returns the count, or 0
    /// when no clip contains position. After the first clip posInClip is 0, because position
    /// advances by exactly the amount copied, provided the clip positions are contiguous.
    /// </summary>
    public int Read(long position, byte[] buffer, int offset, int bytecount)
    {
      int index = offset;
      int readcount = 0;

      var idxPos = IndexOfPosition(position);
      if (idxPos < 0)
        return 0;

      for (var idx = idxPos; idx < Clips.Count && bytecount > 0; ++idx)
      {
        var clip = Clips[idx];
        int posInClip = (int)(position - clip.Position);
        int copy = clip.Length - posInClip;
        if (copy > bytecount)
          copy = bytecount;

        Array.Copy(clip.Bytes, clip.Start + posInClip, buffer, index, copy);

        index += copy;
        bytecount -= copy;
        readcount += copy;

        position += copy;
      }

      return readcount;
    }

    /// <summary>
    /// Binary search for the clip whose range from Position to Position + Length holds position.
    /// For example, with positions 0, 100 and 150 and lengths 100, 50 and 200, position 120 gives
    /// index 1, while 350 is past the end and gives -1.
    /// </summary>
    int IndexOfPosition(long position)
    {
      int count = Clips.Count;
      int last = count - 1;
      if (last < 0) // empty
        return -1;

      return Clips.BinaryFindIndex(clip =>
      {
        int cmp = clip.Position.CompareTo(position);
        // A clip that starts before position counts as a match while its end lies beyond position;
        // this relies on long.CompareTo returning exactly -1 for less.
        if (cmp == -1 && clip.Position + clip.Length > position)
          cmp = 0;
        return cmp;
      }, 0, last);
    }

    /// <summary>
    /// Returns null for a missing path. With withData, each unique buffer is loaded from its side
    /// file. Positions are recomputed from the clip lengths, since Position is not serialized.
    /// </summary>
    public static SoundProject Load(string projectFilePath, bool withData = true )
    {
      if (string.IsNullOrEmpty(projectFilePath) || !System.IO.File.Exists(projectFilePath))
        return null;

      SoundProject project;
      var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(SoundProject));
      using (var readStream = new System.IO.FileStream(projectFilePath, FileMode.Open, FileAccess.Read))
      {
        project = (SoundProject)ser.ReadObject(readStream);
      }

      project.ProjectPath = projectFilePath;

      if (withData)
      {
        project.LoadClipData();
      }

      project.CalcPositions();

      return project;
    }

    /// <summary>
    /// Clips with equal data ids end up sharing one SoundData instance, and only the first one is
    /// read from disk. Legacy projects number side files 1, 2, … in order of first appearance, as
    /// SaveClipsLegacy writes them.
    /// </summary>
    private void LoadClipData()
    {

      var datalist = new List<SoundData>();

      int legacyid = 0;
      foreach (var clip in Clips)
      {
        clip.Project = this;

        var data = clip.Data;
        int clipId = data.Id;

        var other = datalist.Find(d => d.Id == clipId);
        if( other != null)
        {
          // copy from sharedid 
          clip.Data = other;
        }
        else // first on for this id
        {
          data.Load( GetClipFileName(ProjectPath, clip, LegacyVersion ? ++legacyid : clipId) );
          datalist.Add(data);
        }
      }
    }

    bool LegacyVersion { get { return Version < 1; } }

    /// <summary>
    /// Builds the side-file path from the project's directory and base name plus the id as
    /// four-digit uppercase hex, adding .mp4 for AAC clips; for example, id 26 with AAC gives
    /// name.001A.mp4.
    /// </summary>
    public static string GetClipFileName(string projectFilePath, SoundClip clip, int id)
    {
      string basepath = Path.GetDirectoryName(projectFilePath);
      string basename = Path.GetFileNameWithoutExtension(projectFilePath);
      string ext = "." + id.ToString("X04");
      switch (clip.Compression)
      {
        case SoundClip.CompressionType.None: // old policy
          break;

        case SoundClip.CompressionType.AAC: // old policy
          ext += ".mp4";
          break;
      }

      return Path.Combine( basepath, $"{basename}{ext}" );
    }

    public bool Save()
    {
      return Save(ProjectPath, true);
    }

    /// <summary>
    /// Compares against the version on disk, loaded without audio. When onlyChanges is set and
    /// HasChanged finds no difference, it writes nothing and returns false. Otherwise it backs up
    /// the old file if KeepHistory is set, writes the clip list, and then writes the side files.
    /// </summary>
    public bool Save(string projectFilePath, bool onlyChanges = true)
    {
      var projFpath = Path.GetFullPath(projectFilePath);

      var originalProject = Load(projFpath, false);
      if (onlyChanges && !HasChanged(originalProject))
      {
        System.Diagnostics.Trace.WriteLine("no change in project " + projFpath);
        return false;
      }

      string projectDir = Path.GetDirectoryName(projFpath);
      if (!Directory.Exists(projectDir))
        Directory.CreateDirectory(projectDir);

      if (KeepHistory)
      {
        // create backup already before any write - even contention is possible
        try
        {
          if (File.Exists(projFpath))
          {
            string backupFpath;
            // The timestamp has one-second resolution, so on a name clash it waits half a second
            // and tries again until the name is free.
            while (true)
            {
              backupFpath = projFpath + "." + DateTime.Now.ToString("yyMMddHHmmss"); // ok for history
              if (!File.Exists(backupFpath))
                break;
              System.Diagnostics.Trace.WriteLine(backupFpath + " exists, short wait");
              System.Threading.Thread.Sleep(500); // wait short to be able to distuingish in sub second updates
            }
            File.Move(projFpath, backupFpath);
          }
        }
        catch (Exception ex)
        {
          // A failed backup is only traced, and saving continues.
          System.Diagnostics.Trace.WriteLine("error renaming " + projFpath + " to bak file: " + ex.Message);
        }
      }

      System.Diagnostics.Trace.WriteLine("save project " + projFpath);

      var ser = new System.Runtime.Serialization.DataContractSerializer(typeof(SoundProject));
      using (var writeStream = new System.IO.FileStream(projectFilePath, FileMode.Create, FileAccess.Write))
      {
        ser.WriteObject(writeStream, this);
      }

      if (LegacyVersion)
        SaveClipsLegacy(projectFilePath, onlyChanges);
      else
        SaveClips(projectFilePath, onlyChanges);

      return true;
    }

    /// <summary>
    /// Writes one side file per data id, for the first clip with that id. With onlyChanges, an
    /// existing file of that name is left untouched.
    /// </summary>
    private void SaveClips(string projectFilePath, bool onlyChanges)
    {
      var savedIds = new HashSet<int>();
      foreach (var clip in Clips)
      {
        var data = clip.Data;
        var id = data.Id;
        if (!savedIds.Contains(id))
        {
          var fpath = GetClipFileName(projectFilePath, clip, id);

          // no overwrite - just update last if this has not been saved in all backup loops
          if (!onlyChanges || !File.Exists(fpath))
          {
            data.Save(fpath);
          }
          savedIds.Add(id);
        }
      }
    }

    /// <summary>
    /// Numbers files 1, 2, … by first appearance of each data id, so a file name depends on clip
    /// order. With onlyChanges, a file is skipped only when the previous legacy save by this
    /// instance wrote the same id to the same name, and LastSavedFiles is then replaced with this
    /// save's mapping.
    /// </summary>
    private void SaveClipsLegacy(string projectFilePath, bool onlyChanges)
    {
      var savedDatas = new List<SoundData>();
      var localSavedFiles = new Dictionary<int, string>();

      int legacyid = 0;
      foreach (var clip in Clips)
      {
        var data = clip.Data;
        int id = data.Id;

        // we only save unique sounds for a project
        if (!savedDatas.Exists(d => d.Id == id))
        {
          var fpath = GetClipFileName(projectFilePath, clip, ++legacyid);
          bool save = true;

          // handle only changed, no change only if last file with this id has been saved, old system
          if (onlyChanges && LastSavedFiles != null)
          {
            if (LastSavedFiles.TryGetValue(id, out var lastFpath))
            {
              if (lastFpath == fpath)
                save = false;
            }
          }

          if (save)
          {
            data.Save(fpath);
          }

          savedDatas.Add(data);
          localSavedFiles[id] = fpath;
        }
      }

      LastSavedFiles = localSavedFiles;
    }

    /// <summary>
    /// Frame size assuming 16-bit samples, channels * 2; stereo gives 4.
    /// </summary>
    public int BytesPerSample
    {
      get { return Channels * sizeof(short); }
    }

    /// <summary>
    /// For example, 44100 Hz mono gives 88200.
    /// </summary>
    public int BytesPerSecond
    {
      get { return BytesPerSample * SampleRate; }
    }

    /// <summary>
    /// Converts milliseconds to bytes with truncation. For example, 500 ms at 88200 bytes/s gives
    /// 44100, while 1.01 ms gives 89, which is not frame-aligned.
    /// </summary>
    public int TimeToByteCount(double time)
    {
      // sec = time * MilliSeconds;
      // bytecount = BytesPerSecond * sec;
      return (int)((time / MilliSeconds) * BytesPerSecond);
    }

    /// <summary>
    /// The inverse conversion: 44100 bytes at 88200 bytes/s gives 500 ms.
    /// </summary>
    public double ByteCountToTime(int pos)
    {
      // sec = pos/BytesPerSecond
      // time = sec * MilliSeconds
      return ((pos / (double)BytesPerSecond) * MilliSeconds);
    }    

    /// <summary>
    /// Walks a grid line from (x0, y0) to (x1, y1) with the integer Bresenham error term.
    /// ScaledRead runs the same stepping, with source frames as x and output frames as y.
    /// </summary>
    void bresenham(int x0, int y0, int x1, int y1)
    {
      int dx = Math.Abs(x1 - x0);
      int dy = Math.Abs(y1 - y0);
      int sx = x0 < x1 ? 1 : -1;
      int sy = y0 < y1 ? 1 : -1;
      int err = dx - dy;
      while (true)
      {
        if (x0 == x1 && y0 == y1)
          break;
        var e2 = 2 * err;
        if (e2 > -dy)
        {
          err -= dy;
          x0 += sx;
        }
        if (e2 < dx)
        {
          err += dx;
          y0 += sy;
        }
      }
    }

    /// <summary>
    /// A cursor that moves one frame at a time, forward or backward, across clip boundaries.
    /// Position is the project byte offset, while Index and OffsetInClip locate the current clip
    /// and the offset inside its window.
    /// </summary>
    class SampleWalker
    {
      SoundProject Project;
      public long Position;
      int Step; // amount of byte per read, pos  in sample wor
      public SoundClip Clip;
      int Index;
      int OffsetInClip;
      int BytesPerSample;
      /// <summary>
      /// Copies one frame from the current clip's window and returns its size, or 0 when the frame
      /// would run past the decoded buffer.
      /// </summary>
      public int ReadSample(byte[] buffer, int offset)
      {
        var cbytes = Clip.Bytes;
        int atclip = Clip.Start + OffsetInClip;
        if (atclip + BytesPerSample > cbytes.Length)
          return 0;
        Array.Copy(cbytes, atclip, buffer, offset, BytesPerSample );
        return BytesPerSample;
      } 
      /// <summary>
      /// Moves one frame in the walk direction. Going forward past the last full frame of a clip
      /// lands on the first frame of the next clip; going backward before 0 lands on the last frame
      /// of the previous clip. It returns false at either end, and at the start it also resets
      /// Position to 0.
      /// </summary>
      public bool Next()
      {
        // next
        Position += Step;

        // next sample
        OffsetInClip += Step;

        // go to next clip
        if (OffsetInClip > Clip.Length - BytesPerSample)
        {
          if (++Index >= Project.Clips.Count)
            return false;

          Clip = Project.Clips[Index];
          OffsetInClip = 0; // first sample
        }
        else if (OffsetInClip < 0)
        {
          if (--Index < 0)
          {
            Index = 0;
            Position = 0;
            return false;
          }

          Clip = Project.Clips[Index];
          OffsetInClip = Clip.Length - BytesPerSample;
        }

        return true;
      }
      /// <summary>
      /// Clamps the start into the project: at or past the end it starts at Length, or one frame
      /// earlier when walking backward (for example, Length 1000 mono backward starts at 998). Clip
      /// stays null when no clip contains the start, as in an empty project or a forward walk from
      /// the end.
      /// </summary>
      public SampleWalker(SoundProject project, long pos, int direction)
      {
        Project = project;
        Position = pos;
        BytesPerSample = Project.BytesPerSample;
        Step = direction * BytesPerSample;
        var length = Project.Length;
        if (Position >= length)
        {
          Position = length;
          if (Step < 0)
            Position += Step;
        }

        if (Position < 0)
          Position = 0;

        Index = Project.IndexOfPosition(Position);

        if (Index < 0)
        {
          Clip = null;
          return;
        }

        Clip = Project.Clips[Index];
        OffsetInClip = (int)(Position - Clip.Position);
      }
    }

    
    /// <summary>
    /// Resamples by stepping source frames (sourcelen bytes, whose sign gives the direction)
    /// against output frames (buffercount bytes) with Bresenham. A frame is emitted on a y step and
    /// the source advances on an x step, so frames repeat when stretching and are skipped when
    /// shrinking. For example, 4 source frames into 2 output frames emit frames 1 and 3.
    /// </summary>
    internal int ScaledRead(ref long position, int sourcelen, byte[] buffer, int offset, int buffercount)
    {
      var walker = new SampleWalker(this, position, sourcelen > 0 ? 1 : -1);
      if (walker.Clip == null)
        return 0;

      int read = 0;
      int bytesPerSample = BytesPerSample;

      // bresenham per sample
      int x0 = 0;
      int x1 = sourcelen / bytesPerSample;
      int y0 = 0;
      int y1 = buffercount / bytesPerSample;
      int dx = Math.Abs(x1 - x0);
      int dy = Math.Abs(y1 - y0);
      int sx = x0 < x1 ? 1 : -1;
      int sy = y0 < y1 ? 1 : -1;
      int err = dx - dy;

      while( buffercount > 0 )
      {
        // The frame is copied on every pass, but offset advances only on a y step, so an unemitted
        // copy is overwritten by the next one.
        int toRead = walker.ReadSample(buffer, offset);

        var e2 = 2 * err;
        if (e2 < dx )
        {
          err += dx;
          y0 += sy;

          read += toRead;
          buffercount -= toRead;
          offset += toRead;
        }
        if (e2 > -dy)
        {
          // horizontal
          err -= dy;
          x0 += sx;

          // finally increment position
          if (!walker.Next())
            break;
        }
        
      }

      // Position moves by the frames walked, not by the bytes written.
      position = walker.Position;

      return read;
    }

    public IEnumerator<SoundClip> GetEnumerator()
    {
      return Clips.GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// The new id is one above the largest id in use; for example, ids 1, 2 and 5 give 6.
    /// </summary>
    internal SoundData CreateSoundData()
    {
      lock (this)
      {
        // can be multiple heads, while for tail synching issues no multiple tail allowed
        var maxId = Clips.Count == 0 ? 0 : Clips.Max(c => c.Data.Id);
        return new SoundData { Id = maxId + 1 };
      }
    }   

    /// <summary>
    /// Projects match when their paths are equal; a null on either side never matches.
    /// </summary>
    private static bool ProjectsMatch(SoundProject a, SoundProject b)
    {
      if (a == null || b == null)
        return false;

      return a.ProjectPath == b.ProjectPath;
    }

    /// <summary>
    /// Reports a change when there is no original, when the clip counts differ, or when any clip
    /// lacks a counterpart with equal Start, Length, Position and data id; clip order is not
    /// compared.
    /// </summary>
    public bool HasChanged(SoundProject originalProject)
    {
      if (originalProject == null)
        return true;

      var originalClips = originalProject.Clips;

      if (Clips.Count != originalClips.Count)
        return true;

      foreach (var clip in Clips)
      {
        if (originalClips.FirstOrDefault(c => c.Start == clip.Start && c.Length == clip.Length && c.Position == clip.Position && c.Data.Id == clip.Data.Id) == null)
          return true;
      }

      return false;
    }

    // for webgui serialization
    public void InlineSoundDataForTransmission(SoundProject lastProject = null)
    {
      // A previous project counts only when it has the same path; otherwise every clip's data is
      // inlined.
      if (!ProjectsMatch(this, lastProject))
        lastProject = null;

      foreach (var clip in Clips)
      {
        var data = clip.Data;
        var id = data.Id;

        // Data whose id already appears in the previous project is sent without inline bytes, and
        // FillSoundDataFromPreviousVersion later restores such data by id.
        if (lastProject != null && lastProject.Clips.Exists(c => c.Data.Id == id))
        {
          data.InlineData = null; // no update needed, sound data has not changed
        }
        else
        {
          // Data returns the file-loaded buffer or, failing that, the existing inline array.
          data.InlineData = data.Data; // send over complete sound data
        }

        if (DebugOutput)
          System.Diagnostics.Trace.WriteLine("sounddata " + GetHashCode() + " " + clip + " #" + id + " " + (data.InlineData == null ? "skip" : "inline"));
      }
    }

    /// <summary>
    /// For the same project, each clip without bytes takes the buffer of the first clip in
    /// lastProject that has the same data id, and throws if there is none. For any other project,
    /// every clip must already carry its bytes.
    /// </summary>
    internal void FillSoundDataFromPreviousVersion(SoundProject lastProject)
    {
      // from previous version - related by id
      if (ProjectsMatch(this, lastProject))
      {
        foreach (var clip in Clips)
        {
          var data = clip.Data;
          if (data.Data == null)
          {
            var clipId = data.Id;
            var lastClip = lastProject.Clips.FirstOrDefault(c => c.Data.Id == clipId);
            if (lastClip == null)
              throw new Exception("cannot find sound data for id " + clipId + " in " + lastProject);
            // Accepted by the write-once setter because _Data is still null here.
            data.Data = lastClip.Data.Data;
          }
        }
      }
      else // new project with inline sound data
      {
        foreach (var clip in Clips)
        {
          if (clip.Data.Data == null)
            throw new Exception("empty sound data with id  " + clip.Data.Id + " in " + this);
        }
      }
    }
  }
}
