/*
 * Turns the site's account JSON responses (login, current user, join ticket, whitelist state,
 * error text) into validated values, reporting failure through a false or null result. Every
 * public method first goes through TryParseObject, which requires a JSON object within a small
 * nesting depth and hands back a detached copy of its root. Fields are read with GetString, which
 * treats a missing or non-string property as null, so a wrong type fails the same way an absent
 * field does. Login tokens and join tickets share SecretPattern, and user objects from login and
 * the current-user call share TryParseUser. The class keeps no state between calls.
 */
namespace ValleNor.Launcher.Services.Account
{
    using System;
    using System.Linq;
    using System.Text.Json;
    using System.Text.RegularExpressions;

    /// <summary>
    /// Parses the site's account API responses.
    /// </summary>
    public static partial class SiteAccountParser
    {
        /// <summary>
        /// Upper bound on a trimmed username; TryParseUser rejects a longer one instead of cutting
        /// it.
        /// </summary>
        private const int MaxUsernameLength = 32;
        /// <summary>
        /// Upper bound for the whitelist reason and note texts in ShortText; a longer value is
        /// discarded, not truncated.
        /// </summary>
        private const int MaxNoteLength = 300;

        /// <summary>
        /// Exactly 64 lowercase hexadecimal characters. Uppercase hex or any surrounding whitespace
        /// fails the match.
        /// </summary>
        [GeneratedRegex("^[0-9a-f]{64}$")]
        public static partial Regex SecretPattern();

        /// <summary>
        /// Account ids are limited to 1 to 64 ASCII letters, digits, underscores or hyphens.
        /// </summary>
        [GeneratedRegex("^[A-Za-z0-9_-]{1,64}$")]
        private static partial Regex IdPattern();

        /// <summary>
        /// Roles are 1 to 16 uppercase ASCII letters or underscores, so "USER" matches and "user"
        /// does not.
        /// </summary>
        [GeneratedRegex("^[A-Z_]{1,16}$")]
        private static partial Regex RolePattern();

        public static bool TryParseLogin(string json, out string token, out AccountUser user)
        {
            token = null;
            user = null;
            if (!SiteAccountParser.TryParseObject(json, out var root))
            {
                return false;
            }

            // A token that is missing, not a string, or not 64 lowercase hex characters fails the
            // login parse before the user is looked at.
            token = SiteAccountParser.GetString(root, "token");
            if (token == null || !SiteAccountParser.SecretPattern().IsMatch(token))
            {
                token = null;
                return false;
            }

            // The token alone is not enough: the response must also carry a valid "user" object.
            return root.TryGetProperty("user", out var userElement) && SiteAccountParser.TryParseUser(userElement, out user);
        }

        public static bool TryParseMe(string json, out AccountUser user)
        {
            user = null;
            return SiteAccountParser.TryParseObject(json, out var root) && root.TryGetProperty("user", out var userElement)
                && SiteAccountParser.TryParseUser(userElement, out user);
        }

        public static bool TryParseJoinTicket(string json, out string ticket)
        {
            ticket = null;
            if (!SiteAccountParser.TryParseObject(json, out var root))
            {
                return false;
            }

            var value = SiteAccountParser.GetString(root, "ticket");
            if (value == null || !SiteAccountParser.SecretPattern().IsMatch(value))
            {
                return false;
            }

            ticket = value;
            return true;
        }

        /// <summary>
        /// Requires both fields (a response omitting them must not silently admit the player) and a
        /// known status code — an unrecognised status fails closed rather than defaulting.
        /// </summary>
        public static bool TryParseWhitelist(string json, out WhitelistState state)
        {
            state = null;
            if (!SiteAccountParser.TryParseObject(json, out var root)
                || !SiteAccountParser.TryGetBool(root, "enabled", out var enabled)
                || !SiteAccountParser.TryGetBool(root, "allowed", out var allowed))
            {
                return false;
            }

            // A missing or non-string status reaches the default arm, so it fails just as an
            // unknown status word does.
            var status = SiteAccountParser.GetString(root, "status") switch
            {
                "none" => WhitelistStatus.None,
                "pending" => WhitelistStatus.Pending,
                "approved" => WhitelistStatus.Approved,
                "rejected" => WhitelistStatus.Rejected,
                _ => (WhitelistStatus?)null,
            };
            if (status == null)
            {
                return false;
            }

            // Reason and note are optional: a missing or unusable value becomes null here and does
            // not fail the parse.
            state = new WhitelistState(enabled, allowed, status.Value,
                SiteAccountParser.ShortText(SiteAccountParser.GetString(root, "reason")),
                SiteAccountParser.ShortText(SiteAccountParser.GetString(root, "note")));
            return true;
        }

        public static bool IsWhitelistRefusal(string json)
        {
            // Any string-valued "whitelist" property counts as a refusal, even an empty one; its
            // content is not examined.
            return SiteAccountParser.TryParseObject(json, out var root)
                && SiteAccountParser.GetString(root, "whitelist") != null;
        }

        /// <summary>
        /// Visible text the site supplies, bounded for the UI. Newlines are kept (the admin's note is
        /// multi-line); other control characters make the value untrustworthy and are dropped whole.
        /// </summary>
        private static string ShortText(string value)
        {
            // Worked example: "a\nb" is kept, but "a\r\nb" becomes null because '\r' is a control
            // character other than '\n'.
            var text = value?.Trim();
            return !string.IsNullOrEmpty(text) && text.Length <= SiteAccountParser.MaxNoteLength
                && !text.Any(c => char.IsControl(c) && c != '\n') ? text : null;
        }

        /// <summary>
        /// Requires a genuine JSON bool rather than an integer, null, or a string.
        /// </summary>
        private static bool TryGetBool(JsonElement element, string name, out bool value)
        {
            value = false;
            if (!element.TryGetProperty(name, out var child)
                || child.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                return false;
            }

            value = child.GetBoolean();
            return true;
        }

        public static string TryParseError(string json)
        {
            if (!SiteAccountParser.TryParseObject(json, out var root))
            {
                return null;
            }

            // Error text is stricter than ShortText: it is capped at 200 characters and rejects
            // every control character, newlines included.
            var error = SiteAccountParser.GetString(root, "error")?.Trim();
            return !string.IsNullOrEmpty(error) && error.Length <= 200 && error.All(c => !char.IsControl(c)) ? error : null;
        }

        private static bool TryParseUser(JsonElement element, out AccountUser user)
        {
            user = null;
            if (element.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            var id = SiteAccountParser.GetString(element, "id");
            var username = SiteAccountParser.GetString(element, "username")?.Trim();
            // A missing or non-string role defaults to "USER", but a present string that fails
            // RolePattern rejects the whole user.
            var role = SiteAccountParser.GetString(element, "role") ?? "USER";
            if (id == null || !SiteAccountParser.IdPattern().IsMatch(id))
            {
                return false;
            }

            // The username is checked after trimming, so surrounding spaces neither count toward
            // the 32-character limit nor make it fail.
            if (string.IsNullOrEmpty(username) || username.Length > SiteAccountParser.MaxUsernameLength || username.Any(char.IsControl))
            {
                return false;
            }

            if (!SiteAccountParser.RolePattern().IsMatch(role))
            {
                return false;
            }

            user = new AccountUser(id, username, role);
            return true;
        }

        private static bool TryParseObject(string json, out JsonElement root)
        {
            root = default;
            try
            {
                // With a depth limit of 4, the root object plus the nested user object fit easily.
                // Deeper input throws JsonException and is reported as false.
                using var document = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 4 });
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                {
                    return false;
                }

                // The clone is needed because the document is disposed when this block ends, and
                // the original element would no longer be usable.
                root = document.RootElement.Clone();
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        private static string GetString(JsonElement element, string name)
        {
            // Reads a property as text only when it is a JSON string. Numbers, bools, nulls,
            // objects and arrays all give null.
            return element.TryGetProperty(name, out var child) && child.ValueKind == JsonValueKind.String ? child.GetString() : null;
        }
    }
}
