namespace EvteVik.Desktop.Services;

/// <summary>Where FocusAudio plays 8 kHz mono 16-bit PCM.</summary>
public interface IAudioOutput : IDisposable
{
    void Write(byte[] pcm);
}
