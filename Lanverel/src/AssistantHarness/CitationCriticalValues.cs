using System.Globalization;
using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

internal static class CitationCriticalValues
{
    private static readonly RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
    private static readonly Regex DateRanges = new($@"\b(?<month>{Month})\s+(?<start>\d{{1,2}})(?:st|nd|rd|th)?\s*(?:[-–—]|through\b|to\b)\s*(?<end>\d{{1,2}})(?:st|nd|rd|th)?(?:,?\s+(?<year>\d{{4}}))?(?![\p{{L}}\p{{N}}])", Options);
    private static readonly Regex Dates = new($@"(?<!\d)(?:\d{{4}}-\d{{1,2}}-\d{{1,2}}|\d{{1,2}}/\d{{1,2}}/\d{{4}}|\b{Month}\s+\d{{1,2}}(?:st|nd|rd|th)?(?:,?\s+\d{{4}})?|\b\d{{1,2}}(?:st|nd|rd|th)?\s+{Month}(?:\s+\d{{4}})?)(?!\d)", Options);
    private const string Number = @"[+-]?\d+(?:,\d{3})*(?:\.\d+)?(?:[eE][+-]?\d+)?";
    private const string Currency = @"(?:US\$|CA\$|C\$|AU\$|A\$|USD|EUR|GBP|CAD|AUD|JPY|CHF|INR|CNY|\$|€|£|¥)";
    private const string Month = @"(?:Jan(?:uary)?|Feb(?:ruary)?|Mar(?:ch)?|Apr(?:il)?|May|Jun(?:e)?|Jul(?:y)?|Aug(?:ust)?|Sep(?:t(?:ember)?)?|Oct(?:ober)?|Nov(?:ember)?|Dec(?:ember)?)";
    private static readonly Regex Money = new($"(?<![\\p{{L}}\\p{{N}}])(?:(?<sign>[+-]?){Currency}\\s*(?<number>{Number})|(?<number>{Number})\\s*{Currency})(?![\\p{{L}}\\p{{N}}])", Options);
    private static readonly Regex Quantities = new($"(?<![\\p{{L}}\\p{{N}}])(?<number>{Number})\\s*(?<unit>%|percent(?:age)?|kilograms?|kg|grams?|g|pounds?|lbs?|kilomet(?:er|re)s?|km|met(?:er|re)s?|m|miles?|mi|centimet(?:er|re)s?|cm|millimet(?:er|re)s?|mm|hours?|hrs?|minutes?|mins?|seconds?|secs?|megabytes?|mb|gigabytes?|gb|terabytes?|tb|celsius|fahrenheit|°\\s*[CF])(?![\\p{{L}}\\p{{N}}])", Options);
    private static readonly Regex Times = new(@"(?:(?<![\p{L}\p{N}])|(?<=T)(?=\d{2}:))(?<hour>\d{1,2})(?::(?<minute>\d{2})(?::(?<second>\d{2}))?)?\s*(?<period>[ap]\.?m\.?)?\s*(?<zone>Z|[+-]\d{2}:\d{2})?(?![\p{L}\p{N}:])", Options);
    private static readonly Regex Identifiers = new(@"\b[0-9a-f]{8}(?:-[0-9a-f]{4}){3}-[0-9a-f]{12}\b|\b[\w.+-]+@[\w.-]+\.[A-Za-z]{2,}\b|(?<![\p{L}\p{N}])v?\d+(?:\.\d+){2,}(?![\p{L}\p{N}])|\b[A-Za-z][A-Za-z0-9-]*\d[A-Za-z0-9-]*\b", Options);
    private static readonly Regex Numbers = new($@"(?<![\p{{L}}\p{{N}}]){Number}(?![\p{{L}}\p{{N}}])", Options);

    internal static IReadOnlyList<Value> ReadSourceDateAttributions(string claim)
    {
        List<(Value Value, bool Attributed)> occurrences = [];
        foreach (Match match in Dates.Matches(claim))
        {
            // Up to 120 characters before the date are searched for wording that ties it to a
            // message.
            int start = Math.Max(0, match.Index - 120);
            string before = claim[start..match.Index];
            string after = claim[(match.Index + match.Length)..];
            bool attributed = Regex.IsMatch(after, @"^\s+(?:[\p{L}]+['’]s\s+)?(?:message|email|(?:phone[- ]?)?text|post|note|update)\b", Options)
                || Regex.IsMatch(after, @"^\s*,?\s*(?:[\p{L}]+\s+){0,4}(?:said|reported|promised|wrote|asked|replied|described)\b", Options)
                || Regex.IsMatch(before, @"\b(?:message|email|text|post|note|update)\s+(?:of|from|on|dated|sent|received|posted|written)\s*$", Options)
                || Regex.IsMatch(before, @"\b(?:said|reported|promised|wrote|asked|replied|described)\b[^.!?;]{0,100}\bon\s*$", Options)
                    && !Regex.IsMatch(before, @"\b(?:expires?|deadline|until|due|by)\b", Options);
            occurrences.Add((ReadDate(match.Value), attributed));
        }

        // A date counts as a send date only if every occurrence of that date in the claim is
        // attributed; one unattributed mention disqualifies it.
        return occurrences.GroupBy(occurrence => occurrence.Value)
            .Where(group => group.All(occurrence => occurrence.Attributed))
            .Select(group => group.Key).ToArray();
    }

    internal static IReadOnlyList<Value> Read(string text)
    {
        List<Value> values = [];
        // Consumed matches are overwritten with spaces, not removed, so every later pattern sees
        // the same indexes and lengths as the original text.
        char[] remaining = text.ToCharArray();
        void Consume(Regex pattern, Func<Match, Value?> parse)
        {
            foreach (Match match in pattern.Matches(new string(remaining)))
            {
                Value? value = parse(match);
                if (value is null)
                    continue;

                values.Add(value);
                // A match whose parser returns null is left in place, so a later pattern can still
                // claim those characters.
                Array.Fill(remaining, ' ', match.Index, match.Length);
            }
        }

        // Order matters: identifiers go first so that parts of a version or UUID are not read as
        // numbers, then ranges before single dates, and plain numbers last as the fallback.
        Consume(Identifiers, match =>
        {
            Match money = Money.Match(match.Value);
            // A token such as "USD500" also fits the identifier shape, so it is left for the money
            // pattern when money covers the whole token.
            if (money.Success && money.Index == 0 && money.Length == match.Length)
                return null;

            // A leading "v" is dropped from versions, so "v1.2.3" and "1.2.3" compare equal; other
            // identifiers compare case-insensitively.
            return new("identifier", Regex.IsMatch(match.Value, @"^v\d+(?:\.\d+){2,}$", Options) ? match.Value[1..] : match.Value.ToLowerInvariant());
        });

        foreach (Match match in DateRanges.Matches(new string(remaining)))
        {
            string month = match.Groups["month"].Value;
            string? year = match.Groups["year"].Success ? match.Groups["year"].Value : null;
            // A range yields two dates that share the month and the optional year, e.g. "March
            // 3-5, 2024" gives 03-03 and 03-05 with year 2024.
            values.Add(ReadDate($"{month} {match.Groups["start"].Value} {year}".Trim()));
            values.Add(ReadDate($"{month} {match.Groups["end"].Value} {year}".Trim()));
            Array.Fill(remaining, ' ', match.Index, match.Length);
        }

        Consume(Dates, match => ReadDate(match.Value));
        Consume(Money, match =>
        {
            decimal? number = ParseNumber(match.Groups["number"].Value);
            if (match.Groups["sign"].Value == "-")
                number = -number;

            // The currency is whatever remains after removing the number, whitespace and signs,
            // e.g. "US$ 1,200" leaves "US$", which maps to USD.
            string currency = Regex.Replace(match.Value.Replace(match.Groups["number"].Value, "", StringComparison.Ordinal), @"[\s+-]", "").ToUpperInvariant();
            currency = currency switch { "US$" or "$" => "USD", "€" => "EUR", "£" => "GBP", "¥" => "JPY", "CA$" or "C$" => "CAD", "AU$" or "A$" => "AUD", _ => currency };
            return new($"money:{currency}", number?.ToString(CultureInfo.InvariantCulture) ?? match.Value, number);
        });

        Consume(Times, match =>
        {
            // A bare number such as "7" is not a time; it needs minutes or an am/pm marker, so it
            // stays available to the quantity and number patterns.
            if (!match.Groups["minute"].Success && !match.Groups["period"].Success)
                return null;

            int hour = int.Parse(match.Groups["hour"].Value, CultureInfo.InvariantCulture);
            int minute = match.Groups["minute"].Success ? int.Parse(match.Groups["minute"].Value, CultureInfo.InvariantCulture) : 0;
            int second = match.Groups["second"].Success ? int.Parse(match.Groups["second"].Value, CultureInfo.InvariantCulture) : 0;
            // Out-of-range values are still recorded as invalid-time, which consumes the text so
            // it is not read again as a number.
            if (hour > 23 || minute > 59 || second > 59)
                return new("invalid-time", match.Value);

            if (match.Groups["period"].Success)
            {
                if (hour is < 1 or > 12)
                    return new("invalid-time", match.Value);
                // 12-hour to 24-hour: 12 am becomes 0, 12 pm stays 12, 3 pm becomes 15.
                hour = hour % 12 + (match.Groups["period"].Value.StartsWith('p') || match.Groups["period"].Value.StartsWith('P') ? 12 : 0);
            }

            string zone = match.Groups["zone"].Value.ToUpperInvariant();
            // The text is seconds since midnight, e.g. "2:30 pm" becomes "52200"; "Z" is stored as
            // "+00:00".
            return new("time", (hour * 3600 + minute * 60 + second).ToString(CultureInfo.InvariantCulture), TimeZone: zone is "" ? null : zone == "Z" ? "+00:00" : zone);
        });
        Consume(Quantities, match =>
        {
            string unit = match.Groups["unit"].Value.ToLowerInvariant().Replace(" ", "", StringComparison.Ordinal);
            unit = unit switch
            {
                "percent" or "percentage" or "%" => "%",
                "kg" or "kilogram" or "kilograms" => "kg",
                "gram" or "grams" or "g" => "g",
                "lb" or "pound" or "lbs" or "pounds" => "lb",
                "kilometers" or "kilometres" or "km" or "kilometer" or "kilometre" => "km",
                "meter" or "metre" or "meters" or "metres" or "m" => "m",
                "mi" or "mile" or "miles" => "mi",
                "centimeter" or "centimetre" or "cm" or "centimeters" or "centimetres" => "cm",
                "millimeter" or "millimetre" or "mm" or "millimeters" or "millimetres" => "mm",
                "hr" or "hour" or "hours" or "hrs" => "hour",
                "minutes" or "mins" or "min" or "minute" => "minute",
                "seconds" or "secs" or "sec" or "second" => "second",
                "mb" or "megabyte" or "megabytes" => "MB",
                "gb" or "gigabyte" or "gigabytes" => "GB",
                "tb" or "terabyte" or "terabytes" => "TB",
                "celsius" or "°c" => "C",
                "fahrenheit" or "°f" => "F",
                _ => unit,
            };
            decimal? number = ParseNumber(match.Groups["number"].Value);
            return new($"unit:{unit}", number?.ToString(CultureInfo.InvariantCulture) ?? match.Value, number);
        });
        Consume(Numbers, match =>
        {
            decimal? number = ParseNumber(match.Value);
            return new("number", number?.ToString(CultureInfo.InvariantCulture) ?? match.Value, number);
        });
        // Value is a record, so Distinct removes duplicates by value equality of all fields.
        return values.Distinct().ToArray();
    }

    internal static bool Supports(Value evidence, Value claim)
    {
        // A plain number in a claim is backed by any evidence with an equal numeric value,
        // whatever its kind, or by the year of a dated evidence value.
        if (claim.Kind == "number" && claim.Number is not null)
            return evidence.Number == claim.Number || evidence.Kind == "date" && evidence.Year is not null && ParseNumber(evidence.Year) == claim.Number;
        // A claim with no year or zone matches evidence whatever its year or zone, but a claim
        // that states one needs evidence with the same one.
        return evidence.Kind == claim.Kind
            && (claim.Number is null ? evidence.Text == claim.Text : evidence.Number == claim.Number)
            && (claim.Kind != "date" || claim.Year is null || evidence.Year == claim.Year)
            && (claim.Kind != "time" || claim.TimeZone is null || evidence.TimeZone == claim.TimeZone);
    }

    private static Value ReadDate(string text)
    {
        string normalized = Regex.Replace(text, @"(?<=\d)(st|nd|rd|th)\b", "", Options);
        normalized = Regex.Replace(normalized, @"\bSept\b", "Sep", Options);
        bool hasYear = Regex.IsMatch(normalized, @"\b\d{4}\b");
        // Without a year, 2000 is appended because it is a leap year, so "Feb 29" still parses.
        if (!System.DateTime.TryParse(hasYear ? normalized : normalized + " 2000", CultureInfo.GetCultureInfo("en-US"), DateTimeStyles.None, out System.DateTime date))
            return new("invalid-date", normalized);

        string? year = hasYear ? date.Year.ToString(CultureInfo.InvariantCulture) : null;
        // Dates are stored as "MM-dd"; the year is kept separately and only when the text gave
        // one.
        return new("date", date.ToString("MM-dd", CultureInfo.InvariantCulture), Year: year);
    }

    private static decimal? ParseNumber(string text)
    {
        // Invariant culture means a comma is only a thousands separator, so "1,5" parses as 15.
        return decimal.TryParse(text, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint | NumberStyles.AllowThousands | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out decimal number)
            ? number : null;
    }

    internal sealed record Value(string Kind, string Text, decimal? Number = null, string? Year = null, string? TimeZone = null);
}
