/*
 * Plays live audio from the selected camera stream through a replaceable output, with every piece
 * of state guarded by one lock. Push accepts only 8 kHz mono frames for the selected key. It marks
 * audio as available, records the codec, and writes to the output only after Enable has succeeded.
 * Availability lapses after more than 3000 clock units without a frame, which is 3 seconds on the
 * default tick clock. Selecting or resetting a stream stops the output, so playback must be
 * enabled again.
 */
using NAudio.Wave;
using IxveLia.HikProtocol;

namespace EvteVik.Desktop.Services;

public sealed record FocusAudioState(bool Available, bool Enabled, string? Codec, string? Error);

public sealed class FocusAudio : IDisposable
{
    private readonly object _gate = new();
    private readonly Func<IAudioOutput> _factory;
    private readonly Func<long> _clock;
    private string? _key;
    private string? _codec;
    private string? _error;
    private long _last;
    private bool _available;
    private bool _enabled;
    private IAudioOutput? _output;

    public FocusAudio(Func<IAudioOutput>? factory = null, Func<long>? clock = null)
    {
        _factory = factory ?? (() => new PcmSpeaker());
        _clock = clock ?? (() => Environment.TickCount64);
    }

    public FocusAudioState State
    {
        get
        {
            lock (_gate)
            {
                // Expire runs first, so a stream that has gone silent reports unavailable even
                // when no new frame has arrived to notice it.
                Expire();
                return new(_available, _enabled, _codec, _error);
            }
        }
    }

    public void Select(string? key)
    {
        lock (_gate)
        {
            Stop();
            _key = key;
            _available = false;
            _codec = _error = null;
        }
    }

    public void ResetStream(string key)
    {
        lock (_gate)
            if (_key == key)
            {
                Stop();
                _available = false;
                _codec = _error = null;
            }
    }

    public bool Enable(bool enabled)
    {
        lock (_gate)
        {
            Expire();
            if (!enabled)
            {
                Stop();
                return false;
            }
            // Enabling succeeds only while a stream is selected and has sent a frame recently.
            // Otherwise it returns false and stays off.
            _enabled = _key is not null && _available;
            _error = null;
            return _enabled;
        }
    }

    public void Push(string key, HikAudioFrame frame)
    {
        lock (_gate)
        {
            // A valid frame carries 2 to 8000 bytes, and the count must be even so it holds whole
            // 16-bit samples. That is at most half a second at 8 kHz mono.
            if (_key != key || frame.SampleRate != 8000 || frame.Channels != 1 || frame.Pcm16.Length is < 2 or > 8000 ||
                (frame.Pcm16.Length & 1) != 0) return;
            Expire();
            _last = _clock();
            _available = true;
            _codec = frame.Codec;
            if (!_enabled) return;
            try
            {
                // The output is created on the first enabled frame. If the factory or the write
                // fails, playback stops and a retry message is left in Error.
                _output ??= _factory();
                _output.Write(frame.Pcm16);
            }
            catch (Exception)
            {
                Stop();
                _error = "Nie można odtworzyć dźwięku na urządzeniu wyjściowym. Kliknij, aby spróbować ponownie.";
            }
        }
    }

    private void Expire()
    {
        if (_available && _clock() - _last > 3000)
        {
            Stop();
            _available = false;
        }
    }

    private void Stop()
    {
        _enabled = false;
        // The output is detached before disposal, so a Dispose that throws still leaves no output
        // attached.
        var speaker = _output;
        _output = null;
        try { speaker?.Dispose(); } catch { }
    }

    public void Dispose() => Select(null);
}

internal sealed class PcmSpeaker : IAudioOutput
{
    private readonly BufferedWaveProvider _buffer = new(new WaveFormat(8000, 16, 1), TimeSpan.FromMilliseconds(500))
    { DiscardOnBufferOverflow = true };
    private readonly WaveOut _device = new() { BufferMilliseconds = 120, NumberOfBuffers = 3 };
    public PcmSpeaker()
    {
        try
        {
            _device.Init(_buffer);
            _device.Play();
        }
        catch
        {
            _device.Dispose();
            throw;
        }
    }
    public void Write(byte[] pcm)
    {
        // When more than 250 ms of audio is queued, the queue is dropped so playback does not
        // drift behind the live stream.
        if (_buffer.BufferedDuration > TimeSpan.FromMilliseconds(250)) _buffer.ClearBuffer();
        _buffer.AddSamples(pcm, 0, pcm.Length);
    }
    public void Dispose()
    {
        try { _device.Stop(); }
        finally
        {
            _device.Dispose();
            _buffer.ClearBuffer();
        }
    }
}
