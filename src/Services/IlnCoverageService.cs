/*
 * Decides whether an alert touches a fixed coverage area by matching its geocode values against a
 * set of county codes, or the last path segment of each affected zone against a set of zone codes.
 * Both sets compare case-insensitively.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SkywarnIlnLogger.Models;

namespace SkywarnIlnLogger.Services;

public sealed class IlnCoverageService
{
    private static readonly HashSet<string> _countyCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OHC017", "OHC025", "OHC027", "OHC061", "OHC071", "OHC165",
        "INC047", "INC115", "KYC015", "KYC037"
    };

    private static readonly HashSet<string> _zoneCodes = new(StringComparer.OrdinalIgnoreCase)
    {
        "OHZ042", "OHZ043", "OHZ044", "OHZ045", "OHZ046"
    };

    public bool IsInCoverage(AlertRow alert)
    {
        if (alert == null) return false;
        
        if (alert.GeocodeValues.Any(value => _countyCodes.Contains(value)))
            return true;
        
        // Each zone is cut to its text after the last '/', so "zones/forecast/OHZ044" matches
        // "OHZ044".
        if (alert.AffectedZones.Any(zone => _zoneCodes.Contains(ExtractZoneCode(zone))))
            return true;
        
        return false;
    }

    private static string ExtractZoneCode(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return string.Empty;
        }

        var index = value.LastIndexOf('/');
        if (index < 0)
        {
            return value;
        }

        return value[(index + 1)..];
    }
}
