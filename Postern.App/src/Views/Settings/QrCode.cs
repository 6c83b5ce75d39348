using QRCoder;

namespace Postern.App.Views.Settings;

/// <summary>
/// A QR code's modules, without a quiet zone (SettingsUi.Qr draws its own): <c>[x, y]</c> is
/// true for a dark module. Encoded by QRCoder.
/// </summary>
public sealed class QrCode
{
    private readonly QRCodeData _data;
    private readonly int _quiet;

    private QrCode(QRCodeData data)
    {
        _data = data;
        // QRCoder's matrix carries its own quiet zone around the Size x Size symbol.
        Size = 17 + 4 * data.Version;
        _quiet = (data.ModuleMatrix.Count - Size) / 2;
    }

    /// <summary>Modules on a side.</summary>
    public int Size { get; }

    public bool this[int x, int y] => _data.ModuleMatrix[y + _quiet][x + _quiet];

    /// <summary>The text as a QR code, medium error correction.</summary>
    public static QrCode Encode(string text)
    {
        using var generator = new QRCodeGenerator();
        return new QrCode(generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M));
    }
}
