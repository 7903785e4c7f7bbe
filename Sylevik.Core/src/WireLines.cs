using System;
using System.Collections.Generic;

namespace Sylevik.Core
{
    /// <summary>
    /// Cuts long text into log lines of bounded width, so one record stays readable on the wire.
    /// </summary>
    public static class WireLines
    {
        // Pieces of at most width characters; an empty or null text gives no piece.
        public static IEnumerable<string> Split(string text, int width)
        {
            List<string> pieces = new List<string>();
            if (string.IsNullOrEmpty(text)) return pieces;
            if (width <= 0) width = text.Length;
            for (int i = 0; i < text.Length; i += width)
                pieces.Add(text.Substring(i, Math.Min(width, text.Length - i)));
            return pieces;
        }

        // The last maxLines pieces of the given lines after cutting each to width; blank lines
        // are skipped. The end of a tail carries the failure, so the start is what is dropped.
        public static List<string> PrepareTail(string[] lines, int width, int maxLines)
        {
            List<string> pieces = new List<string>();
            if (lines == null) return pieces;
            foreach (string line in lines)
            {
                if (line == null) continue;
                string trimmed = line.TrimEnd();
                if (trimmed.Length == 0) continue;
                pieces.AddRange(Split(trimmed, width));
            }
            if (maxLines > 0 && pieces.Count > maxLines)
                pieces.RemoveRange(0, pieces.Count - maxLines);
            return pieces;
        }
    }
}
