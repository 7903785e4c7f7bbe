using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>
    /// The floors of the signed update channel, kept between runs so a replayed older key
    /// certificate or release is refused: the highest key epoch and release seq accepted so far.
    /// Stored as <c>{"keyEpoch":3,"minSeq":12}</c> in the user's Sylevik state folder. A file that
    /// exists but cannot be read is not trusted: its floors could have been anything.
    /// </summary>
    public sealed class UpdateState
    {
        private readonly string _path;

        internal UpdateState(string path, bool trusted, int keyEpoch, long minSeq)
        {
            _path = path;
            IsTrusted = trusted;
            KeyEpoch = keyEpoch;
            MinSeq = minSeq;
        }

        /// <summary>The folder the running program was started from.</summary>
        public static string ProgramDirectory
        {
            get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
        }

        internal static string DefaultPath
        {
            get
            {
                return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Sylevik", "state", "update-state.json");
            }
        }

        public bool IsTrusted { get; private set; }
        public int KeyEpoch { get; private set; }
        public long MinSeq { get; private set; }

        public static UpdateState Load()
        {
            return Load(DefaultPath);
        }

        internal static UpdateState Load(string path)
        {
            if (!File.Exists(path)) return new UpdateState(path, true, 0, 0);
            try
            {
                Dictionary<string, object> root = Json.ParseObject(File.ReadAllText(path, Encoding.UTF8));
                int? epoch = Json.GetNullableInt(root, "keyEpoch");
                long? seq = Json.GetNullableLong(root, "minSeq");
                if (epoch == null || seq == null || epoch.Value < 0 || seq.Value < 0) return new UpdateState(path, false, 0, 0);
                return new UpdateState(path, true, epoch.Value, seq.Value);
            }
            catch (Exception)
            {
                return new UpdateState(path, false, 0, 0);
            }
        }

        /// <summary>Moves the key floor up to <paramref name="epoch"/>; never down.</summary>
        internal bool RaiseKeyEpoch(int epoch)
        {
            if (epoch <= KeyEpoch) return false;
            KeyEpoch = epoch;
            return true;
        }

        /// <summary>Moves the release floor up to <paramref name="seq"/>; true when it moved.</summary>
        public bool RaiseMinSeq(long seq)
        {
            if (seq <= MinSeq) return false;
            MinSeq = seq;
            return true;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            AtomicFile.WriteAllText(_path,
                "{\"keyEpoch\":" + KeyEpoch.ToString(CultureInfo.InvariantCulture)
                + ",\"minSeq\":" + MinSeq.ToString(CultureInfo.InvariantCulture) + "}",
                new UTF8Encoding(false));
        }
    }
}
