/*
 * Stores and reads alert records in a SQLite Alerts table keyed by AlertId, with each method
 * opening its own connection through DatabaseManager.GetOpenConnection and disposing it on return.
 * UpsertAlert writes the content columns but never Acknowledged, so refreshing an alert keeps its
 * acknowledgement, while SetAcknowledged, ClearAcknowledged and IsAcknowledged touch only that 0/1
 * flag. GetAll reads rows back newest first, turning NULL text into empty strings and parsing the
 * round-trip timestamps UpsertAlert writes. Both ON CONFLICT statements need a unique or primary
 * key constraint on AlertId, which SQLite requires for an upsert.
 */
using Microsoft.Data.Sqlite;
using SkywarnIlnLogger.Models;
using System;
using System.Collections.Generic;
using System.Text;

namespace SkywarnIlnLogger.Data
{
    public static class AlertRepository
    {
        public static void SetAcknowledged(string alertId)
        {
            using var connection = DatabaseManager.GetOpenConnection();
            using var command = connection.CreateCommand();

            // Upsert so acknowledging works even before the alert itself is stored: a new row gets
            // only AlertId and the flag, leaving other columns at their defaults, and an existing
            // row has just its flag set.
            command.CommandText = @"
        INSERT INTO Alerts (AlertId, Acknowledged)
        VALUES ($AlertId, 1)
        ON CONFLICT(AlertId)
        DO UPDATE SET Acknowledged = 1
        ";

            command.Parameters.AddWithValue("$AlertId", alertId);
            command.ExecuteNonQuery();
        }

        public static void ClearAcknowledged(string alertId)
        {
            using var connection = DatabaseManager.GetOpenConnection();
            using var command = connection.CreateCommand();

            // Plain UPDATE, unlike SetAcknowledged: an unknown AlertId matches no row, so nothing
            // is created and the call has no effect.
            command.CommandText = @"
        UPDATE Alerts
        SET Acknowledged = 0
        WHERE AlertId = $AlertId
        ";

            command.Parameters.AddWithValue("$AlertId", alertId);
            command.ExecuteNonQuery();
        }

        public static bool IsAcknowledged(string alertId)
        {
            using var connection = DatabaseManager.GetOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = @"
        SELECT Acknowledged
        FROM Alerts
        WHERE AlertId = $AlertId
        ";

            command.Parameters.AddWithValue("$AlertId", alertId);

            // ExecuteScalar yields null when no row matches, so an alert that was never stored
            // reads as not acknowledged.
            var result = command.ExecuteScalar();
            if (result == null)
                return false;

            // Only a stored value of exactly 1 counts; 0 or any other number gives false.
            return Convert.ToInt32(result) == 1;
        }
        /// <summary>
        /// Returns at most limit rows ordered by the SentUtc text, which follows time order while
        /// the stored ISO 8601 round-trip strings share one offset; rows with NULL SentUtc, such as
        /// those created only by SetAcknowledged, sort last under SQLite's DESC ordering.
        /// </summary>
        public static List<AlertRow> GetAll(int limit = 500)
        {
            var output = new List<AlertRow>();

            using var connection = DatabaseManager.GetOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = @"
        SELECT AlertId, Event, Severity, Urgency, AreaDesc, Headline,
               Description, Instruction, SenderName, Web,
               SentUtc, ExpiresUtc, Acknowledged
        FROM Alerts
        ORDER BY SentUtc DESC
        LIMIT $Limit
        ";

            command.Parameters.AddWithValue("$Limit", limit);

            using var reader = command.ExecuteReader();
            while (reader.Read())
            {
                // AlertId is read without a NULL check, while every other text column maps NULL to
                // an empty string; Acknowledged is true only for a non-NULL value equal to 1.
                var item = new AlertRow
                {
                    Id = reader.GetString(reader.GetOrdinal("AlertId")),
                    Event = reader.IsDBNull(reader.GetOrdinal("Event")) ? string.Empty : reader.GetString(reader.GetOrdinal("Event")),
                    Severity = reader.IsDBNull(reader.GetOrdinal("Severity")) ? string.Empty : reader.GetString(reader.GetOrdinal("Severity")),
                    Urgency = reader.IsDBNull(reader.GetOrdinal("Urgency")) ? string.Empty : reader.GetString(reader.GetOrdinal("Urgency")),
                    AreaDesc = reader.IsDBNull(reader.GetOrdinal("AreaDesc")) ? string.Empty : reader.GetString(reader.GetOrdinal("AreaDesc")),
                    Headline = reader.IsDBNull(reader.GetOrdinal("Headline")) ? string.Empty : reader.GetString(reader.GetOrdinal("Headline")),
                    Description = reader.IsDBNull(reader.GetOrdinal("Description")) ? string.Empty : reader.GetString(reader.GetOrdinal("Description")),
                    Instruction = reader.IsDBNull(reader.GetOrdinal("Instruction")) ? string.Empty : reader.GetString(reader.GetOrdinal("Instruction")),
                    SenderName = reader.IsDBNull(reader.GetOrdinal("SenderName")) ? string.Empty : reader.GetString(reader.GetOrdinal("SenderName")),
                    Web = reader.IsDBNull(reader.GetOrdinal("Web")) ? string.Empty : reader.GetString(reader.GetOrdinal("Web")),
                    Acknowledged = !reader.IsDBNull(reader.GetOrdinal("Acknowledged")) &&
                                   reader.GetInt32(reader.GetOrdinal("Acknowledged")) == 1
                };

                // A NULL or unparseable timestamp leaves the property at whatever AlertRow
                // initializes it to.
                var sentOrdinal = reader.GetOrdinal("SentUtc");
                if (!reader.IsDBNull(sentOrdinal) && DateTimeOffset.TryParse(reader.GetString(sentOrdinal), out var sentUtc))
                    item.SentUtc = sentUtc;

                var expOrdinal = reader.GetOrdinal("ExpiresUtc");
                if (!reader.IsDBNull(expOrdinal) && DateTimeOffset.TryParse(reader.GetString(expOrdinal), out var expiresUtc))
                    item.ExpiresUtc = expiresUtc;

                // CountyArea mirrors AreaDesc, except that whitespace-only text becomes empty: "
                // " gives "" while "X County" passes through unchanged.
                item.CountyArea =
                    string.IsNullOrWhiteSpace(item.AreaDesc)
                        ? string.Empty
                        : item.AreaDesc;

                output.Add(item);
            }

            return output;
        }
        /// <summary>
        /// The Acknowledged column is absent from both the insert list and the update set, so an
        /// existing flag survives a refresh and a new row takes the column default.
        /// </summary>
        public static void UpsertAlert(AlertRow alert)
        {
            using var connection = DatabaseManager.GetOpenConnection();
            using var command = connection.CreateCommand();

            command.CommandText = @"
        INSERT INTO Alerts
        (
            AlertId,
            Event,
            Severity,
            Urgency,
            AreaDesc,
            Headline,
            Description,
            Instruction,
            SenderName,
            Web,
            SentUtc,
            ExpiresUtc,
            LastSeenUtc
        )
        VALUES
        (
            $AlertId,
            $Event,
            $Severity,
            $Urgency,
            $AreaDesc,
            $Headline,
            $Description,
            $Instruction,
            $SenderName,
            $Web,
            $SentUtc,
            $ExpiresUtc,
            $LastSeenUtc
        )
        ON CONFLICT(AlertId)
        DO UPDATE SET
            Event = excluded.Event,
            Severity = excluded.Severity,
            Urgency = excluded.Urgency,
            AreaDesc = excluded.AreaDesc,
            Headline = excluded.Headline,
            Description = excluded.Description,
            Instruction = excluded.Instruction,
            SenderName = excluded.SenderName,
            Web = excluded.Web,
            SentUtc = excluded.SentUtc,
            ExpiresUtc = excluded.ExpiresUtc,
            LastSeenUtc = excluded.LastSeenUtc
        ";

            command.Parameters.AddWithValue("$AlertId", alert.Id);
            command.Parameters.AddWithValue("$Event", alert.Event);
            command.Parameters.AddWithValue("$Severity", alert.Severity);
            command.Parameters.AddWithValue("$Urgency", alert.Urgency);
            command.Parameters.AddWithValue("$AreaDesc", alert.AreaDesc);
            command.Parameters.AddWithValue("$Headline", alert.Headline);
            command.Parameters.AddWithValue("$Description", alert.Description);
            command.Parameters.AddWithValue("$Instruction", alert.Instruction);
            command.Parameters.AddWithValue("$SenderName", alert.SenderName);
            command.Parameters.AddWithValue("$Web", alert.Web);
            // Null times become DBNull so the columns hold SQL NULL; present ones use the "O"
            // round-trip format, offset included, which DateTimeOffset.TryParse in GetAll reads
            // back.
            command.Parameters.AddWithValue("$SentUtc", (object?)alert.SentUtc?.ToString("O") ?? DBNull.Value);
            command.Parameters.AddWithValue("$ExpiresUtc", (object?)alert.ExpiresUtc?.ToString("O") ?? DBNull.Value);
            // LastSeenUtc is stamped with the current UTC time on every call, whether the row is
            // new or updated.
            command.Parameters.AddWithValue("$LastSeenUtc", DateTime.UtcNow.ToString("O"));

            command.ExecuteNonQuery();
        }
    }
}
