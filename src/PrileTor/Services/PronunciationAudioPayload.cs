namespace WELVORO.Windows.Services;

/// <summary>Audio bytes and their media type, which picks the file extension for playback.</summary>
internal sealed record PronunciationAudioPayload(byte[] Data, string MediaType);
