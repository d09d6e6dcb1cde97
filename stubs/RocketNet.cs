// A replacement for RocketNet's player mode (a .NET client of the GNU Rocket sync tracker), which no
// registry serves: it reads and writes the tracker's .track files and interpolates their keys. It
// opens no editor connection, so its SetRow, Pause and IsPlaying events are never raised.
using System;
using System.Collections.Generic;
using System.IO;

namespace RocketNet {
    /// <summary>
    /// Keys come only from the .track files and nothing here adds or changes one, so SaveTracks
    /// writes back each file's bytes as they were read, and a missing file throws from GetTrack.
    /// </summary>
    public class Device {
        readonly string _path;
        readonly List<Track> _tracks = new List<Track>();

        public event Action<int> SetRow;
        public event Action<bool> Pause;
        public event Func<bool> IsPlaying;

        public Device(string path, bool isPlayer) {
            _path = path;
        }

        public Track GetTrack(string name) {
            var track = new Track(_path + "_" + name + ".track");
            _tracks.Add(track);
            return track;
        }

        public void SaveTracks() {
            foreach (var track in _tracks)
                track.Save();
        }
    }

    public class Track {
        enum Interpolation : byte { Step, Linear, Smooth, Ramp }

        struct Key {
            public int Row;
            public float Value;
            public Interpolation Type;
        }

        readonly string _file;
        readonly List<Key> _keys = new List<Key>();

        internal Track(string file) {
            _file = file;
            using (var reader = new BinaryReader(File.OpenRead(file))) {
                int count = reader.ReadInt32();
                for (int i = 0; i < count; i++)
                    _keys.Add(new Key { Row = reader.ReadInt32(), Value = reader.ReadSingle(), Type = (Interpolation)reader.ReadByte() });
            }
        }

        internal void Save() {
            using (var writer = new BinaryWriter(File.Create(_file))) {
                writer.Write(_keys.Count);
                foreach (var key in _keys) {
                    writer.Write(key.Row);
                    writer.Write(key.Value);
                    writer.Write((byte)key.Type);
                }
            }
        }

        public float GetValue(float row) {
            if (_keys.Count == 0)
                return 0;
            int next = _keys.FindIndex(k => k.Row > row);
            if (next == 0)
                return _keys[0].Value;
            if (next < 0)
                return _keys[_keys.Count - 1].Value;
            Key a = _keys[next - 1], b = _keys[next];
            float t = (row - a.Row) / (b.Row - a.Row);
            switch (a.Type) {
                case Interpolation.Step: return a.Value;
                case Interpolation.Smooth: t = t * t * (3 - 2 * t); break;
                case Interpolation.Ramp: t = t * t; break;
            }
            return a.Value + (b.Value - a.Value) * t;
        }
    }
}
