/*
 * Saves a project holding one raw mono PCM file twice, as a plain clip and an AAC clip, then loads
 * it back, prints it and its clips, and writes its audio to a .raw file beside it.
 */
using System;
using System.IO;
using ALBELOR.Sound;

if (args.Length < 2)
{
  Console.WriteLine("usage: dotnet run --project example -- INPUT.raw (16-bit mono PCM, 44100 Hz) PROJECT_FILE");
  return;
}

var pcm = File.ReadAllBytes(args[0]);
var project = new SoundProject(44100, 1);
project.Append(new SoundClip(pcm, 44100, 1, new SoundData { Id = 1 }));
project.Append(new SoundClip(pcm, 44100, 1, new SoundData { Id = 2 }, SoundClip.CompressionType.AAC));
project.Save(args[1]);

var loaded = SoundProject.Load(args[1]);
Console.WriteLine(loaded);
foreach (var clip in loaded)
  Console.WriteLine(clip);
File.WriteAllBytes(Path.ChangeExtension(args[1], ".raw"), loaded.ReadAll());
