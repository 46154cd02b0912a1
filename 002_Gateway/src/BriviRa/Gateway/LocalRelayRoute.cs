/*
 * Defines plain route records and a table of named TCP upstreams. The constructor validates every
 * definition once, and afterwards lookups only read the dictionary.
 */
namespace BriviRa.Gateway;

internal sealed record LocalRelayRoute(string Peer, string Origin);
internal sealed record LocalRelaySelfRoute(string Endpoint, string Origin);
internal sealed record TcpRouteDefinition(string Name, string UpstreamHost, int UpstreamPort);

internal sealed class TcpRouteTable
{
    private readonly Dictionary<string, TcpRouteDefinition> _routes = new(StringComparer.Ordinal);

    public TcpRouteTable(IEnumerable<TcpRouteDefinition> definitions)
    {
        ArgumentNullException.ThrowIfNull(definitions);

        foreach (var route in definitions)
        {
            // Rejects null entries, bad names, bad hosts, ports outside 1–65535 and repeated
            // names. TryAdd stays last because it both detects duplicates and stores the route,
            // and one bad entry aborts the whole constructor.
            if (route is null
                || route.Name is not { Length: > 0 and <= 64 }
                || route.Name.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.' && c != '_')
                || route.UpstreamHost is not { Length: > 0 and <= 253 }
                || Uri.CheckHostName(route.UpstreamHost) == UriHostNameType.Unknown
                || route.UpstreamPort is < 1 or > 65535
                || !_routes.TryAdd(route.Name, route))
            {
                throw new InvalidDataException("Некорректный или повторяющийся TCP-маршрут BriviRa.");
            }
        }
    }

    /// <summary>
    /// The ordinal comparer makes matching exact, so "Api" does not find a route named "api".
    /// </summary>
    public bool TryResolve(string name, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out TcpRouteDefinition? route) =>
        _routes.TryGetValue(name, out route);
}
