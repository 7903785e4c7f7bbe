using System;
using QRCoder;

namespace Sylevik.App.Ui
{
    // Encodes text as QR modules through the QRCoder package (error correction M; UTF-8 when
    // the text needs it). The result is indexed [column, row] without the quiet zone: the views
    // draw their own margin.
    internal static class QrCode
    {
        public static bool TryEncode(string value, out bool[,] modules)
        {
            modules = null;
            if (string.IsNullOrEmpty(value)) return false;
            try
            {
                using (QRCodeGenerator generator = new QRCodeGenerator())
                using (QRCodeData data = generator.CreateQrCode(value, QRCodeGenerator.ECCLevel.M))
                {
                    // ModuleMatrix holds rows with a 4-module quiet zone on every side.
                    const int quiet = 4;
                    int n = data.ModuleMatrix.Count - quiet * 2;
                    if (n <= 0) return false;
                    bool[,] result = new bool[n, n];
                    for (int row = 0; row < n; row++)
                        for (int col = 0; col < n; col++)
                            result[col, row] = data.ModuleMatrix[row + quiet][col + quiet];
                    modules = result;
                    return true;
                }
            }
            catch (Exception)
            {
                // Text longer than the largest QR version holds cannot be shown as a code.
                return false;
            }
        }
    }
}
