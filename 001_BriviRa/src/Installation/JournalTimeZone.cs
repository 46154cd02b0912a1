using System.Globalization;

namespace BriviRa.Installation;

/// <summary>
/// Resolves a per-journal native time zone without applying any process default.
/// A named zone is preferred; whole-hour offsets remain supported for systems
/// whose invariant globalization cannot resolve IANA names.
/// </summary>
public static class JournalTimeZone
{
    public static TimeZoneInfo Resolve(string? value)
    {
        // Null, empty or whitespace-only input reaches the exception below.
        var text = value?.Trim();
        if (!string.IsNullOrEmpty(text))
        {
            var firstCharacter = text[0];
            if (firstCharacter is '+' or '-')
            {
                // Only signed whole hours are accepted: "+5", "-12" and "+14" pass, while "+5:30",
                // "+015" and "+15" do not.
                if (text.Length is 2 or 3 &&
                    text[1..].All(char.IsAsciiDigit) &&
                    int.TryParse(text, NumberStyles.AllowLeadingSign,
                        CultureInfo.InvariantCulture, out var offsetHours) &&
                    offsetHours is >= -14 and <= 14)
                {
                    // The id keeps the text as given, so "+5" and "+05" give different ids for the
                    // same fixed offset with no daylight rules.
                    var offsetId = "Custom/" + text;
                    return TimeZoneInfo.CreateCustomTimeZone(
                        offsetId, TimeSpan.FromHours(offsetHours), offsetId, offsetId);
                }
            }
            else if (TimeZoneInfo.TryFindSystemTimeZoneById(text, out var zone))
            {
                return zone;
            }
        }

        throw new InvalidDataException("Daily counter time zone is unavailable.");
    }
}
