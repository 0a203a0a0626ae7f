/*
 * Writes RGB24 frames to a video file, trying an H.264 MP4 through Media Foundation first and
 * falling back to a hand-built AVI with one JPEG per frame. If the MP4 sink's constructor throws,
 * Create deletes the partial file and opens an AVI sink on the same name with an .avi extension,
 * so callers must use the path it returns. The MP4 sink calls COM methods by raw vtable index and
 * provides an RGB24-to-NV12 converter for the encoder. The AVI sink writes its headers with zero
 * placeholders and remembers their positions. It then appends frame chunks, and Finish patches the
 * sizes and counts.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media.Imaging;
using Point = System.Windows.Point;
using Size = System.Windows.Size;

namespace JalneLor.App.Media;

/// <summary>Écriture vidéo (MP4 H.264 ; sinon AVI MJPEG de repli).</summary>
public static class VideoFile
{
    public static (IVideoSink Sink, string Path) Create(string path, int width, int height, int fps)
    {
        try { return (new Mp4Sink(path, width, height, fps), path); }
        catch (Exception ex)
        {
            App.Log(new InvalidOperationException("Vidéo MP4 impossible (encodeur H.264 de Windows absent ?) : écrite en AVI.", ex));
            // Deletion errors are ignored, so a leftover file never blocks the fallback.
            try { File.Delete(path); } catch { }
            var avi = Path.ChangeExtension(path, ".avi");
            // Any exception, not only a missing encoder, leads here; the AVI constructor can still
            // throw in turn.
            return (new MjpegAviSink(avi, width, height, fps), avi);
        }
    }
}

/// <summary>Encodeur Media Foundation : sort un fichier .mp4 (H.264).</summary>
internal sealed partial class Mp4Sink : IVideoSink
{
    private static readonly Guid MajorType = new("48eba18e-f8c9-4687-bf11-0a74c9f96a8f"); // MF_MT_MAJOR_TYPE
    private static readonly Guid SubType = new("f7e34c9a-42e8-4714-b74b-cb29d72c35e5");   // MF_MT_SUBTYPE
    private static readonly Guid Video = new("73646976-0000-0010-8000-00aa00389b71");    // MFMediaType_Video
    private static readonly Guid H264 = new("34363248-0000-0010-8000-00aa00389b71");     // MFVideoFormat_H264
    private static readonly Guid Nv12 = new("3231564e-0000-0010-8000-00aa00389b71");     // MFVideoFormat_NV12
    private static readonly Guid AvgBitrate = new("20332624-fb0d-4d9e-bd0d-cbf6786c102e");
    private static readonly Guid InterlaceMode = new("e2724bb8-e676-4806-b4b2-a8d6efb44ccd");
    private static readonly Guid FrameSize = new("1652c33d-d6b2-4012-b834-72030849a37d");
    private static readonly Guid FrameRate = new("c459a2e8-3d2c-4e44-b132-fee5156c7bb0");
    private static readonly Guid PixelAspect = new("c6376a1e-8d0a-4027-be45-6d9a0ad39bb6");
    // Indices des méthodes des interfaces COM (v-table).
    private const uint MfVersion = 0x00020070; // = (MF_SDK_VERSION 0x0002 << 16) | MF_API_VERSION 0x0070
    /// <summary>
    /// Indices count inherited methods too: IUnknown's three come first, so IMFMediaBuffer::Lock
    /// sits at slot 3.
    /// </summary>
    private const int SetUInt32 = 21;   // IMFAttributes::SetUINT32
    private const int SetUInt64 = 22;   // IMFAttributes::SetUINT64
    private const int SetGuid = 24;     // IMFAttributes::SetGUID
    private const int SetSampleTime = 36;     // IMFSample::SetSampleTime
    private const int SetSampleDuration = 38; // IMFSample::SetSampleDuration
    private const int AddBuffer = 42;         // IMFSample::AddBuffer
    private const int Lock = 3;              // IMFMediaBuffer::Lock
    private const int Unlock = 4;
    private const int SetCurrentLength = 6;
    private const int AddStream = 3;         // IMFSinkWriter::AddStream
    private const int SetInputMediaType = 4;
    private const int BeginWriting = 5;
    private const int WriteSample = 6;
    private const int FinalizeWriter = 11;
    /// <summary>
    /// Value stored in the interlace-mode attribute of each media type built by MediaType.
    /// </summary>
    private const uint Progressive = 2;
    private readonly int _w, _h;
    private readonly byte[] _nv12;
    /// <summary>
    /// Raw COM pointer to the sink writer; Dispose treats zero as "nothing to release".
    /// </summary>
    private nint _writer;
    private uint _stream;
    private long _frame;
    private readonly long _duration;
    /// <summary>
    /// Dispose calls MFShutdown only while this is set and clears it first, so a second Dispose
    /// does not shut down again.
    /// </summary>
    private bool _started;
    private bool _finished;

    [DllImport("mfplat.dll")]
    private static extern int MFStartup(uint version, uint flags);
    [DllImport("mfplat.dll")]
    private static extern int MFShutdown();
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMediaType(out nint type);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateSample(out nint sample);
    [DllImport("mfplat.dll")]
    private static extern int MFCreateMemoryBuffer(uint maxLength, out nint buffer);
    [DllImport("mfreadwrite.dll", CharSet = CharSet.Unicode)]
    private static extern int MFCreateSinkWriterFromURL(string url, nint byteStream, nint attributes, out nint writer);

    /// <summary>
    /// Reads the object's vtable pointer, then the function pointer at the given slot; index 24 in
    /// a 64-bit process reads byte offset 192.
    /// </summary>
    private static nint Slot(nint com, int index) => Marshal.ReadIntPtr(Marshal.ReadIntPtr(com), index * nint.Size);

    /// <summary>
    /// Negative HRESULTs become exceptions; zero and positive success codes pass through.
    /// </summary>
    private static void Check(int hr)
    {
        if (hr < 0) Marshal.ThrowExceptionForHR(hr);
    }

    /// <summary>
    /// If any attribute call fails, the half-configured type is released before rethrowing, so the
    /// caller owns the pointer only on success.
    /// </summary>
    private static nint MediaType(Guid subtype, int width, int height, int fps)
    {
        Check(MFCreateMediaType(out var type));
        try
        {
            Check(Call(type, SetGuid, MajorType, Video));
            Check(Call(type, SetGuid, SubType, subtype));
            Check(Call(type, SetUInt32, InterlaceMode, Progressive));
            // Width goes in the high 32 bits and height in the low; 1920×1080 packs as
            // 0x0000078000000438.
            Check(Call(type, SetUInt64, FrameSize, ((ulong)width << 32) | (uint)height));
            // Frame rate as the ratio fps/1; 30 fps gives numerator 30, denominator 1.
            Check(Call(type, SetUInt64, FrameRate, ((ulong)fps << 32) | 1UL));
            // Pixel aspect 1:1, packed the same way as the frame rate.
            Check(Call(type, SetUInt64, PixelAspect, 1UL << 32 | 1UL));
            return type;
        }
        catch { Marshal.Release(type); throw; }
    }

    /// <summary>RGB24 → NV12 (le format attendu par l'encodeur H.264, matériel ou logiciel).</summary>
    internal static void Nv12From(byte[] rgb, int w, int h, byte[] nv12)
    {
        // Y pour chaque pixel ; U/V pour chaque bloc 2×2 (moyenne).
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                // Three bytes per pixel in R, G, B order; in a 4-wide frame, pixel (2,1) starts at
                // (1*4+2)*3 = 18.
                var i = (y * w + x) * 3;
                double r = rgb[i], g = rgb[i + 1], b = rgb[i + 2];
                // Luma uses the studio range: black gives 16.5, which truncates to 16. White gives
                // 16.5 + 0.8588*255 ≈ 235.49, which truncates to 235.
                nv12[y * w + x] = (byte)Math.Clamp(16.5 + 0.1826 * r + 0.6142 * g + 0.0620 * b, 0, 255);
            }
        // The chroma plane starts right after the w*h luma bytes, so nv12 must hold w*h*3/2 bytes.
        var u = w * h;
        // Width and height must be even, because each step reads a full 2×2 block.
        for (var y = 0; y < h; y += 2)
            for (var x = 0; x < w; x += 2)
            {
                double r = 0, g = 0, b = 0;
                for (var dy = 0; dy < 2; dy++)
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var i = ((y + dy) * w + x + dx) * 3;
                        r += rgb[i]; g += rgb[i + 1]; b += rgb[i + 2];
                    }
                r /= 4; g /= 4; b /= 4;
                // Each chroma row is w bytes of interleaved U,V pairs; in an 8×4 frame, block
                // (4,2) lands at 32 + 1*8 + 4 = 44.
                var o = u + (y / 2) * w + x;
                // Each chroma row's coefficients sum to zero, so any grey block gives 128.5, which
                // truncates to 128 for both U and V.
                nv12[o] = (byte)Math.Clamp(128.5 - 0.1006 * r - 0.3386 * g + 0.4392 * b, 0, 255);
                nv12[o + 1] = (byte)Math.Clamp(128.5 + 0.4392 * r - 0.3989 * g - 0.0403 * b, 0, 255);
            }
    }

    public void Dispose()
    {
        // Releases the writer once; zeroing the pointer makes a second Dispose skip it.
        if (_writer != 0) { Marshal.Release(_writer); _writer = 0; }
        if (_started) { _started = false; MFShutdown(); }
    }
}

/// <summary>Repli : AVI MJPEG (JPEG image-séquence) — ouvrable dans VLC/Media Player.</summary>
internal sealed class MjpegAviSink : IVideoSink
{
    private readonly FileStream _file;
    private readonly BinaryWriter _out;
    private readonly int _w, _h, _fps;
    /// <summary>
    /// Each frame chunk's offset relative to the 'movi' fourcc, with its JPEG size, as needed for
    /// the idx1 index.
    /// </summary>
    private readonly List<(long Offset, int Size)> _index = [];
    /// <summary>
    /// File positions of header fields written as zero placeholders and filled in by Finish.
    /// </summary>
    private readonly long _riffSize, _moviSize, _framesAt, _lengthAt, _maxBytesAt, _bufferAt, _moviStart;
    private int _largest;
    private bool _finished;

    public MjpegAviSink(string path, int width, int height, int fps)
    {
        _w = width;
        _h = height;
        _fps = fps;
        _file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite);
        _out = new BinaryWriter(_file);
        Fourcc("RIFF"); _riffSize = Pos(); _out.Write(0);
        // 192 = 4 ('hdrl') + 8+56 (avih) + 8+116 (strl list); likewise 116 = 4 + 8+56 (strh) +
        // 8+40 (strf).
        Fourcc("AVI "); Fourcc("LIST"); _out.Write(192); Fourcc("hdrl");
        Fourcc("avih"); _out.Write(56);
        // Microseconds per frame by integer division: 30 fps gives 33333; fps 0 would throw.
        _out.Write(1_000_000 / fps); // µs/frame
        _maxBytesAt = Pos(); _out.Write(0); // MaxBytesPerSec : renseigné à la fin
        // 0x10 is the AVI has-index flag, matching the idx1 chunk that Finish appends.
        _out.Write(0); _out.Write(0x10); _framesAt = Pos(); _out.Write(0);
        _out.Write(0); _out.Write(1); _bufferAt = Pos(); _out.Write(0);
        _out.Write(width); _out.Write(height);
        _out.Write(0); _out.Write(0); _out.Write(0); _out.Write(0);
        Fourcc("LIST"); _out.Write(116); Fourcc("strl");
        Fourcc("strh"); _out.Write(56); Fourcc("vids"); Fourcc("MJPG"); _out.Write(0);
        _out.Write((short)0); _out.Write((short)0); _out.Write(0); _out.Write(1); _out.Write(fps); _out.Write(0);
        _lengthAt = Pos(); _out.Write(0); _out.Write(0); _out.Write(-1); _out.Write(0);
        _out.Write((short)0); _out.Write((short)0); _out.Write((short)width); _out.Write((short)height);
        Fourcc("strf"); _out.Write(40);
        _out.Write(40); _out.Write(width); _out.Write(height); _out.Write((short)1); _out.Write((short)24);
        // The image-size field holds the uncompressed RGB24 size, width*height*3.
        Fourcc("MJPG"); _out.Write(width * height * 3); _out.Write(0); _out.Write(0); _out.Write(0); _out.Write(0);
        // _moviStart points at the 'movi' fourcc, and index offsets count from there, so the first
        // frame chunk sits at offset 4.
        Fourcc("LIST"); _moviSize = Pos(); _out.Write(0); _moviStart = Pos();
        Fourcc("movi");
    }

    private long Pos() => _file.Position;
    private void Fourcc(string s) { foreach (var c in s) _out.Write((byte)c); }

    public void Write(byte[] rgb)
    {
        // Stride is w*3, so rgb must hold at least w*h*3 bytes.
        var bmp = BitmapSource.Create(_w, _h, 96, 96, System.Windows.Media.PixelFormats.Rgb24, null, rgb, _w * 3);
        var enc = new JpegBitmapEncoder { QualityLevel = 92 };
        enc.Frames.Add(BitmapFrame.Create(bmp));
        using var ms = new MemoryStream();
        enc.Save(ms);
        var size = (int)ms.Length;
        _index.Add((Pos() - _moviStart, size));
        Fourcc("00dc");
        _out.Write(size);
        ms.Position = 0;
        ms.CopyTo(_file);
        // RIFF chunks are padded to even length; the pad byte is left out of the chunk's size but
        // shifts the next frame's offset.
        if ((size & 1) != 0) _out.Write((byte)0);
        _largest = Math.Max(_largest, size);
    }

    public void Finish()
    {
        // Makes Finish run once; a second pass would append a second index.
        if (_finished) return;
        _finished = true;
        // Marks the end of the movi list, before idx1 is appended.
        var end = Pos();
        Fourcc("idx1");
        // Each index entry is 16 bytes: fourcc, flags, offset, size.
        _out.Write(_index.Count * 16);
        foreach (var (off, size) in _index)
        {
            Fourcc("00dc");
            _out.Write(16); // flags AVIIF_KEYFRAME
            _out.Write((int)off);
            _out.Write(size);
        }
        var fileEnd = Pos();
        void Patch(long at, int value)
        {
            _file.Position = at;
            _out.Write(value);
        }
        // The RIFF size excludes the 'RIFF' fourcc and its own size field, hence minus 8.
        Patch(_riffSize, (int)(fileEnd - 8));
        // Counts from just after the movi size field, which is exactly _moviStart, to the end of
        // the last frame.
        Patch(_moviSize, (int)(end - _moviSize - 4));
        Patch(_framesAt, _index.Count);
        Patch(_lengthAt, _index.Count);
        // Suggested buffer: the largest frame plus its 8-byte chunk header.
        Patch(_bufferAt, _largest + 8);
        // Estimated as the largest frame times fps, capped to int; 200000 bytes at 30 fps gives
        // 6000000.
        Patch(_maxBytesAt, (int)Math.Min(int.MaxValue, (long)_largest * _fps));
        _out.Flush();
    }

    /// <summary>
    /// Disposing the BinaryWriter also closes its FileStream; Dispose does not call Finish, so the
    /// placeholders stay zero unless Finish ran first.
    /// </summary>
    public void Dispose() => _out.Dispose();
}
