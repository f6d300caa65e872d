/*
 * Picks display colors for an alert row: background by first matching event phrase, then severity,
 * else white; text color contrasts with it.
 */
using System;
using System.Drawing;
using System.Linq;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Services;

public static class ColorRuleService
{
    public static Color GetBackColor(AlertRow alert)
    {
        var evt = alert.Event ?? string.Empty;
        // Event checks run in order and use case-sensitive substring matching, so they win over
        // severity; a Tornado Watch with Severe severity stays Goldenrod.
        if (evt.Contains("Tornado Warning")) return Color.FromArgb(180, 0, 0);
        if (evt.Contains("Severe Thunderstorm Warning")) return Color.DarkOrange;
        if (evt.Contains("Flash Flood Warning")) return Color.ForestGreen;
        if (evt.Contains("Tornado Watch")) return Color.Goldenrod;

        var severity = alert.Severity ?? string.Empty;
        if (severity.Equals("Extreme", StringComparison.OrdinalIgnoreCase)) return Color.DarkRed;
        if (severity.Equals("Severe", StringComparison.OrdinalIgnoreCase)) return Color.IndianRed;

        return Color.White;
    }

    public static Color GetForeColor(AlertRow alert)
    {
        var back = GetBackColor(alert);
        return back == Color.White ? Color.Black : Color.White;
    }
}
