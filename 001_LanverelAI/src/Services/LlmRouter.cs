using Microsoft.EntityFrameworkCore;
using Lanverel.Data;
using SydeTor.Abstractions.LlmRouting;

namespace Lanverel.AI.Services;

/// <summary>Routes a function's calls to a provider and model, and runs them there.</summary>
public sealed class LlmRouter(ILlmProviderRegistry providers, IDbContextFactory<LanverelConfigDbContext> configDb) : ILlmRouter
{
    public async Task<LlmModelSelection> SelectOptimalModelAsync(string functionType, string prompt, LlmRouterOptions options)
    {
        var ct = options.RequestCancellationToken;
        if (!string.IsNullOrWhiteSpace(options.OverrideProvider) && !string.IsNullOrWhiteSpace(options.OverrideModel))
        {
            return new LlmModelSelection
            {
                Provider = options.OverrideProvider,
                Model = options.OverrideModel,
                Reason = options.OverrideProvenance == LlmOverrideProvenance.AdministrativeForceBypass
                    ? "Policy exact override: the administrator's route is used as given."
                    : "Requested route.",
            };
        }

        // The profile's own route: the saved preference of the function, else an enabled
        // provider's default model, else the first model that provider lists.
        await using var db = await configDb.CreateDbContextAsync(ct);
        var preference = await db.FunctionPreferences.AsNoTracking()
            .FirstOrDefaultAsync(p => p.FunctionType == functionType && p.IsEnabled && p.PreferredProvider != null, ct);
        if (preference is not null && providers.GetProvider(preference.PreferredProvider!) is not null)
        {
            return new LlmModelSelection { Provider = preference.PreferredProvider!, Model = preference.PreferredModel, Reason = $"Saved route of {functionType}." };
        }

        var enabled = await db.LlmProviderSettings.AsNoTracking().Where(p => p.IsEnabled && !p.DisabledByHealthCheck).ToListAsync(ct);
        foreach (var settings in enabled)
        {
            if (providers.GetProvider(settings.ProviderName) is not { } provider) continue;
            var model = string.IsNullOrWhiteSpace(settings.DefaultModel)
                ? (await provider.ListModelsAsync(ct)).FirstOrDefault()
                : settings.DefaultModel;
            if (model is not null)
            {
                return new LlmModelSelection { Provider = provider.ProviderName, Model = model, Reason = "The profile's enabled provider." };
            }
        }

        throw new LlmRouteTemporarilyUnavailableException($"No enabled provider of this profile can serve {functionType}.");
    }

    public async Task<ChatToolUseResponse> ChatWithToolsAsync(string functionType, ChatToolUseRequest request, CancellationToken cancellationToken)
    {
        request.Options.RequestCancellationToken = cancellationToken;
        var prompt = request.Messages.LastOrDefault(m => m.Role == ChatRole.User)?.Content ?? string.Empty;
        var selection = await SelectOptimalModelAsync(functionType, prompt, request.Options);
        var provider = providers.GetProvider(selection.Provider)
            ?? throw new LlmRouteTemporarilyUnavailableException($"Provider {selection.Provider} is not registered.");
        return await provider.ChatAsync(selection.Model, request, cancellationToken);
    }
}
