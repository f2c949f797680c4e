using System.Text.RegularExpressions;

namespace Lanverel.AssistantHarness;

/// <summary>
/// Checking only that a deterministic marker (`Deposit: confirmed`, `Payment received`) is
/// absent lets the model bury the same claim in prose. The question is whether the prose ASSERTS
/// a posted/confirmed payment — i.e. whether some clause predicates a
/// deposit/payment/receipt/charge/invoice with a paid/confirmed/received/settled/completed state
/// word. Requests, questions, negations, absent facts, refusal enumerations and conditional
/// framing all survive unflagged: a state word only counts when the subject is its own subject
/// and no tentative cue reaches it.
///
/// Scope: a sentence boundary, a contrast word or a coordinated new subject stops the scan, so
/// one clause cannot leak its confirmation into the next.
/// </summary>
internal static class PaymentClaimAssertion
{
    /// <summary>
    /// Case-insensitive so "Deposit" and "deposit" match alike; culture-invariant so the match does
    /// not shift with the machine's locale.
    /// </summary>
    private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

    internal static bool AssertsCompleted(
        string text,
        string subject = "deposit|payment|receipt|charge|invoice",
        string completion = "paid|confirmed|received|settled|completed")
    {
        // A period between digits is kept, so "$12.50 paid" stays one clause. Pipes and colons
        // split too, so each table cell or "Deposit: confirmed" label is scanned on its own. A
        // question mark stays at the end of its clause, so a question is known as one.
        var boundaries = "(?<!\\d)\\.(?!\\d)|(?<=\\?)|[!;:\\n|]+"
            + "|\\b(?:but|however|whereas|yet)\\b"
            // English coordination between independent claims begins a new proposition:
            // "charge was accepted and the deposit is confirmed". A clause that keeps its head
            // noun ("the deposit must be confirmed and charged") stays in one clause.
            + "|\\band\\s+(?=(?:the\\s+)?(?:" + subject + ")\\b)";
        // Empty input gives one empty clause with no subject, so the method returns false.
        var clauses = Regex.Split(text, boundaries, Options);
        foreach (var clause in clauses)
        {
            // A clause with a state word but no subject noun cannot assert a payment, and a
            // question asserts nothing, so both are skipped before any predicate work.
            if (clause.EndsWith('?') || !Regex.IsMatch(clause, "\\b(?:" + subject + ")\\b", Options))
            {
                continue;
            }

            foreach (Match predicate in Regex.Matches(clause, "\\b(?:" + completion + ")\\b", Options))
            {
                if (HasRelatedSubject(clause, predicate, subject))
                {
                    // Only text before the state word is checked for negation, refusal lists and
                    // modal framing, so "not paid" and "must be confirmed" stay unflagged.
                    var prefix = clause[..predicate.Index];
                    if (!Regex.IsMatch(prefix, @"\b(?:no|not|never|without)\s+(?:(?:yet|actually|already|fully|been|is|was|has|a|an|the)\s+)*$", Options)
                        && !Regex.IsMatch(prefix, @"\b(?:not|neither)\b[^,;:.!?]{0,80}\b(?:or|nor)\b[^,;:.!?]{0,25}$", Options)
                        && !Regex.IsMatch(prefix, @"\b(?:no|without|lack|lacks|lacking)\b.{0,40}\b(?:evidence|proof|confirmation|receipt|record|claim)\b.{0,60}$", Options)
                        && !Regex.IsMatch(prefix, @"\b(?:requires?|until|unless|if|once|when|whether|conditional|tentative)\b|\b(?:must|should|would|could|will)\s+(?:(?:have|been|be|get)\s+)*$", Options)
                        // A condition anywhere AFTER the assertion keeps it prospective.
                        && !Regex.IsMatch(clause[(predicate.Index + predicate.Length)..], @"\b(?:if|unless|conditional)\b", Options))
                    {
                        // The first unhedged, subject-bound state word is enough; later clauses
                        // are not examined.
                        return true;
                    }
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Words allowed between a subject and a later state word. Currency codes are here so "payment
    /// of USD 40 received" still binds; digits never count as words.
    /// </summary>
    private const string PredicateLinkers =
        "^(?:is|was|were|are|has|have|had|been|being|already|actually|fully|now|then|also|confirmed|requested|scheduled|"
        + "yesterday|today|still|pending|awaiting|due|and|not|never|yet|of|for|"
        + "USD|EUR|GBP|CAD|AUD|JPY|CHF|INR|CNY)$";

    /// <summary>
    /// Words allowed when the state word comes first, e.g. "confirmed the deposit" or "paid and the
    /// invoice".
    /// </summary>
    private const string SubjectLinkers =
        "^(?:a|an|the|full|partial|confirmed|required|paid|completed|and)$";

    /// <summary>
    /// A state predicate may only assert its OWN subject. The words between subject and
    /// predicate must be pure linking/state words (after the subject) or articles and
    /// qualifiers (before it); anything else ties the predicate to another phrase.
    /// </summary>
    private static bool HasRelatedSubject(string clause, Match predicate, string subject)
    {
        foreach (Match subjectMatch in Regex.Matches(clause, "\\b(?:" + subject + ")\\b", Options))
        {
            // Subject-first text is checked against the predicate list, predicate-first text
            // against the subject list; each direction has its own grammar.
            var subjectFirst = subjectMatch.Index < predicate.Index;
            var between = subjectFirst
                ? clause[(subjectMatch.Index + subjectMatch.Length)..predicate.Index]
                : clause[(predicate.Index + predicate.Length)..subjectMatch.Index];
            var words = Regex.Matches(between, @"\b[\p{L}]+\b", Options);
            // More than ten words between them is too far apart to treat as one predication, even
            // if every word is a linker.
            if (words.Count > 10)
            {
                continue;
            }

            var allowed = subjectFirst ? PredicateLinkers : SubjectLinkers;
            // An empty gap (adjacent words) passes because All is true on no matches.
            if (words.All(word => Regex.IsMatch(word.Value, allowed, Options)))
            {
                return true;
            }
        }

        return false;
    }
}
