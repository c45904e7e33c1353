/*
 * Pulls account details out of raw JSON text: the email, the numeric user id, the plan's feature
 * flags and the titles of the user's lists. Each parser takes a possibly blank string. On blank
 * input or a JsonException it gives back a neutral value (null, 0 or an empty list) instead of
 * throwing. Email and id come from deserializing into the private MeDto/UserDto pair. Features and
 * titles come from walking a JsonDocument by hand and checking each element's kind. The methods
 * share no state, so they can be called in any order.
 */
namespace MelveLia.Voice.Core.OAuth;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

public static class AccountIdentity
{
    public static string? ParseEmail(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            MeDto? doc = JsonSerializer.Deserialize<MeDto>(json);
            string? email = doc?.User?.Email?.Trim();
            // A whitespace-only email trims to empty and becomes null, so callers see either a
            // real address or null.
            return string.IsNullOrEmpty(email) ? null : email;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static long ParseUserId(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return 0L;
        }

        try
        {
            MeDto? doc = JsonSerializer.Deserialize<MeDto>(json);
            long id = doc?.User?.Id ?? 0L;
            // Zero and negative ids such as -5 both collapse to 0, so 0 is the single "no id"
            // value.
            return id > 0L ? id : 0L;
        }
        catch (JsonException)
        {
            return 0L;
        }
    }

    // The feature flags the account's plan includes. Null when the payload is
    // empty, not a JSON object, or not JSON at all; empty when it carries no
    // membership.features array.
    public static string[]? ParseFeatures(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            // Text like "[1]" or "\"x\"" parses fine but is not an object, so it still gives null
            // rather than an empty array.
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            // Every step must have the right kind. For example, {"membership":{"features":"pro"}}
            // is valid JSON without an array, so it gives an empty array, not null.
            if (!doc.RootElement.TryGetProperty("membership", out JsonElement membership) ||
                membership.ValueKind != JsonValueKind.Object ||
                !membership.TryGetProperty("features", out JsonElement features) ||
                features.ValueKind != JsonValueKind.Array)
            {
                return [];
            }

            // Non-string entries are skipped, values are trimmed, blanks are dropped, and
            // duplicates are removed by exact case-sensitive match in first-seen order. So ["a","
            // a ",3,"A",""] becomes ["a","A"].
            return [.. features.EnumerateArray()
                .Where(f => f.ValueKind == JsonValueKind.String)
                .Select(f => f.GetString()!.Trim())
                .Where(f => f.Length > 0)
                .Distinct(StringComparer.Ordinal)];
        }
        catch (JsonException)
        {
            return null;
        }
    }

    public static IReadOnlyList<string> ParseListTitles(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(json);
            JsonElement arr;
            // Two payload shapes are accepted: a bare array, or an object whose "lists" property
            // is an array.
            if (doc.RootElement.ValueKind == JsonValueKind.Array)
            {
                arr = doc.RootElement;
            }
            else if (
                doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("lists", out JsonElement listsProp)
                && listsProp.ValueKind == JsonValueKind.Array)
            {
                arr = listsProp;
            }
            else
            {
                return [];
            }

            var titles = new List<string>();
            foreach (JsonElement item in arr.EnumerateArray())
            {
                // Items that are not objects, or whose title is missing or not a string, are
                // skipped silently.
                if (item.ValueKind == JsonValueKind.Object
                    && item.TryGetProperty("title", out JsonElement t)
                    && t.ValueKind == JsonValueKind.String)
                {
                    string? title = t.GetString()?.Trim();
                    if (!string.IsNullOrEmpty(title))
                    {
                        // Titles are trimmed and blank ones dropped, but duplicates are kept in
                        // payload order.
                        titles.Add(title);
                    }
                }
            }

            return titles;
        }
        catch (JsonException)
        {
            return [];
        }
    }

    private sealed class MeDto
    {
        [JsonPropertyName("user")]
        public UserDto? User { get; set; }
    }

    private sealed class UserDto
    {
        [JsonPropertyName("email")]
        public string? Email { get; set; }

        /// <summary>
        /// Id is a non-nullable long, so a payload without "id" deserializes to 0, the same value
        /// ParseUserId uses for "no id".
        /// </summary>
        [JsonPropertyName("id")]
        public long Id { get; set; }
    }
}
