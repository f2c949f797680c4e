using SydeTor.Knowledge;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SydeTor.Meetings;

/// <summary>Builds a knowledge bundle for one meeting.</summary>
public static class MeetingKnowledgeProjector
{
    public const string SourceKind = "meeting";
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    public static KnowledgeContributionBundle CreateBundle(
        KnowledgePartition partition, MeetingCaptureSession session, MeetingCaptureFinalization finalization)
    {
        ArgumentNullException.ThrowIfNull(partition);
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(finalization);

        // The canonical key uses the "N" format (32 hex digits, no hyphens), while the source id
        // and Uri below use "D"; existing keys depend on each form.
        var meetingKey = $"meeting:{session.Id:N}";
        var entities = new Dictionary<string, KnowledgeEntityContribution>(StringComparer.Ordinal);
        // Maps normalized names, emails and identifiers to canonical keys, ignoring case, so
        // relation ends written in any casing still resolve.
        var lookup = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        AddEntity(entities, lookup, new KnowledgeEntityContribution(KnowledgeEntityType.Other, meetingKey, session.Title,
            BuildMeetingDescription(finalization), null, 1));
        lookup[NormalizeLookup(session.Title)] = meetingKey;
        lookup[meetingKey] = meetingKey;

        // Participants go in before finalization entities, so a finalization entity with the same
        // canonical key replaces the participant entry, and its lookup entries win.
        AddParticipants(session, entities, lookup);
        foreach (var candidate in finalization.KnowledgeEntities)
        {
            if (!TryCreateEntity(candidate, out var entity)) continue;
            AddEntity(entities, lookup, entity);
            // Later candidates overwrite earlier lookup entries, so a name shared by two
            // candidates resolves to the last one.
            lookup[NormalizeLookup(candidate.Name)] = entity.CanonicalKey;
            if (!string.IsNullOrWhiteSpace(candidate.CanonicalIdentifier))
                lookup[NormalizeLookup(candidate.CanonicalIdentifier)] = entity.CanonicalKey;
        }

        var relations = new List<KnowledgeRelationContribution>();
        foreach (var candidate in finalization.KnowledgeRelations)
        {
            // A relation is kept only when both ends resolve and differ. Unresolved ends and
            // self-relations are dropped silently.
            if (TryResolve(candidate.Subject, lookup, out var subject) &&
                TryResolve(candidate.Object, lookup, out var @object) &&
                !string.Equals(subject, @object, StringComparison.Ordinal))
            {
                relations.Add(new KnowledgeRelationContribution(
                    subject, @object, candidate.RelationType,
                    KnowledgeEntityCandidateNormalizer.NormalizePredicate(candidate.Predicate), 1));
            }
        }

        // Every entity other than the meeting itself gets a Mentions edge from the meeting.
        foreach (var entity in entities.Values.Where(item => item.CanonicalKey != meetingKey))
        {
            relations.Add(new KnowledgeRelationContribution(
                meetingKey, entity.CanonicalKey, KnowledgeRelationType.Mentions, "discussed in meeting", 1));
        }

        // ObservedAt falls back to the start time while the session has no end time.
        return KnowledgeContributionNormalizer.NormalizeAndFingerprint(new KnowledgeContributionBundle
        {
            Partition = partition,
            Source = new KnowledgeSourceAnchor
            {
                SourceId = KnowledgeSourceId.Create(
                    SourceKind, $"meeting:{session.Id:D}", null),
                Uri = $"/meetings/{session.Id:D}",
                Title = session.Title,
                Excerpt = Bound(finalization.Summary, 500),
                ObservedAt = session.EndedAtUtc ?? session.StartedAtUtc
            },
            InputFingerprintSha256 = ComputeInputFingerprint(session, finalization),
            IsUserAuthored = false,
            Entities = entities.Values.ToArray(),
            Relations = relations
        });
    }

    private static void AddParticipants(MeetingCaptureSession session,
        IDictionary<string, KnowledgeEntityContribution> entities, IDictionary<string, string> lookup)
    {
        // Explicit participants take precedence. Otherwise each attendee email and each attendee
        // name becomes its own participant, so one person listed both ways can yield two entities.
        IReadOnlyList<MeetingParticipant> participants = session.Participants.Count > 0
            ? session.Participants
            : [.. session.AttendeeEmails.Select(email => new MeetingParticipant(null, email)),
                .. session.AttendeeNames.Select(name => new MeetingParticipant(name, null))];

        foreach (var participant in participants)
        {
            // The email is preferred over the name as the identifier, so one address keys to the
            // same person wherever it appears.
            if (!KnowledgeEntityCandidateNormalizer.TryNormalize(
                    !string.IsNullOrWhiteSpace(participant.Email) ? participant.Email! : participant.Name,
                    KnowledgeEntityType.Person, true, out var canonicalIdentifier)) continue;
            var canonicalKey = "person:" + KnowledgeEntityCandidateNormalizer.NormalizeCanonicalSegment(canonicalIdentifier);
            var name = string.IsNullOrWhiteSpace(participant.Name) ? canonicalIdentifier : participant.Name.Trim();
            // The email is kept as a lowercased JSON-array alias only when it differs from the
            // display name.
            var aliases = string.IsNullOrWhiteSpace(participant.Email) ||
                string.Equals(name, participant.Email, StringComparison.OrdinalIgnoreCase)
                    ? null
                    : JsonSerializer.Serialize(new[] { participant.Email.Trim().ToLowerInvariant() }, JsonOptions);
            AddEntity(entities, lookup, new KnowledgeEntityContribution(KnowledgeEntityType.Person, canonicalKey, name, null, aliases, 1));
            lookup[NormalizeLookup(name)] = canonicalKey;
            if (!string.IsNullOrWhiteSpace(participant.Email)) lookup[NormalizeLookup(participant.Email)] = canonicalKey;
        }
    }

    private static bool TryCreateEntity(
        MeetingKnowledgeEntityCandidate candidate, out KnowledgeEntityContribution entity)
    {
        entity = null!;
        // For people, a canonical identifier such as an email drives the key; other types always
        // key on their name.
        var displayIdentifier = candidate.EntityType == KnowledgeEntityType.Person &&
            !string.IsNullOrWhiteSpace(candidate.CanonicalIdentifier)
                ? candidate.CanonicalIdentifier
                : candidate.Name;
        if (!KnowledgeEntityCandidateNormalizer.TryNormalize(
                displayIdentifier, candidate.EntityType, candidate.EntityType == KnowledgeEntityType.Person,
                out var canonicalIdentifier) ||
            !KnowledgeEntityCandidateNormalizer.TryNormalize(
                candidate.Name, candidate.EntityType, candidate.EntityType == KnowledgeEntityType.Person, out var name))
            return false;

        // Entity types without a listed prefix share the "other" prefix.
        var prefix = candidate.EntityType switch
        {
            KnowledgeEntityType.Person => "person",
            KnowledgeEntityType.Company => "company",
            KnowledgeEntityType.Topic => "topic",
            KnowledgeEntityType.Project => "project",
            KnowledgeEntityType.Location => "location",
            KnowledgeEntityType.Commitment => "commitment",
            KnowledgeEntityType.Decision => "decision",
            KnowledgeEntityType.Event => "event",
            _ => "other"
        };
        var canonicalKey = prefix + ":" +
            KnowledgeEntityCandidateNormalizer.NormalizeCanonicalSegment(canonicalIdentifier);
        // The canonical identifier is kept as an alias only when it differs from the display name,
        // ignoring case.
        var aliases = !string.Equals(canonicalIdentifier, name, StringComparison.OrdinalIgnoreCase)
            ? JsonSerializer.Serialize(new[] { canonicalIdentifier }, JsonOptions)
            : null;
        entity = new KnowledgeEntityContribution(candidate.EntityType, canonicalKey, name,
            Bound(candidate.Description, 500), aliases, 1);
        return true;
    }

    private static void AddEntity(IDictionary<string, KnowledgeEntityContribution> entities,
        IDictionary<string, string> lookup, KnowledgeEntityContribution entity)
    {
        entities[entity.CanonicalKey] = entity;
        lookup[NormalizeLookup(entity.Name)] = entity.CanonicalKey;
        lookup[entity.CanonicalKey] = entity.CanonicalKey;
    }

    private static bool TryResolve(string value, IReadOnlyDictionary<string, string> lookup, out string canonicalKey) =>
        lookup.TryGetValue(NormalizeLookup(value), out canonicalKey!);

    private static string NormalizeLookup(string value) =>
        KnowledgeEntityCandidateNormalizer.NormalizeCanonicalSegment(value ?? string.Empty);

    private static string BuildMeetingDescription(MeetingCaptureFinalization finalization)
    {
        if (!string.IsNullOrWhiteSpace(finalization.Summary)) return Bound(finalization.Summary, 500)!;
        return finalization.TranscriptSegments.Count > 0 ? "Captured meeting transcript." : "Captured meeting audio.";
    }

    private static string ComputeInputFingerprint(
        MeetingCaptureSession session, MeetingCaptureFinalization finalization)
    {
        // Property order follows declaration order, so the same inputs always give the same hash.
        // Adding a field here changes every fingerprint.
        var canonical = JsonSerializer.Serialize(new
        {
            session.Id, session.Title, session.StartedAtUtc, session.EndedAtUtc,
            session.Participants, finalization.Transcript, finalization.Summary,
            finalization.Decisions, finalization.ActionItems, finalization.OpenQuestions,
            finalization.KnowledgeEntities, finalization.KnowledgeRelations
        }, JsonOptions);
        // Lowercase hex SHA-256, always 64 characters.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
    }

    /// <summary>
    /// Trims the text, returns null for blank input, and cuts to the limit; for example, a
    /// 600-character summary keeps its first 500.
    /// </summary>
    private static string? Bound(string? value, int maximumLength)
    {
        var text = value?.Trim();
        if (string.IsNullOrWhiteSpace(text)) return null;
        return text.Length > maximumLength ? text[..maximumLength] : text;
    }
}
