/*
 * Validates the account profile JSON and builds an immutable profile: a list of character
 * summaries plus totals derived from them. TryParse opens the document and finds the "profile"
 * property. An explicit null profile counts as success with a null result. TryParseProfile caps
 * the number of characters and runs each one through TryParseCharacter, which reads fields with
 * the GetText, TryGetOptionalText, TryGetInt and TryGetDate helpers. A single invalid character
 * rejects the whole profile rather than being skipped. The accepted characters are then sorted by
 * slot, their minutes summed, and the latest play date picked.
 */
namespace ValleNor.Launcher.Services.Account
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text.Json;

    /// <summary>
    /// One character as accepted by TryParseCharacter. Names and gender are non-empty, the integers
    /// are non-negative and within their caps, and LastPlace, Camp, Admission and LastPlayedAt may
    /// be null.
    /// </summary>
    public sealed record CharacterSummary(
        int Slot,
        string FirstName,
        string LastName,
        int Age,
        string Gender,
        int StaticId,
        int PlayMinutes,
        string LastPlace,
        DateTimeOffset? LastPlayedAt,
        string Camp,
        string Admission);

    /// <summary>
    /// Characters are ordered by Slot. TotalPlayMinutes sums every character's PlayMinutes, and
    /// LastPlayedAt is the latest character date, or null when no character has one.
    /// </summary>
    public sealed record AccountProfile(
        IReadOnlyList<CharacterSummary> Characters,
        int TotalPlayMinutes,
        DateTimeOffset? LastPlayedAt);

    /// <summary>Parses the site account.getProfile response. Text is bounded: it is rendered by the launcher.</summary>
    public static class SiteProfileParser
    {
        private const int MaxCharacters = 16;
        private const int MaxNameLength = 32;
        private const int MaxTextLength = 64;
        /// <summary>
        /// Per-character cap on play minutes. With at most 16 characters, the total stays at or
        /// below 160,000,000, well inside int range, so the Sum cannot overflow.
        /// </summary>
        private const int MaxMinutes = 10000000;

        public static bool TryParse(string json, out AccountProfile profile)
        {
            profile = null;
            try
            {
                // The depth limit of 6 fits root → profile → characters array → character object.
                // Deeper nesting throws JsonException and is reported as false.
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 6 });
                var root = document.RootElement;
                if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("profile", out var profileElement))
                {
                    return false;
                }

                // A null profile returns true with profile left null, so callers must handle
                // success with no profile.
                if (profileElement.ValueKind == JsonValueKind.Null)
                {
                    return true;
                }

                return SiteProfileParser.TryParseProfile(profileElement, out profile);
            }
            catch (JsonException)
            {
                return false;
            }
        }

        /// <summary>
        /// Gender must match one of these lowercase words exactly after trimming. The set uses
        /// default ordinal comparison, so "Male" is rejected.
        /// </summary>
        private static readonly HashSet<string> Genders = new() { "male", "female" };
        /// <summary>
        /// The accepted admission words. A character may also omit admission or set it to null.
        /// </summary>
        private static readonly HashSet<string> AdmissionStates = new() { "waiting", "queued", "rework", "rejected" };

        private static bool TryParseProfile(JsonElement element, out AccountProfile profile)
        {
            profile = null;
            if (element.ValueKind != JsonValueKind.Object || !element.TryGetProperty("characters", out var array)
                || array.ValueKind != JsonValueKind.Array)
            {
                return false;
            }

            // The count is checked before any element is parsed, so an oversized array is rejected
            // without doing per-character work.
            if (array.GetArrayLength() > SiteProfileParser.MaxCharacters)
            {
                return false;
            }

            var characters = new List<CharacterSummary>();
            foreach (var item in array.EnumerateArray())
            {
                if (!SiteProfileParser.TryParseCharacter(item, out var character))
                {
                    return false;
                }

                characters.Add(character);
            }

            var dates = characters.Where(c => c.LastPlayedAt.HasValue).Select(c => c.LastPlayedAt.Value).ToList();
            profile = new AccountProfile(
                characters.OrderBy(c => c.Slot).ToList(),
                characters.Sum(c => c.PlayMinutes),
                dates.Count > 0 ? dates.Max() : null);
            return true;
        }

        private static bool TryParseCharacter(JsonElement element, out CharacterSummary character)
        {
            character = null;
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var firstName = SiteProfileParser.GetText(element, "firstName", SiteProfileParser.MaxNameLength, true);
            var lastName = SiteProfileParser.GetText(element, "lastName", SiteProfileParser.MaxNameLength, true);
            var gender = SiteProfileParser.GetText(element, "gender", SiteProfileParser.MaxNameLength, true);
            if (firstName == null || lastName == null || gender == null || !Genders.Contains(gender))
            {
                return false;
            }

            // Each integer must be a whole JSON number from 0 up to its cap. For example, slot
            // accepts 0 to 15, while 3.5, -1 or 16 reject the character.
            if (!SiteProfileParser.TryGetInt(element, "slot", 15, out var slot)
                || !SiteProfileParser.TryGetInt(element, "age", 150, out var age)
                || !SiteProfileParser.TryGetInt(element, "staticId", 100000000, out var staticId)
                || !SiteProfileParser.TryGetInt(element, "playMinutes", SiteProfileParser.MaxMinutes, out var playMinutes)
                || !SiteProfileParser.TryGetOptionalText(element, "lastPlace", out var lastPlace)
                || !SiteProfileParser.TryGetOptionalText(element, "camp", out var camp)
                || !SiteProfileParser.TryGetOptionalText(element, "admission", out var admission))
            {
                return false;
            }

            // An unknown admission state fails the parse rather than being coerced to a known one.
            if (admission != null && !AdmissionStates.Contains(admission))
            {
                return false;
            }

            if (!SiteProfileParser.TryGetDate(element, "lastPlayedAt", out var lastPlayedAt))
            {
                return false;
            }

            character = new CharacterSummary(slot, firstName, lastName, age, gender, staticId, playMinutes,
                lastPlace, lastPlayedAt, camp, admission);
            return true;
        }

        private static string GetText(JsonElement element, string name, int maxLength, bool required)
        {
            if (!element.TryGetProperty(name, out var child) || child.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            // Trimming comes before both the emptiness and length checks, so a whitespace-only
            // required value counts as missing.
            var text = child.GetString()?.Trim();
            if (string.IsNullOrEmpty(text) && required)
            {
                return null;
            }

            // Control characters reject the value rather than being removed.
            return text != null && text.Length <= maxLength && !text.Any(char.IsControl) ? text : null;
        }

        private static bool TryGetOptionalText(JsonElement element, string name, out string text)
        {
            text = null;
            // An absent or null property is a valid "no value". A present value of the wrong type
            // or an over-long one fails the character.
            if (!element.TryGetProperty(name, out var child) || child.ValueKind == JsonValueKind.Null)
            {
                return true;
            }

            // With required set to false, an empty string comes back as "" rather than null, so it
            // is accepted.
            text = SiteProfileParser.GetText(element, name, SiteProfileParser.MaxTextLength, false);
            return text != null;
        }

        private static bool TryGetInt(JsonElement element, string name, int max, out int result)
        {
            result = 0;
            return element.TryGetProperty(name, out var child)
                && child.ValueKind == JsonValueKind.Number
                && child.TryGetInt32(out result)
                && result >= 0
                && result <= max;
        }

        private static bool TryGetDate(JsonElement element, string name, out DateTimeOffset? date)
        {
            date = null;
            // Missing and null dates are both allowed and yield null. Any other non-string kind,
            // or a string that does not parse, rejects the character.
            if (!element.TryGetProperty(name, out var child) || child.ValueKind == JsonValueKind.Null)
            {
                return true;
            }

            // The string is parsed with invariant culture. With DateTimeStyles.None, a value that
            // carries no offset is taken as local time.
            if (child.ValueKind != JsonValueKind.String || !DateTimeOffset.TryParse(child.GetString(),
                    CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed))
            {
                return false;
            }

            date = parsed;
            return true;
        }
    }
}
