/*
 * Represents one transcription record read from a JSON element. FromJson drops entries whose text
 * is empty, only bracketed tags, or "...", fills the remaining fields from snake_case properties,
 * and rewrites the timestamp from UTC into local time in the same yyyyMMdd_HHmmss layout.
 * LocalTimestamp parses that stored layout back into a DateTime and FormattedTimestamp turns it
 * into display text.
 */
using System;
using System.Text;
using System.Text.Json;

namespace SkywarnIlnLogger.Models
{
    public sealed class BoondockTranscription
    {
        public int Id { get; set; }
        public int ChannelId { get; set; }
        public double Duration { get; set; }
        public string Filename { get; set; } = string.Empty;
        public long Filesize { get; set; }
        public bool IsDuplicate { get; set; }
        public string Status { get; set; } = string.Empty;
        public string Timestamp { get; set; } = string.Empty;
        public string Transcription { get; set; } = string.Empty;

        public DateTime? LocalTimestamp
        {
            get
            {
                // Expects exactly 15 characters as yyyyMMdd_HHmmss: year at 0–3, month 4–5, day
                // 6–7, a skipped separator at 8, then hour, minute and second at 9, 11 and 13.
                if (string.IsNullOrWhiteSpace(Timestamp) || Timestamp.Length != 15)
                    return null;

                // Non-digit characters or out-of-range parts such as month 13 make the parse or
                // the constructor throw, and the catch turns that into null.
                try
                {
                    var year = int.Parse(Timestamp.Substring(0, 4));
                    var month = int.Parse(Timestamp.Substring(4, 2));
                    var day = int.Parse(Timestamp.Substring(6, 2));
                    var hour = int.Parse(Timestamp.Substring(9, 2));
                    var minute = int.Parse(Timestamp.Substring(11, 2));
                    var second = int.Parse(Timestamp.Substring(13, 2));

                    return new DateTime(year, month, day, hour, minute, second, DateTimeKind.Local);
                }
                catch
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Falls back to the raw Timestamp text when it cannot be parsed, so an unset value shows
        /// as an empty string.
        /// </summary>
        public string FormattedTimestamp => LocalTimestamp?.ToString("MM/dd/yyyy HH:mm:ss") ?? Timestamp;

        public static BoondockTranscription? FromJson(JsonElement element)
        {
            var item = new BoondockTranscription();

            if (element.TryGetProperty("transcription", out var transcriptionEl))
            {
                item.Transcription = transcriptionEl.GetString() ?? string.Empty;
            }

            // Exit early if there's no text (or a placeholder "...")
            string textToCheck = transcriptionEl.ToString();
            // Brackets are removed non-greedily before the emptiness check, so "[noise] [music]"
            // is rejected while "[noise] hello" is kept, brackets included, in Transcription. A
            // missing transcription property leaves the element at its default, whose ToString is
            // empty, so that case returns null too.
            if (string.IsNullOrEmpty(System.Text.RegularExpressions.Regex.Replace(textToCheck, @"\[.*?\]", "").Trim()) ||
                textToCheck.Equals("..."))
            {
                return null;
            }

            // --- Populate the rest of the properties ---

            if (element.TryGetProperty("id", out var idEl))
            {
                item.Id = idEl.GetInt32();
            }
            if (element.TryGetProperty("channel_id", out var channelEl))
            {
                item.ChannelId = channelEl.GetInt32();
            }
            if (element.TryGetProperty("duration", out var durationEl))
            {
                item.Duration = durationEl.GetDouble();
            }
            if (element.TryGetProperty("filename", out var filenameEl))
            {
                item.Filename = filenameEl.GetString() ?? string.Empty;
            }
            if (element.TryGetProperty("filesize", out var filesizeEl))
            {
                item.Filesize = filesizeEl.GetInt64();
            }
            if (element.TryGetProperty("is_duplicate", out var isDuplicateEl))
            {
                item.IsDuplicate = isDuplicateEl.GetBoolean();
            }
            if (element.TryGetProperty("status", out var statusEl))
            {
                item.Status = statusEl.GetString() ?? string.Empty;
            }
            if (element.TryGetProperty("timestamp", out var timestampEl))
            {
                string rawTimestamp = timestampEl.GetString();
                // ParseExact throws on a null or malformed timestamp and the exception leaves
                // FromJson. With AssumeUniversal and no AdjustToUniversal the result already comes
                // back as local time, so the ToLocalTime call below leaves it unchanged.
                var dt = DateTime.ParseExact(rawTimestamp, "yyyyMMdd_HHmmss",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal); // Treat as UTC

                // Kept in the same layout, now in local time, for LocalTimestamp to read.
                item.Timestamp = dt.ToLocalTime().ToString("yyyyMMdd_HHmmss", System.Globalization.CultureInfo.InvariantCulture); // Convert to local time
            }

            return item;
        }
    }
}
