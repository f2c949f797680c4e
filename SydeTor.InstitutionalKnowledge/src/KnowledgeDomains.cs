namespace SydeTor.InstitutionalKnowledge;

/// <summary>
/// Canonical business-area keys are lowercase, with an underscore for two words. Normalize always
/// returns one of these constants.
/// </summary>
public static class KnowledgeDomains
{
    public const string Sales = "sales";
    public const string Pricing = "pricing";
    public const string Customer = "customer";
    public const string Contracts = "contracts";
    public const string Manufacturing = "manufacturing";
    public const string Logistics = "logistics";
    public const string Warehouse = "warehouse";
    public const string FieldService = "field_service";
    public const string Quality = "quality";
    public const string Engineering = "engineering";
    public const string Software = "software";
    public const string Infrastructure = "infrastructure";
    public const string Security = "security";
    public const string Finance = "finance";
    public const string Accounting = "accounting";
    public const string Procurement = "procurement";
    public const string HR = "hr";
    public const string Leadership = "leadership";
    public const string Compliance = "compliance";
    public const string Legal = "legal";
    public const string Regulatory = "regulatory";
    public const string Vendor = "vendor";
    public const string Partner = "partner";
    public const string General = "general";

    /// <summary>
    /// This order sets the output order of GetPromptDomainList. Normalize accepts a constant added
    /// here as-is. Give it a DomainDescriptions entry too, plus any aliases in DomainMappings.
    /// </summary>
    public static readonly IReadOnlyList<string> AllDomains =
    [
        Sales, Pricing, Customer, Contracts,
        Manufacturing, Logistics, Warehouse, FieldService, Quality,
        Engineering, Software, Infrastructure, Security,
        Finance, Accounting, Procurement,
        HR, Leadership,
        Compliance, Legal, Regulatory,
        Vendor, Partner,
        General
    ];

    /// <summary>
    /// Keyed by the same constants as AllDomains. A domain missing here makes an indexer lookup
    /// throw KeyNotFoundException.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DomainDescriptions =
        new Dictionary<string, string>
        {
            [Sales] = "Sales processes, leads, opportunities, revenue",
            [Pricing] = "Pricing decisions, discounts, quotes",
            [Customer] = "Customer relationships, support, satisfaction",
            [Contracts] = "Contracts, agreements, NDAs, terms",
            [Manufacturing] = "Production, assembly, capacity",
            [Logistics] = "Shipping, delivery, transportation",
            [Warehouse] = "Inventory, storage, fulfillment",
            [FieldService] = "On-site service, installations, repairs",
            [Quality] = "Quality control, testing, defects",
            [Engineering] = "Product design, R&D, hardware",
            [Software] = "Software development, features, bugs",
            [Infrastructure] = "IT infrastructure, systems, hosting",
            [Security] = "Security policies, access control, threats",
            [Finance] = "Financial decisions, budgets, investments",
            [Accounting] = "Accounting, billing, payments",
            [Procurement] = "Purchasing, vendors, orders",
            [HR] = "Human resources, payroll, benefits",
            [Leadership] = "Executive decisions, strategy, org structure",
            [Compliance] = "Regulatory compliance, audits, certifications",
            [Legal] = "Legal matters, disputes, IP",
            [Regulatory] = "Government regulations, permits, licenses",
            [Vendor] = "Vendor relationships, supplier management",
            [Partner] = "Partnerships, integrations, alliances",
            [General] = "General business decisions"
        };

    /// <summary>
    /// Keys must be lowercase. The case-insensitive comparer covers only the exact TryGetValue
    /// lookup, while the fuzzy step in Normalize runs case-sensitive Contains against lowercased
    /// input. Entries are set through the indexer, so a repeated key overwrites the earlier one
    /// instead of throwing. A value need not match its group heading, e.g. "fulfillment/onboarding"
    /// maps to FieldService.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> DomainMappings =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            // === Sales ===
            ["sales"] = Sales,
            ["bd"] = Sales,
            ["business development"] = Sales,
            ["sales/lead management"] = Sales,
            ["lead"] = Sales,
            ["leads"] = Sales,
            ["revenue"] = Sales,
            ["gtm"] = Sales,
            ["go-to-market"] = Sales,

            // === Pricing ===
            ["pricing"] = Pricing,
            ["price"] = Pricing,
            ["pricing strategy"] = Pricing,
            ["pricing/sales"] = Pricing,
            ["discount"] = Pricing,
            ["discounts"] = Pricing,
            ["quotes"] = Pricing,
            ["quotation"] = Pricing,

            // === Customer ===
            ["customer"] = Customer,
            ["customer service"] = Customer,
            ["customer/sales"] = Customer,
            ["customer support"] = Customer,
            ["client"] = Customer,
            ["customer success"] = Customer,
            ["customer segmentation and deployment strategy"] = Customer,

            // === Contracts ===
            ["contracts"] = Contracts,
            ["contract"] = Contracts,
            ["nda"] = Contracts,
            ["agreement"] = Contracts,
            ["legal/contracts"] = Contracts,
            ["terms"] = Contracts,

            // === Manufacturing ===
            ["manufacturing"] = Manufacturing,
            ["production"] = Manufacturing,
            ["assembly"] = Manufacturing,
            ["manufacturing and field service operations"] = Manufacturing,

            // === Logistics ===
            ["logistics"] = Logistics,
            ["shipping"] = Logistics,
            ["delivery"] = Logistics,
            ["freight"] = Logistics,
            ["logistics procurement"] = Logistics,
            ["transportation"] = Logistics,

            // === Warehouse ===
            ["warehouse"] = Warehouse,
            ["inventory"] = Warehouse,
            ["fulfillment"] = Warehouse,
            ["fulfillment/onboarding"] = FieldService, // Onboarding is field service

            // === Field Service ===
            ["field_service"] = FieldService,
            ["field service"] = FieldService,
            ["service"] = FieldService,
            ["installation"] = FieldService,
            ["installations"] = FieldService,
            ["onsite"] = FieldService,
            ["technical support"] = FieldService,
            ["deployment"] = FieldService,

            // === Quality ===
            ["quality"] = Quality,
            ["qa"] = Quality,
            ["quality control"] = Quality,
            ["testing"] = Quality,
            ["quality/customer service"] = Quality,

            // === Engineering ===
            ["engineering"] = Engineering,
            ["r&d"] = Engineering,
            ["product design"] = Engineering,
            ["hardware"] = Engineering,
            ["product"] = Engineering,
            ["plumbing/wastewater"] = Engineering,

            // === Software ===
            ["software"] = Software,
            ["dev"] = Software,
            ["development"] = Software,
            ["code"] = Software,

            // === Infrastructure ===
            ["infrastructure"] = Infrastructure,
            ["it"] = Infrastructure,
            ["systems"] = Infrastructure,
            ["hosting"] = Infrastructure,
            ["network"] = Infrastructure,

            // === Security ===
            ["security"] = Security,
            ["cybersecurity"] = Security,
            ["infosec"] = Security,
            ["access control"] = Security,
            ["threat"] = Security,
            ["firewall"] = Security,

            // === Finance ===
            ["finance"] = Finance,
            ["financial"] = Finance,
            ["budget"] = Finance,
            ["investment"] = Finance,
            ["banking"] = Finance,
            ["capital"] = Finance,

            // === Accounting ===
            ["accounting"] = Accounting,
            ["billing"] = Accounting,
            ["payments"] = Accounting,
            ["payable"] = Accounting,
            ["receivable"] = Accounting,
            ["invoicing"] = Accounting,
            ["accounts payable"] = Accounting,
            ["accounts receivable"] = Accounting,

            // === Procurement ===
            ["procurement"] = Procurement,
            ["purchasing"] = Procurement,
            ["buying"] = Procurement,
            ["supply chain"] = Procurement,
            ["sourcing"] = Procurement,

            // === HR ===
            ["hr"] = HR,
            ["human resources"] = HR,
            ["payroll"] = HR,
            ["benefits"] = HR,
            ["hr/payroll"] = HR,
            ["hr/leadership"] = HR, // Primary is HR
            ["human resources/payroll"] = HR,
            ["compensation"] = HR,
            ["recruiting"] = HR,
            ["hiring"] = HR,
            ["401k"] = HR,

            // === Leadership ===
            ["leadership"] = Leadership,
            ["executive"] = Leadership,
            ["management"] = Leadership,
            ["strategy"] = Leadership,
            ["org structure"] = Leadership,
            ["organizational"] = Leadership,

            // === Compliance ===
            ["compliance"] = Compliance,
            ["audit"] = Compliance,
            ["certification"] = Compliance,

            // === Legal ===
            ["legal"] = Legal,
            ["ip"] = Legal,
            ["intellectual property"] = Legal,
            ["dispute"] = Legal,

            // === Regulatory ===
            ["regulatory"] = Regulatory,
            ["regulation"] = Regulatory,
            ["permit"] = Regulatory,
            ["regulatory/trade"] = Regulatory,
            ["government"] = Regulatory,
            ["trade"] = Regulatory,

            // === Vendor ===
            ["vendor"] = Vendor,
            ["supplier"] = Vendor,
            ["suppliers"] = Vendor,
            ["vendors"] = Vendor,

            // === Partner ===
            ["partner"] = Partner,
            ["partnership"] = Partner,
            ["integration"] = Partner,
            ["alliance"] = Partner,
            ["integrations"] = Partner,

            // === Technical (mapped to Engineering or Software) ===
            ["technical"] = Engineering, // Default technical to engineering
            ["tech"] = Engineering,

            // === General ===
            ["general"] = General,
            ["other"] = General,
            ["misc"] = General,
            ["unknown"] = General,
            ["not specified"] = General,
            ["unspecified"] = General,
        };

    public static string Normalize(string domain)
    {
        // Null, empty and whitespace-only input all fall back to General instead of throwing.
        if (string.IsNullOrWhiteSpace(domain))
            return General;

        // Trimming lets " Sales " match "sales". Lowercasing is needed on top of the comparer
        // because AllDomains.Contains and the fuzzy Contains checks are case-sensitive. The
        // invariant culture keeps the result the same on every machine.
        var normalized = domain.Trim().ToLowerInvariant();

        // Exact alias match comes first, so a listed alias always beats a fuzzy hit.
        if (DomainMappings.TryGetValue(normalized, out var mapped))
            return mapped;

        // Accepts a canonical key directly even when it has no alias entry of its own.
        if (AllDomains.Contains(normalized))
            return normalized;

        // Fuzzy match - check if any known domain is contained in the input
        foreach (var (key, value) in DomainMappings)
        {
            // Substring match in either direction, and the first entry in enumeration order wins.
            // With entries in listed order, "pricing and sales" gives Sales because "sales" is
            // checked before "pricing". Short keys match broadly: "facilities" contains "it" and
            // gives Infrastructure, and a one-letter input such as "s" is found inside "sales".
            // Each call scans every mapping.
            if (normalized.Contains(key) || key.Contains(normalized))
                return value;
        }

        // Nothing matched in either direction, so unknown areas are grouped under General rather
        // than rejected.
        return General;
    }

    /// <summary>
    /// Comma-separated canonical keys in AllDomains order, e.g. "sales, pricing, customer, ...,
    /// general".
    /// </summary>
    public static string GetPromptDomainList() =>
        string.Join(", ", AllDomains);
}
