namespace Lanverel.Crm.Services.Agents;

/// <summary>
/// Creative inputs for the review-only Lanverel marketing pilot.
/// </summary>
public static class LanverelMarketingBrief
{
    /// <summary>
    /// Being a const, this text is copied into every assembly that reads it, so those assemblies
    /// must be rebuilt to see an edit. In this raw string literal, the indentation of the closing
    /// quotes is stripped from every line. Each content line must be indented at least that far, or
    /// the file will not compile. Blank lines inside the literal are kept as paragraph breaks. The
    /// brief states its own limits: one article, one email and three social posts as one review
    /// package. It allows no sends, publishing or contact-list access. Edits to the product facts,
    /// call to action or boundaries change what drafts may claim.
    /// </summary>
    public const string Text = """
        # Lanverel marketing pilot — drafts for Dana to review
        Audience: founders, consultants, and small-business leaders who lose time finding context
        and putting off recurring communication work. Lead with a concrete pain, not agent jargon.
        Voice: clear, practical, restrained, human. No hype, fake testimonials, invented numbers,
        guarantees of revenue, or attacks on competitors. One useful idea per package.

        Public product facts supplied for this pilot:
        - Lanverel is a Mac and Windows communication-intelligence workspace.
        - It brings email, messages, contacts, calendar, notes, and documents into source-backed work.
        - Its assistant can help find information and prepare answers from connected context.
        - Worker agents support delegated recurring work with instructions and visible activity.
        - The separate hosted CRM manages business records and tenant-scoped agent workflows.
        - Supported AI connections include local models, subscription CLI connections, and paid APIs.
          Availability, model quality, provider terms, and account limits still apply.
        Sources for editorial verification: https://product.example/ and https://product.example/workers

        Proposed message to test: Put your business context to work. Get help with the work you keep
        putting off, starting with useful marketing drafts grounded in what your business actually does.
        Primary campaign call to action: Request a Lanverel walkthrough. Tell us which recurring
        task you most want off your plate so the conversation can focus on one useful workflow.
        Intended campaign URL: https://product.example/walkthrough?campaign=marketing-draft
        This URL and its CRM follow-up path require a verified deployment before publication;
        put that release check in the evidence notes, not in customer-facing copy. A request is
        not a booked meeting or acceptance into a pilot. Download and product-update signup are
        separate secondary choices. Do not invent pricing, a free trial, or a launch date.

        Boundaries: this CRM-to-computer marketing workflow is a pilot, not a shipped universal
        promise. Do not advertise automatic social publishing, every social network, 24/7 inference
        from a sleeping laptop, unlimited subscription use, zero AI costs, or guaranteed savings.
        Do not imply the website already exposes every CRM workflow. Siri integration is not a claim.
        Draft one article, one email, and three social posts as a single review package. No sends,
        publishing, ad purchases, contact-list access, or customer-specific stories are authorized.
        """;
}
