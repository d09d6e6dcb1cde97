// A stand-in for BASS (Un4seen.Bass), the native sound library and its .NET wrapper, which no registry
// serves. It plays no sound: a stream is the MP3 decoded to float samples by NLayer, and its position
// is kept by a clock, where play started plus the wall-clock time played, up to the stream's end.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using NLayer;

namespace Un4seen.Bass {
    /// <summary>
    /// Streams here are numbered 1, 2, 3 in creation order, and every position counts four bytes
    /// per sample and channel whatever flags are given, whereas BASS gives 16-bit samples, two
    /// bytes each, unless BASS_SAMPLE_FLOAT is set.
    /// </summary>
    public enum BASSMode { BASS_POS_BYTES }
    public enum BASSInit { BASS_DEVICE_DEFAULT }
    [Flags] public enum BASSFlag { BASS_SAMPLE_FLOAT = 0x100 }
    public enum BASSActive { BASS_ACTIVE_STOPPED, BASS_ACTIVE_PLAYING, BASS_ACTIVE_PAUSED }
    public enum BASSData { BASS_DATA_FFT1024 = unchecked((int)0x80000002) }

    public static class Bass {
        class Stream {
            public float[] Samples;
            public int Channels, Rate;
            public long StartFrame;
            public bool Paused;
            public readonly Stopwatch Clock = new Stopwatch();

            public long Frames { get { return Samples.Length / Channels; } }

            public long Frame {
                get { return Math.Min(Frames, StartFrame + (long)(Clock.Elapsed.TotalSeconds * Rate)); }
            }
        }

        static readonly Dictionary<int, Stream> _streams = new Dictionary<int, Stream>();

        /// <summary>
        /// Always returns true, unlike BASS, which fails, for instance, when it is already
        /// initialised.
        /// </summary>
        public static bool BASS_Init(int device, int freq, BASSInit flags, IntPtr win) {
            return true;
        }

        public static bool BASS_Start() {
            return true;
        }

        /// <summary>
        /// Offset and length are ignored and the whole file is read from its start, unlike BASS,
        /// which streams only the part of the file that they mark.
        /// </summary>
        public static int BASS_StreamCreateFile(string file, long offset, long length, BASSFlag flags) {
            var samples = new List<float>();
            var stream = new Stream();
            try {
                using (var mp3 = new MpegFile(file)) {
                    stream.Channels = mp3.Channels;
                    stream.Rate = mp3.SampleRate;
                    var buffer = new float[4096];
                    int read;
                    while ((read = mp3.ReadSamples(buffer, 0, buffer.Length)) > 0)
                        samples.AddRange(new ArraySegment<float>(buffer, 0, read));
                }
            } catch (Exception) {
                return 0;
            }
            stream.Samples = samples.ToArray();
            _streams.Add(_streams.Count + 1, stream);
            return _streams.Count;
        }

        public static bool BASS_ChannelPlay(int handle, bool restart) {
            Stream stream;
            if (!_streams.TryGetValue(handle, out stream))
                return false;
            stream.StartFrame = restart ? 0 : stream.Frame;
            stream.Paused = false;
            stream.Clock.Restart();
            return true;
        }

        public static bool BASS_ChannelPause(int handle) {
            Stream stream;
            if (!_streams.TryGetValue(handle, out stream))
                return false;
            stream.StartFrame = stream.Frame;
            stream.Paused = true;
            stream.Clock.Reset();
            return true;
        }

        public static BASSActive BASS_ChannelIsActive(int handle) {
            Stream stream;
            if (!_streams.TryGetValue(handle, out stream) || stream.Frame >= stream.Frames)
                return BASSActive.BASS_ACTIVE_STOPPED;
            if (stream.Paused)
                return BASSActive.BASS_ACTIVE_PAUSED;
            return stream.Clock.IsRunning ? BASSActive.BASS_ACTIVE_PLAYING : BASSActive.BASS_ACTIVE_STOPPED;
        }

        public static long BASS_ChannelGetPosition(int handle, BASSMode mode) {
            Stream stream;
            // A handle that was never created gives -1 here, as in BASS.
            return _streams.TryGetValue(handle, out stream) ? stream.Frame * 4 * stream.Channels : -1;
        }

        public static bool BASS_ChannelSetPosition(int handle, long pos, BASSMode mode) {
            Stream stream;
            if (!_streams.TryGetValue(handle, out stream))
                return false;
            stream.StartFrame = Math.Min(stream.Frames, pos / (4 * stream.Channels));
            if (stream.Clock.IsRunning)
                stream.Clock.Restart();
            return true;
        }

        public static double BASS_ChannelBytes2Seconds(int handle, long pos) {
            Stream stream;
            return _streams.TryGetValue(handle, out stream) ? (double)pos / (4 * stream.Channels * stream.Rate) : -1;
        }

        public static long BASS_ChannelSeconds2Bytes(int handle, double pos) {
            Stream stream;
            return _streams.TryGetValue(handle, out stream) ? (long)(pos * stream.Rate) * 4 * stream.Channels : -1;
        }

        // Fills buffer with the magnitudes of a Hann-windowed 1024-sample FFT of the samples at the
        // current position, channels mixed: 512 floats. Only BASS_DATA_FFT1024 is served.
        public static int BASS_ChannelGetData(int handle, float[] buffer, int length) {
            Stream stream;
            if (!_streams.TryGetValue(handle, out stream) || length != (int)BASSData.BASS_DATA_FFT1024)
                return -1;
            const int n = 1024;
            var re = new double[n];
            var im = new double[n];
            long frame = stream.Frame;
            for (int i = 0; i < n && frame + i < stream.Frames; i++) {
                double sum = 0;
                for (int c = 0; c < stream.Channels; c++)
                    sum += stream.Samples[(frame + i) * stream.Channels + c];
                re[i] = sum / stream.Channels * (0.5 - 0.5 * Math.Cos(2 * Math.PI * i / n));
            }
            Fft(re, im);
            for (int i = 0; i < n / 2; i++)
                buffer[i] = (float)(Math.Sqrt(re[i] * re[i] + im[i] * im[i]) * 4 / n);
            return n * 4 * stream.Channels;
        }

        // In-place iterative radix-2 FFT; the length is a power of two.
        static void Fft(double[] re, double[] im) {
            int n = re.Length;
            for (int i = 1, j = 0; i < n; i++) {
                int bit = n >> 1;
                for (; (j & bit) != 0; bit >>= 1)
                    j ^= bit;
                j |= bit;
                if (i < j) {
                    double t = re[i]; re[i] = re[j]; re[j] = t;
                    t = im[i]; im[i] = im[j]; im[j] = t;
                }
            }
            for (int len = 2; len <= n; len <<= 1) {
                double angle = -2 * Math.PI / len;
                for (int k = 0; k < len / 2; k++) {
                    double wr = Math.Cos(angle * k), wi = Math.Sin(angle * k);
                    for (int i = 0; i < n; i += len) {
                        int a = i + k, b = i + k + len / 2;
                        double xr = re[b] * wr - im[b] * wi, xi = re[b] * wi + im[b] * wr;
                        re[b] = re[a] - xr; im[b] = im[a] - xi;
                        re[a] += xr; im[a] += xi;
                    }
                }
            }
        }
    }
}
