/*
 * Drives the Media Foundation sink writer through raw COM v-table calls to write an H.264 MP4. The
 * constructor sets up the session, the output and input stream types and starts writing. Each
 * Write converts one RGB24 frame to NV12 in a reused buffer, wraps it in a timed sample and hands
 * it over. Finish writes the file's index and ends writing, so calls go constructor, any number of
 * Write, then Finish.
 */
using System.Runtime.InteropServices;

namespace JalneLor.App.Media;

/// <summary>Where the frames of a video go: RGB24 images, top row first, then the end of the file.</summary>
public interface IVideoSink : IDisposable
{
    void Write(byte[] rgb);
    void Finish();
}

/// <summary>The Media Foundation sink writer's side of the MP4 encoder: start, stream types, samples, finish.</summary>
internal sealed unsafe partial class Mp4Sink
{
    public Mp4Sink(string path, int width, int height, int fps)
    {
        _w = width; _h = height;
        _nv12 = new byte[width * height * 3 / 2];
        // At 30 fps each frame lasts 10_000_000 / 30 = 333_333 units; an fps of zero or below
        // counts as 1.
        _duration = 10_000_000L / Math.Max(1, fps);              // in 100 ns units
        Check(MFStartup(MfVersion, 0));
        _started = true;
        try
        {
            Check(MFCreateSinkWriterFromURL(path, 0, 0, out _writer));
            // The bitrate below gives, for 1920×1080 at 30 fps, 1920 × 1080 × 30 / 5 = 12_441_600
            // bit/s; the long product cannot overflow before the clamp to int.MaxValue.
            var output = MediaType(H264, width, height, fps);
            try
            {
                // About 0.2 bit a pixel a frame: a sharp turntable without a huge file.
                Check(Call(output, SetUInt32, AvgBitrate, (uint)Math.Min(int.MaxValue, (long)width * height * fps / 5)));
                uint stream;
                // AddStream returns the stream index that the input type and every WriteSample
                // name.
                Check(((delegate* unmanaged[Stdcall]<nint, nint, uint*, int>)Slot(_writer, AddStream))(_writer, output, &stream));
                _stream = stream;
            }
            finally { Marshal.Release(output); }
            // The encoder is fed NV12, the layout Nv12From produces, and turns it into the H.264
            // stream set above.
            var input = MediaType(Nv12, width, height, fps);
            try { Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, nint, int>)Slot(_writer, SetInputMediaType))(_writer, _stream, input, 0)); }
            finally { Marshal.Release(input); }
            // BeginWriting comes last, after both media types are set.
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(_writer, BeginWriting))(_writer));
        }
        catch { Dispose(); throw; }
    }

    /// <summary>Encodes one RGB24 frame.</summary>
    public void Write(byte[] rgb)
    {
        if (_finished) throw new InvalidOperationException("Vidéo déjà terminée.");
        // The NV12 array is sized once in the constructor: a full luma plane plus interleaved
        // chroma at half size, so 640×480 takes 460_800 bytes.
        Nv12From(rgb, _w, _h, _nv12);
        Check(MFCreateMemoryBuffer((uint)_nv12.Length, out var buffer));
        try
        {
            byte* data; uint max, current;
            Check(((delegate* unmanaged[Stdcall]<nint, byte**, uint*, uint*, int>)Slot(buffer, Lock))(buffer, &data, &max, &current));
            Marshal.Copy(_nv12, 0, (nint)data, _nv12.Length);
            // The buffer is unlocked before its length is set.
            Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(buffer, Unlock))(buffer));
            Check(((delegate* unmanaged[Stdcall]<nint, uint, int>)Slot(buffer, SetCurrentLength))(buffer, (uint)_nv12.Length));
            Check(MFCreateSample(out var sample));
            try
            {
                Check(((delegate* unmanaged[Stdcall]<nint, nint, int>)Slot(sample, AddBuffer))(sample, buffer));
                // Times come from the frame count: at 30 fps the fourth frame (index 3) starts at
                // 3 × 333_333 = 999_999.
                Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, SetSampleTime))(sample, _frame * _duration));
                Check(((delegate* unmanaged[Stdcall]<nint, long, int>)Slot(sample, SetSampleDuration))(sample, _duration));
                Check(((delegate* unmanaged[Stdcall]<nint, uint, nint, int>)Slot(_writer, WriteSample))(_writer, _stream, sample));
                // The counter moves on only after WriteSample succeeded, so a failed frame leaves
                // no gap in the times.
                _frame++;
            }
            finally { Marshal.Release(sample); }
        }
        finally { Marshal.Release(buffer); }
    }

    /// <summary>Writes the file's index; nothing more can be written after.</summary>
    public void Finish()
    {
        // A second Finish does nothing; a Write after it throws.
        if (_finished) return;
        _finished = true;
        Check(((delegate* unmanaged[Stdcall]<nint, int>)Slot(_writer, FinalizeWriter))(_writer));
    }

    // IMFAttributes setters through the v-table.
    private static int Call(nint com, int slot, Guid key, Guid value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, Guid*, int>)Slot(com, slot))(com, &key, &value);
    /// <summary>
    /// The overloads match the setter's value type, since each setter slot takes a different
    /// argument type.
    /// </summary>
    private static int Call(nint com, int slot, Guid key, uint value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, uint, int>)Slot(com, slot))(com, &key, value);
    private static int Call(nint com, int slot, Guid key, ulong value) =>
        ((delegate* unmanaged[Stdcall]<nint, Guid*, ulong, int>)Slot(com, slot))(com, &key, value);
}
