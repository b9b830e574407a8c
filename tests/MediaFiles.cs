using System;
using System.Diagnostics;
using System.IO;

namespace MediaLibrary.Tests
{
    /// <summary>
    /// Media files made once for the tests with Debian's ffmpeg: 2 s of 64x48 video at 25 fps, red
    /// above blue, with a 440 Hz tone (mpeg4 + mp2 in AVI); a 6-channel audio-only file; a
    /// video-only file; the picture as H.264 in Matroska, whose first packets have no dts; one
    /// uncompressed 2048x2048 frame, a packet larger than the video queue's limit; and a text file.
    /// </summary>
    public class MediaFiles : IDisposable
    {
        private readonly string _folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "MediaLibraryTests-" + Guid.NewGuid());
        private const string Picture = "-f lavfi -i color=c=red:size=64x48:rate=25,drawbox=y=24:w=64:h=24:color=blue:t=fill";
        private const string Tone = "-f lavfi -i sine=frequency=440:sample_rate=44100";

        public MediaFiles()
        {
            Directory.CreateDirectory(_folder);
            Make("av.avi", Picture + " " + Tone + " -t 2 -c:v mpeg4 -c:a mp2");
            Make("six.wav", Tone + " -t 1 -ac 6 -c:a pcm_s16le");
            Make("video.avi", Picture + " -t 1 -c:v mpeg4");
            Make("h264.mkv", Picture + " -t 1 -c:v libx264 -pix_fmt yuv420p");
            Make("large.avi", "-f lavfi -i color=c=red:size=2048x2048 -frames:v 1 -c:v rawvideo -pix_fmt bgr24");
            File.WriteAllText(Path("text.txt"), "This is not a media file.");
        }

        public string Path(string name)
        {
            return System.IO.Path.Combine(_folder, name);
        }

        private void Make(string name, string arguments)
        {
            var info = new ProcessStartInfo("ffmpeg", "-loglevel error -y " + arguments + " " + Path(name)) { UseShellExecute = false };
            using (var process = Process.Start(info))
            {
                process.WaitForExit();
                if (process.ExitCode != 0)
                    throw new InvalidOperationException("ffmpeg could not make " + name);
            }
        }

        public void Dispose()
        {
            Directory.Delete(_folder, true);
        }
    }
}
