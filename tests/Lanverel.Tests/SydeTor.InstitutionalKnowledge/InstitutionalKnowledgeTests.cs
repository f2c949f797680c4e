using SydeTor.InstitutionalKnowledge;

namespace Lanverel.Tests.InstitutionalKnowledge;

public class InstitutionalKnowledgeTests
{
    /// <summary>
    /// Known names map to their domain, such as NDA to contracts. Unknown and empty names fall back
    /// to general.
    /// </summary>
    [Theory]
    [InlineData("NDA", "contracts")]
    [InlineData("field_service", "field_service")]
    [InlineData("Quarterly zoology", "general")]
    [InlineData("", "general")]
    public void KnowledgeDomainsNormalizeNames(string name, string domain)
        => Assert.Equal(domain, KnowledgeDomains.Normalize(name));
}
