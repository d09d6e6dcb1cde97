/*
 * End-to-end tests that start the real Demo window and check it through the OpenGL back buffer,
 * its track files and its music position. Each test goes through Run, which copies the shipped
 * data folder into a fresh temporary directory and makes that directory the process's current
 * directory, so the demo and the tests both resolve "data" relatively. Private Demo members such
 * as OnKeyDown and the bass_ helpers are reached by reflection, and the music is checked through
 * the Bass stub's clock.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using Un4seen.Bass;
using Xunit;

namespace Supervoid.Tests {
    public class DemoTests {
        /// <summary>
        /// Reaches Demo's non-public instance methods and fields by reflection.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

        // Runs the demo as Main does, in a copy of the shipped data/ that prepare may change, and calls
        // frame on each update after the third until it returns true, then exits; gives up after 100.
        // Returns the number of updates seen.
        static int Run(Func<Demo, bool> frame, Action<string> prepare = null) {
            // A random folder name keeps runs apart, and the finally block below deletes it even
            // when the demo throws.
            var dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            var data = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
            foreach (var file in Directory.GetFiles(Path.Combine(Path.GetDirectoryName(typeof(DemoTests).Assembly.Location), "data")))
                File.Copy(file, Path.Combine(data, Path.GetFileName(file)));
            prepare?.Invoke(data);
            // Process-wide setting, so the relative "data" paths in the demo and in
            // KeySSavesTracksAndEscapeQuits point into the copy.
            Environment.CurrentDirectory = dir;
            int frames = 0;
            try {
                using (var demo = new Demo()) {
                    demo.UpdateFrame += (s, e) => {
                        // frames is counted before the check, so frame first runs on the fourth
                        // update. At update 101 the demo exits even if frame keeps returning
                        // false.
                        if (++frames > 3 && (frame(demo) || frames > 100))
                            demo.Exit();
                    };
                    demo.Run();
                }
            } finally {
                Directory.Delete(dir, true);
            }
            return frames;
        }

        static object Call(Demo demo, string method, params object[] args) {
            return typeof(Demo).GetMethod(method, Private).Invoke(demo, args);
        }

        /// <summary>
        /// Sets the event's Key by reflection and passes the event straight to Demo's OnKeyDown,
        /// without a real keyboard.
        /// </summary>
        static void Press(Demo demo, Key key) {
            var args = new KeyboardKeyEventArgs();
            typeof(KeyboardKeyEventArgs).GetProperty("Key").SetValue(args, key);
            Call(demo, "OnKeyDown", args);
        }

        [Fact]
        public void StartsAndDrawsSpheres() {
            var pixels = new byte[640 * 360 * 3];
            Run(demo => {
                GL.ReadBuffer(ReadBufferMode.Back);
                GL.ReadPixels(0, 0, 640, 360, PixelFormat.Rgb, PixelType.UnsignedByte, pixels);
                return true;
            });
            // Packs each pixel into 0xRRGGBB, so 255, 0, 0 becomes 0xFF0000. More than one colour
            // shows that something other than a plain clear was drawn.
            var colours = Enumerable.Range(0, 640 * 360).Select(i => pixels[3 * i] << 16 | pixels[3 * i + 1] << 8 | pixels[3 * i + 2]).Distinct().ToList();
            Assert.True(colours.Count > 1);
            Assert.DoesNotContain(0xFF0000, colours);
        }

        [Fact]
        public void KeySSavesTracksAndEscapeQuits() {
            int frames = Run(demo => {
                // Exactly ten sync tracks are expected. Each one is deleted before S is pressed,
                // so the byte comparison passes only if S writes every file again with its
                // original content.
                var tracks = Directory.GetFiles("data", "sync_*.track").ToDictionary(f => f, File.ReadAllBytes);
                Assert.Equal(10, tracks.Count);
                foreach (var track in tracks.Keys)
                    File.Delete(track);
                Press(demo, Key.S);
                foreach (var track in tracks)
                    Assert.Equal(track.Value, File.ReadAllBytes(track.Key));
                Press(demo, Key.Escape);
                return false;
            });
            // A count under 100 shows that Escape ended the run, not the 100-update limit in Run.
            Assert.True(frames < 100);
        }

        [Fact]
        public void SeeksAndPausesTheMusic() {
            Run(demo => {
                int stream = (int)typeof(Demo).GetField("_stream", Private).GetValue(demo);
                Call(demo, "bass_pause", stream, true);
                Assert.False((bool)Call(demo, "bass_is_playing", stream));
                // Row 80 must map to 6 seconds of music, checked to three decimal places through
                // the stream's byte position.
                Call(demo, "bass_set_row", stream, 80);
                Assert.Equal(6, Bass.BASS_ChannelBytes2Seconds(stream, Bass.BASS_ChannelGetPosition(stream, BASSMode.BASS_POS_BYTES)), 3);
                Thread.Sleep(200);
                // While paused, the row must still read 80 after 0.2 s.
                Assert.Equal(80, (double)Call(demo, "bass_get_row", stream), 3);
                Call(demo, "bass_pause", stream, false);
                Assert.True((bool)Call(demo, "bass_is_playing", stream));
                Thread.Sleep(200);
                // After resuming, at least one more row must pass in 0.2 s.
                Assert.True((double)Call(demo, "bass_get_row", stream) > 81);
                return true;
            });
        }

        [Fact]
        public void FailsToLoadWithoutTheTune() {
            // Assert.Throws passes only when the thrown type is exactly Exception, not a subclass
            // of it.
            Assert.Throws<Exception>(() => Run(demo => true, data => File.Delete(Path.Combine(data, "tune.mp3"))));
        }
    }
}
