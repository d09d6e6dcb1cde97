/*
 * Plays an MP3 through BASS and draws each frame as one full-screen quad, with a fragment shader
 * fed by RocketNet sync tracks that are sampled at the music's current row. OnLoad must run first:
 * it starts BASS, opens the stream, wires the Device's seek, pause and playing callbacks to that
 * stream, fetches the named tracks, builds fixed noise and compiles the shader. OnRenderFrame then
 * turns the playback position into a row and evaluates every track there. It rebuilds the sphere
 * data from a seeded Random and uploads it as uniforms, together with FFT levels. S saves the
 * tracks and Escape quits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using OpenTK;
using OpenTK.Graphics.OpenGL;
using OpenTK.Input;
using RocketNet;
using Un4seen.Bass;

using System.Windows.Forms;

namespace Supervoid {
	class Demo : GameWindow {
        /// <summary>
        /// Sphere positions and materials are rebuilt every frame and padded to at least 10 entries
        /// before upload.
        /// </summary>
        List<Vector3> _spheres = new List<Vector3>();
        List<Vector4> _sphereMaterials = new List<Vector4>();
        /// <summary>
        /// Filled once in OnLoad with 60 random vectors in [-1, 1).
        /// </summary>
        List<Vector3> _noise = new List<Vector3>();
        private const bool isPlayer = true;
        int _prog;

        Device _device;
        Track _camDist, _camAngle, _camHeight,
            _seed, _spread, _radius, _sphereCount,
            _distorter, _pulse, _fader
            ;
        const float bpm = 100; //beats per minute
        const int rpb = 8; //rows per beat
        /// <summary>
        /// 100 / 60 * 8 gives about 13.33 rows per second, so 3 seconds of audio is row 40.
        /// </summary>
        const double row_rate = bpm / 60 * rpb;
        int _stream;
        double _row;

        #region main
        static void Main() {
			using (var d = new Demo())
				d.Run();
        }
        #endregion

        /// <summary>
        /// Converts the stream's byte position to seconds and then to a fractional row; 1.5 s gives
        /// row 20.
        /// </summary>
        double bass_get_row(int stream) {
            var p = Bass.BASS_ChannelGetPosition(stream, BASSMode.BASS_POS_BYTES);
            var t = Bass.BASS_ChannelBytes2Seconds(stream, p);
            return t * row_rate;
        }

        void bass_pause(int stream, bool pause) {
            if (pause)
                Bass.BASS_ChannelPause(stream);
            else
                Bass.BASS_ChannelPlay(stream, false);
        }

        /// <summary>
        /// Inverse of bass_get_row, used when the Device seeks: row 40 becomes 3 s, then a byte
        /// offset.
        /// </summary>
        void bass_set_row(int stream, int row) {
            long pos = Bass.BASS_ChannelSeconds2Bytes(stream, row / row_rate);
            Bass.BASS_ChannelSetPosition(stream, pos, BASSMode.BASS_POS_BYTES);
        }

        bool bass_is_playing(int stream) {
            return Bass.BASS_ChannelIsActive(stream) == BASSActive.BASS_ACTIVE_PLAYING;
        }

        protected override void OnLoad(EventArgs e) {
            base.OnLoad(e);

            // init sound engine
            if (!Bass.BASS_Init(-1/*default sound device*/, 44100/*sample frequency*/, BASSInit.BASS_DEVICE_DEFAULT/*flags*/, this.WindowInfo.Handle))
                MessageBox.Show("Failed to init bass");
            _stream = Bass.BASS_StreamCreateFile("data/tune.mp3", 0, 0, BASSFlag.BASS_SAMPLE_FLOAT);
            //connect Bass to Device
            _device = new Device("data/sync", isPlayer);
            // These handlers let the sync Device drive the music's position and play state, and
            // query that state.
            _device.SetRow += (row) => bass_set_row(_stream, row);
            _device.Pause += (pause) => bass_pause(_stream, pause);
            _device.IsPlaying += () => bass_is_playing(_stream);

            _camDist = _device.GetTrack("camDist");
            _camAngle = _device.GetTrack("camAngle");
            _camHeight = _device.GetTrack("camHeight");
            _seed = _device.GetTrack("seed");
            _spread = _device.GetTrack("spread");
            _radius = _device.GetTrack("radius");
            _sphereCount = _device.GetTrack("sphereCount");
            _distorter = _device.GetTrack("distorter");
            _pulse = _device.GetTrack("pulse");
            _fader = _device.GetTrack("fader");
            // Fixed seed 3, so the noise is the same on every run.
            var rnd = new Random(3);
            for (int i = 0; i < 60; i++)
                _noise.Add(new Vector3((float)rnd.NextDouble() * 2 - 1, (float)rnd.NextDouble() * 2 - 1, (float)rnd.NextDouble() * 2 - 1));

            Title = "Demo!";
            Width = 640;
            // 640 * 9 / 16 gives 360 for a 16:9 window.
            Height = Width * 9 / 16;

            var shader = GL.CreateShader(ShaderType.FragmentShader);
            GL.ShaderSource(shader, File.ReadAllText("data/shader.frag"));
            GL.CompileShader(shader);
            var info = GL.GetShaderInfoLog(shader);
            // A compile log containing "ERROR" ends OnLoad early, so the program is never linked
            // and the music is never started.
            if (info.Contains("ERROR")) {
                MessageBox.Show(info);
                return;
            }

            _prog = GL.CreateProgram();
            GL.AttachShader(_prog, shader);
            GL.LinkProgram(_prog);

            info = GL.GetProgramInfoLog(_prog);
            if (info.Contains("ERROR")) {
                MessageBox.Show(info);
                return;
            }

            // Playback starts only after the shader has linked; a failed play throws.
            Bass.BASS_Start();
            if (!Bass.BASS_ChannelPlay(_stream, false))
                throw new Exception();
        }

        protected override void OnKeyDown(KeyboardKeyEventArgs e) {
            base.OnKeyDown(e);

            if (e.Key == Key.S) {
                // S writes the current track data through the Device.
                _device.SaveTracks();
            }

            if (e.Key == Key.Escape) {
                Exit();
            }
        }

        protected override void OnRenderFrame(FrameEventArgs e) {
            base.OnRenderFrame(e);

            float[] levels = new float[512];
            // BASS_DATA_FFT1024 requests a 1024-sample FFT from BASS, which fills 512 floats.
            Bass.BASS_ChannelGetData(_stream, levels, (int)BASSData.BASS_DATA_FFT1024);
            _row = bass_get_row(_stream);
            var time = _row / row_rate;

            float camDist = _camDist.GetValue((float)_row);
            float camAngle = _camAngle.GetValue((float)_row);
            float camHeight = _camHeight.GetValue((float)_row);
            // Truncated to int, so any fractional seed between two integers gives the same layout.
            int seed = (int)_seed.GetValue((float)_row);
            float spread = _spread.GetValue((float)_row);
            float radius = _radius.GetValue((float)_row);
            var sphereCount = (int)_sphereCount.GetValue((float)_row);
            var pulse = _pulse.GetValue((float)_row);
            var distorter = _distorter.GetValue((float)_row);
            var fader = _fader.GetValue((float)_row);
            // While the seed stays the same, the same sequence comes out each frame, so the
            // spheres stay still. Positions are drawn before materials, so reordering the loops
            // changes both.
            var rnd = new Random(seed);
            _spheres.Clear();
            // Each coordinate is [0, 1) * spread - spread / 2; with spread 4 this gives [-2, 2).
            for (int i = 0; i < sphereCount; i++)
                _spheres.Add(new Vector3((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble()) * spread - new Vector3(spread / 2f));

            _sphereMaterials.Clear();
            // xyz are random values in [0, 1), and w is radius times a factor in [1, 2).
            for (int i = 0; i < sphereCount; i++)
                _sphereMaterials.Add(new Vector4((float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)rnd.NextDouble(), (float)(rnd.NextDouble() + 1) * radius));

            // Padding with zeros keeps the uploaded arrays non-empty, which the ToArray()[0] calls
            // below need. Counts above 10 are uploaded in full.
            while (_spheres.Count < 10) {
                _spheres.Add(new Vector3(0));
                _sphereMaterials.Add(new Vector4(0));
            }

            // Places the camera on a circle of radius camDist around the y axis at height
            // camHeight; angle 0 gives (0, camHeight, camDist).
            Vector3 cam = new Vector3((float)Math.Sin(camAngle) * camDist, camHeight, (float)Math.Cos(camAngle) * camDist);

            //Draw stuff here~
            GL.ClearColor(1f, 0f, 0f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);

            GL.UseProgram(_prog);

            var loc_res = GL.GetUniformLocation(_prog, "res");
            var loc_spheres = GL.GetUniformLocation(_prog, "spheres");
            var loc_sphereMaterials = GL.GetUniformLocation(_prog, "sphereMaterials");
            var loc_cam = GL.GetUniformLocation(_prog, "cam");
            var loc_time = GL.GetUniformLocation(_prog, "time");
            var loc_noise = GL.GetUniformLocation(_prog, "noise");
            var loc_levels = GL.GetUniformLocation(_prog, "levels");
            var loc_pulse = GL.GetUniformLocation(_prog, "pulse");
            var loc_fader = GL.GetUniformLocation(_prog, "fader");
            var loc_distorter = GL.GetUniformLocation(_prog, "distorter");
            // The ref to the first element's X passes the copied array as contiguous floats; the
            // count is the number of vec3 elements.
            GL.Uniform3(loc_spheres, _spheres.Count, ref _spheres.ToArray()[0].X);
            GL.Uniform4(loc_sphereMaterials, _sphereMaterials.Count, ref _sphereMaterials.ToArray()[0].X);
            GL.Uniform3(loc_noise, _noise.Count, ref _noise.ToArray()[0].X);
            GL.Uniform3(loc_cam, cam);
            GL.Uniform1(loc_time, (float)time);
            GL.Uniform1(loc_fader, fader);
            GL.Uniform1(loc_pulse, pulse);
            GL.Uniform1(loc_distorter, distorter);
            // Only the first 10 of the 512 FFT bins are sent.
            GL.Uniform1(loc_levels, 10, ref levels[0]);
            GL.Uniform2(loc_res, new Vector2(Width, Height));

            GL.Viewport(0, 0, Width, Height);
            // The quad covers the whole -1..1 range, so the fragment shader runs for every pixel
            // of the viewport.
            GL.Begin(PrimitiveType.Quads);
            GL.Vertex2(-1, -1);
            GL.Vertex2(+1, -1);
            GL.Vertex2(+1, +1);
            GL.Vertex2(-1, +1);
            GL.End();

            SwapBuffers();
        }
    }
}
