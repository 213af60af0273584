/*
 * Rewrites a URI on the production domain, with the host compared ignoring case, to the same URI
 * pointing at a fixed IP address; any other host returns false with the source unchanged.
 */
namespace TalriVel.Module.MenuAssistant.Services;

internal static class ProductionServerTransportFallback
{
    private const string ProductionDomain = "menu.service.example";
    private const string ProductionIpAddress = "203.0.113.10";

    public static bool TryCreate(Uri source, out Uri fallback)
    {
        if (!source.Host.Equals(ProductionDomain, StringComparison.OrdinalIgnoreCase))
        {
            fallback = source;
            return false;
        }

        fallback = new UriBuilder(source)
        {
            Host = ProductionIpAddress
        }.Uri;
        return true;
    }
}
