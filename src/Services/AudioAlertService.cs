using System;
using System.Media;
using System.Speech.Synthesis;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Services;

/// <summary>
/// Service for handling audio alerts using TTS (Text-to-Speech) and system sounds
/// </summary>
public sealed class AudioAlertService
{
    /// <summary>
    /// One synthesizer is reused for every announcement.
    /// </summary>
    private readonly SpeechSynthesizer _voice = new();

    /// <summary>
    /// Announces an alert with voice and system sound if it's a severe-weather alert
    /// </summary>
    /// <param name="alert">Alert to announce</param>
    public void Announce(AlertRow alert)
    {
        if (!ShouldAnnounce(alert))
        {
            return;
        }

        SystemSounds.Exclamation.Play();
        // Cancelling queued speech means the newest alert is spoken at once instead of waiting
        // behind older ones.
        _voice.SpeakAsyncCancelAll();
        _voice.SpeakAsync($"New {alert.Event} for {alert.AreaDesc}");
    }

    /// <summary>
    /// Determines if an alert should trigger audio announcement
    /// </summary>
    /// <param name="alert">Alert to check</param>
    /// <returns>True if this is a tornado, severe thunderstorm or flash flood alert</returns>
    private static bool ShouldAnnounce(AlertRow alert)
    {
        // An alert with no event name is never announced.
        var eventName = alert.Event ?? string.Empty;

        // A case-insensitive substring match, so any event name containing one of these four
        // phrases triggers the alert.
        return eventName.Contains("Tornado Warning", StringComparison.OrdinalIgnoreCase)
            || eventName.Contains("Severe Thunderstorm Warning", StringComparison.OrdinalIgnoreCase)
            || eventName.Contains("Flash Flood Warning", StringComparison.OrdinalIgnoreCase)
            || eventName.Contains("Tornado Watch", StringComparison.OrdinalIgnoreCase);
    }
}
