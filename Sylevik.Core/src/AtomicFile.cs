using System.IO;
using System.Text;

namespace Sylevik.Core
{
    /// <summary>Writes a file so that a reader sees either the old or the new text, never half of it.</summary>
    public static class AtomicFile
    {
        public static void WriteAllText(string path, string text, Encoding encoding)
        {
            string temp = path + ".tmp";
            File.WriteAllText(temp, text ?? string.Empty, encoding);
            MoveOver(temp, path);
        }

        public static void WriteAllBytes(string path, byte[] bytes)
        {
            string temp = path + ".tmp";
            File.WriteAllBytes(temp, bytes);
            MoveOver(temp, path);
        }

        private static void MoveOver(string temp, string path)
        {
            if (File.Exists(path))
            {
                File.Replace(temp, path, null);
            }
            else
            {
                File.Move(temp, path);
            }
        }
    }
}
