using System;

namespace Sylevik.Core
{
    // One file's existence, bounded head, size and age, as handed in by the caller.
    public sealed class InstallPhasesFileProbe
    {
        /// <summary>
        /// Missing and Unreadable both carry a null Head; only Exists tells them apart.
        /// </summary>
        public static readonly InstallPhasesFileProbe Missing =
            new InstallPhasesFileProbe(false, null, 0, TimeSpan.Zero);

        public static readonly InstallPhasesFileProbe Unreadable =
            new InstallPhasesFileProbe(true, null, 0, TimeSpan.Zero);

        private InstallPhasesFileProbe(bool exists, byte[] head, long size, TimeSpan age)
        {
            Exists = exists;
            Head = head;
            Size = size;
            Age = age;
        }

        // head/size/age are passed by the caller - no filesystem here.
        public static InstallPhasesFileProbe Read(byte[] head, long size, TimeSpan age) =>
            new InstallPhasesFileProbe(true, head ?? new byte[0], size, age);

        public bool Exists { get; private set; }
        public byte[] Head { get; private set; }
        public long Size { get; private set; }
        public TimeSpan Age { get; private set; }

        // The first probe wins when both exist.
        public static InstallPhasesFileProbe Choose(InstallPhasesFileProbe txt, InstallPhasesFileProbe sent)
        {
            // An existing but unreadable txt probe still beats sent. With neither existing, the
            // result is null.
            if (txt != null && txt.Exists)
            {
                return txt;
            }
            return (sent != null && sent.Exists) ? sent : null;
        }
    }
}
