/*
 * Builds a throwaway game for end-to-end tests. Source files go under Root/src. The two data files
 * are zipped into www/SmartBundles/core.zip. game.exe is LZMA-compressed and docs/readme.txt is
 * copied raw, both under www/RepairPatch with a ".lzdat" suffix. LoopbackServer serves www and
 * queues each requested path, so tests can check which URLs a download fetched. A test installs
 * into Install and then calls AssertInstalled to compare the result byte for byte with Originals.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using GameLauncherCore;
using SharpCompress.Compressors.LZMA;

namespace GameLauncherCore.Tests;

/// <summary>
/// Serves a folder over HTTP on 127.0.0.1 and records each requested path. With ChunkDelayMs set,
/// files are sent 1 KB at a time with that delay between chunks.
/// </summary>
internal sealed class LoopbackServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _root;

    public string BaseUrl { get; }
    public ConcurrentQueue<string> Requests { get; } = new();
    public int ChunkDelayMs { get; set; }

    public LoopbackServer(string root)
    {
        _root = root;
        // Binding port 0 lets the OS pick a free port; the probe is then stopped so HttpListener
        // can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        // Fire-and-forget accept loop; it ends when Dispose closes the listener.
        _ = Task.Run(ServeAsync);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            // GetContextAsync throws once the listener is closed, and that ends the loop.
            try { context = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            // Each request runs on its own task, so one slow chunked response doesn't hold up the
            // others.
            _ = Task.Run(() => RespondAsync(context));
        }
    }

    private async Task RespondAsync(HttpListenerContext context)
    {
        // "/RepairPatch/docs/readme.txt.lzdat" becomes "RepairPatch/docs/readme.txt.lzdat". It is
        // recorded before the existence check, so requests that get a 404 also appear in Requests.
        var relative = Uri.UnescapeDataString(context.Request.Url!.AbsolutePath.TrimStart('/'));
        Requests.Enqueue(relative);
        var path = Path.Combine(_root, relative);
        try
        {
            if (!File.Exists(path))
            {
                context.Response.StatusCode = 404;
                return;
            }
            var bytes = await File.ReadAllBytesAsync(path);
            context.Response.ContentLength64 = bytes.Length;
            // With a delay, a 40_000-byte file goes out in 40 writes: 39 of 1024 bytes and a last
            // one of 64. Without a delay, the whole file goes in one write. Math.Max keeps the
            // chunk above zero for an empty file.
            var chunk = ChunkDelayMs > 0 ? 1024 : Math.Max(bytes.Length, 1);
            for (var offset = 0; offset < bytes.Length; offset += chunk)
            {
                await context.Response.OutputStream.WriteAsync(bytes.AsMemory(offset, Math.Min(chunk, bytes.Length - offset)));
                if (ChunkDelayMs > 0)
                {
                    // Flushing pushes each chunk to the client before the pause, so a client sees
                    // the data trickle in and can cancel mid-file.
                    await context.Response.OutputStream.FlushAsync();
                    await Task.Delay(ChunkDelayMs);
                }
            }
        }
        catch (Exception)
        {
            // The client went away (a cancelled download).
        }
        finally
        {
            // Close ends the response, including a 404 with no body. It may throw if the client
            // already disconnected.
            try { context.Response.Close(); } catch (Exception) { }
        }
    }

    public void Dispose() => _listener.Close();
}

/// <summary>
/// A game laid out on a loopback server as the library expects: bundle "core" (data/a.bin,
/// data/b.bin) at SmartBundles/core.zip, game.exe as LZMA and docs/readme.txt plain under
/// RepairPatch/. Manifest is built with the library's own VersionItem, SmartBundleInfo and
/// OnCompressed.
/// </summary>
internal sealed class TestGame : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("glc-").FullName;
    public string Www => Path.Combine(Root, "www");
    public string Install => Path.Combine(Root, "install");
    public LoopbackServer Server { get; }
    public VersionInfo Manifest { get; }
    /// <summary>
    /// Fixed seeds make the binary files the same on every run, and game.exe is repetitive text
    /// that LZMA shrinks well.
    /// </summary>
    public Dictionary<string, byte[]> Originals { get; } = new()
    {
        ["data/a.bin"] = RandomBytes(40_000, 1),
        ["data/b.bin"] = RandomBytes(30_000, 2),
        ["game.exe"] = Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 4000).Select(i => $"line {i}\n"))),
        ["docs/readme.txt"] = Encoding.UTF8.GetBytes("Read me first.\n"),
    };

    public TestGame()
    {
        Directory.CreateDirectory(Www);
        Server = new LoopbackServer(Www);
        var items = new List<VersionItem>();
        foreach (var (path, bytes) in Originals)
        {
            // Sources live under Root/src, outside www, so the server can never serve them
            // directly.
            var source = WriteFile(Path.Combine(Root, "src", path), bytes);
            items.Add(new VersionItem(path, new FileInfo(source)));
        }

        var zipPath = Path.Combine(Directory.CreateDirectory(Path.Combine(Www, "SmartBundles")).FullName, "core.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Zip entry names match the manifest paths, and only these data/ items are tagged as
            // bundle "core".
            foreach (var item in items.Where(i => i.Path.StartsWith("data/")))
            {
                zip.CreateEntryFromFile(Path.Combine(Root, "src", item.Path), item.Path);
                item.BundleId = "core";
            }
        }

        var exe = items.Single(i => i.Path == "game.exe");
        // game.exe is the only item given its compressed file through OnCompressed. readme's
        // .lzdat holds the unchanged bytes.
        exe.OnCompressed(new FileInfo(WriteFile(Path.Combine(Www, "RepairPatch", "game.exe.lzdat"), Lzma(Originals["game.exe"]))));
        WriteFile(Path.Combine(Www, "RepairPatch", "docs", "readme.txt.lzdat"), Originals["docs/readme.txt"]);

        Manifest = new VersionInfo
        {
            Name = "TestGame",
            Version = "1.2.3",
            BaseDownloadURL = Server.BaseUrl,
            CompressionFormat = CompressionFormat.LZMA,
            Files = items,
            SmartBundles = [new SmartBundleInfo("core", 2, new FileInfo(zipPath), 70_000, CompressionFormat.LZMA)],
        };
    }

    public void AssertInstalled()
    {
        foreach (var (path, bytes) in Originals)
            Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Install, path)));
    }

    public static string WriteFile(string path, byte[] bytes)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    public static byte[] RandomBytes(int length, int seed)
    {
        var bytes = new byte[length];
        // A seeded Random gives the same bytes for the same seed and length.
        new Random(seed).NextBytes(bytes);
        return bytes;
    }

    /// <summary>
    /// LZMA "alone" format: 5 property bytes, 8-byte little-endian size, then the stream.
    /// </summary>
    public static byte[] Lzma(byte[] data)
    {
        var body = new MemoryStream();
        byte[] properties;
        // body is read only after the using block ends, so whatever the encoder writes on dispose
        // is included. MemoryStream.ToArray still works after the stream is closed.
        using (var encoder = new LzmaStream(new LzmaEncoderProperties(), false, body))
        {
            encoder.Write(data);
            properties = encoder.Properties;
        }
        // 13 bytes: the 5 property bytes at offsets 0 to 4, then the uncompressed length as a
        // little-endian Int64 at offset 5.
        var header = new byte[13];
        properties.CopyTo(header, 0);
        BinaryPrimitives.WriteInt64LittleEndian(header.AsSpan(5), data.Length);
        return [.. header, .. body.ToArray()];
    }

    public void Dispose()
    {
        // The listener is closed before the folder it serves is deleted.
        Server.Dispose();
        Directory.Delete(Root, true);
    }
}
