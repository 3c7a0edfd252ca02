/*
 * Checks whether a seekable stream holds a recognised image. The file extension decides only SVG,
 * which is judged by its opening text; all other formats are found by matching the first 12 bytes
 * against PNG, JPEG, GIF, BMP, WebP and ICO signatures in that order. PNG and JPEG must also end
 * with their closing marker, which catches truncated files. Any exception becomes a failed result,
 * and the stream position is left wherever the last read stopped.
 */
using System;
using System.IO;
using System.Text;

namespace LensControlService.Utilities;

public static class ImageValidator
{
    public const int MinimumImageSize = 100;

    public static ImageValidationResult ValidateImageFormat(Stream stream, string filePath)
    {
        try
        {
            // A null or extensionless path gives null or empty here, so the file goes on to the
            // signature checks.
            var extension = Path.GetExtension(filePath)?.ToLowerInvariant();
            if (extension == ".svg")
            {
                return ValidateSvgFormat(stream)
                    ? new ImageValidationResult(true)
                    : new ImageValidationResult(false, "SVG file does not contain valid XML/SVG content");
            }

            // Rewinds in case the caller has already read from the stream; a non-seekable stream
            // throws here and ends up as a failed result.
            stream.Position = 0;
            var header = new byte[12];
            var read = stream.Read(header, 0, header.Length);

            // Rejects anything under 4 bytes, so a 2 or 3 byte file never reaches the BMP check
            // even though that check needs only 2 bytes.
            if (read < 4)
            {
                return new ImageValidationResult(false, "File too small to have valid header");
            }

            // PNG: 89 50 4E 47 0D 0A 1A 0A
            if (IsPngHeader(header, read))
            {
                // The header alone would accept a partial download, so the fixed 12-byte IEND
                // trailer must also sit at the very end.
                if (!ValidatePngFooter(stream))
                {
                    return new ImageValidationResult(false, "PNG file missing valid IEND footer (likely partial download)");
                }
                return new ImageValidationResult(true);
            }

            // JPEG: FF D8 FF
            if (IsJpegHeader(header, read))
            {
                if (!ValidateJpegFooter(stream))
                {
                    return new ImageValidationResult(false, "JPEG file missing valid EOI marker (likely partial download)");
                }
                return new ImageValidationResult(true);
            }

            // GIF: 47 49 46 38
            if (IsGifHeader(header, read))
            {
                return new ImageValidationResult(true);
            }

            // BMP: 42 4D
            if (IsBmpHeader(header, read))
            {
                return new ImageValidationResult(true);
            }

            // WebP: 52 49 46 46 ... 57 45 42 50
            if (IsWebPHeader(header, read))
            {
                return new ImageValidationResult(true);
            }

            // ICO: 00 00 01 00
            if (IsIcoHeader(header, read))
            {
                return new ImageValidationResult(true);
            }

            return new ImageValidationResult(false, "Unrecognized image format");
        }
        catch (Exception ex)
        {
            // Turns any exception, such as a read failure, into a failed result carrying its
            // message instead of throwing.
            return new ImageValidationResult(false, $"Exception during validation: {ex.Message}");
        }
    }

    /// <summary>
    /// Reads at most MinimumImageSize (100) bytes, so the XML declaration or svg tag must start
    /// within them; content that opens with a comment or DOCTYPE fails, and an empty stream decodes
    /// to an empty string and fails.
    /// </summary>
    private static bool ValidateSvgFormat(Stream stream)
    {
        stream.Position = 0;
        var buffer = new byte[MinimumImageSize];
        var read = stream.Read(buffer, 0, buffer.Length);

        // Skip BOM if present
        var offset = 0;
        if (read >= 3 && buffer[0] == 0xEF && buffer[1] == 0xBB && buffer[2] == 0xBF)
        {
            offset = 3;
        }

        // TrimStart lets leading whitespace or newlines come before the tag, and the prefix checks
        // ignore case.
        var content = Encoding.UTF8.GetString(buffer, offset, read - offset).TrimStart();
        return content.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase) ||
               content.StartsWith("<svg", StringComparison.OrdinalIgnoreCase);
    }

    private static bool ValidatePngFooter(Stream stream)
    {
        if (stream.Length < 12)
        {
            return false;
        }

        // An IEND chunk carries no data, so its length and CRC never vary and all 12 bytes can be
        // compared as a constant; any bytes after IEND make the check fail.
        stream.Position = stream.Length - 12; // IEND chunk: 4 byte length + "IEND" + 4 byte CRC
        var footer = new byte[12];
        var read = stream.Read(footer, 0, footer.Length);

        return read == 12 &&
               footer[0] == 0x00 && footer[1] == 0x00 && footer[2] == 0x00 && footer[3] == 0x00 &&
               footer[4] == 0x49 && footer[5] == 0x45 && footer[6] == 0x4E && footer[7] == 0x44 &&
               footer[8] == 0xAE && footer[9] == 0x42 && footer[10] == 0x60 && footer[11] == 0x82;
    }

    private static bool ValidateJpegFooter(Stream stream)
    {
        if (stream.Length < 2)
        {
            return false;
        }

        // The file must end exactly in the EOI marker; trailing padding after it fails the check.
        stream.Position = stream.Length - 2;
        var footer = new byte[2];
        var read = stream.Read(footer, 0, footer.Length);

        return read == 2 && footer[0] == 0xFF && footer[1] == 0xD9;
    }

    /// <summary>
    /// Each header check first tests read so that bytes never filled from the stream, which stay
    /// zero, cannot match; this matters most for the ICO check, whose signature contains zeros.
    /// </summary>
    private static bool IsPngHeader(byte[] header, int read)
    {
        return read >= 8 &&
               header[0] == 0x89 && header[1] == 0x50 && header[2] == 0x4E && header[3] == 0x47 &&
               header[4] == 0x0D && header[5] == 0x0A && header[6] == 0x1A && header[7] == 0x0A;
    }

    private static bool IsJpegHeader(byte[] header, int read)
    {
        return read >= 3 && header[0] == 0xFF && header[1] == 0xD8 && header[2] == 0xFF;
    }

    /// <summary>
    /// Only the first four bytes are compared, so the version letters that follow are not checked.
    /// </summary>
    private static bool IsGifHeader(byte[] header, int read)
    {
        return read >= 4 && header[0] == 0x47 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x38;
    }

    private static bool IsBmpHeader(byte[] header, int read)
    {
        return read >= 2 && header[0] == 0x42 && header[1] == 0x4D;
    }

    private static bool IsWebPHeader(byte[] header, int read)
    {
        // Bytes 4 to 7 hold the RIFF size and are skipped; only the container tag and the form tag
        // are compared.
        return read >= 12 &&
               header[0] == 0x52 && header[1] == 0x49 && header[2] == 0x46 && header[3] == 0x46 &&
               header[8] == 0x57 && header[9] == 0x45 && header[10] == 0x42 && header[11] == 0x50;
    }

    private static bool IsIcoHeader(byte[] header, int read)
    {
        return read >= 4 && header[0] == 0x00 && header[1] == 0x00 && header[2] == 0x01 && header[3] == 0x00;
    }
}
