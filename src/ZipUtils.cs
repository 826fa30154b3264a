using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Text;
using ICSharpCode.SharpZipLib.Tar;
using SharpCompress.Compressors.LZMA;

namespace GameLauncherCore;

/// <summary>
/// Decompresses single files and tar archives. LZMA data is in the "alone" format: 5 property
/// bytes, the uncompressed size as 8 little-endian bytes (-1 when unknown), then the stream.
/// </summary>
public static class ZipUtils
{
    public static void DecompressFile(string sourcePath, string targetPath, CompressionFormat format)
    {
        using var source = File.OpenRead(sourcePath);
        using var input = OpenDecompressed(source, format);
        using var output = File.Create(targetPath);
        input.CopyTo(output);
    }

    /// <summary>
    /// Unpacks a tar archive compressed with the given format into targetDirectory.
    /// </summary>
    public static void DecompressFolder(string sourcePath, string targetDirectory, CompressionFormat format)
    {
        using var source = File.OpenRead(sourcePath);
        using var input = OpenDecompressed(source, format);
        using var tarArchive = TarArchive.CreateInputTarArchive(input, Encoding.UTF8);
        tarArchive.ExtractContents(targetDirectory);
    }

    private static Stream OpenDecompressed(Stream source, CompressionFormat format)
    {
        switch (format)
        {
            case CompressionFormat.LZMA:
                var properties = new byte[5];
                var sizeBytes = new byte[8];
                source.ReadExactly(properties);
                source.ReadExactly(sizeBytes);
                var uncompressedSize = BinaryPrimitives.ReadInt64LittleEndian(sizeBytes);
                return new LzmaStream(properties, source, source.Length - source.Position, uncompressedSize);
            case CompressionFormat.GZIP:
                return new GZipStream(source, CompressionMode.Decompress);
            default:
                return source;
        }
    }
}
