using Lanverel.Core.Models.Messaging;

namespace Lanverel.Core.Services.Identity;

/// <summary>Whether an address is the account owner's own.</summary>
public static class OwnerAddresses
{
    public static bool BelongsTo(string? address, EmailAccount account)
        => !string.IsNullOrWhiteSpace(address)
           && string.Equals(address.Trim().Trim('<', '>'), account.EmailAddress.Trim(), StringComparison.OrdinalIgnoreCase);
}
