/*
 * Reads the outbound gateway configuration, checks the listen port and every route, and returns
 * the routes in a dictionary keyed by each route's parsed CONNECT authority. For each route, the
 * authority must parse, the route name must pass GatewaySecureTunnel's check, and at least one of
 * the QUIC, WSS or TLS endpoints must be present. Legacy key fields are rejected, and a peer
 * identity, when given, must parse. ReadEndpoint rebuilds each endpoint URI from its parsed
 * authority and a fixed path for its scheme. Any rejected value stops the whole load with an
 * exception.
 */
namespace BriviRa.Gateway;

internal sealed record GatewayOutboundSettings(
    int ListenPort,
    IReadOnlyDictionary<string, GatewayOutboundRoute> Routes)
{
    public static GatewayOutboundSettings Load(string path)
    {
        var configuration = LocalRelaySettings.LoadConfig<Configuration>(
            path, "BRIVIRA_OUTBOUND_CONFIG");
        // The port must be in 1 to 65535. A null routes array is rejected, but an empty array
        // passes and yields an empty route table.
        if (configuration.ListenPort is < 1 or > 65535 || configuration.Routes == null)
            throw new InvalidDataException("Недопустимый порт или список исходящих маршрутов BriviRa.");

        var routes = new Dictionary<string, GatewayOutboundRoute>(StringComparer.Ordinal);
        foreach (var route in configuration.Routes)
        {
            if (route == null || !GatewayConnectRequest.TryParseAuthority(
                    route.Authority, out var authority))
                throw new InvalidDataException("Для исходящего маршрута требуется точный адрес CONNECT.");
            GatewaySecureTunnel.ValidateRouteName(route.Route);
            var quic = ReadEndpoint(
                route.Quic, "quic", "");
            var wss = ReadEndpoint(
                route.Wss, "wss", "/brivira/v1/tunnel");
            // The Tcp field is written with the tls scheme, and like QUIC it may carry no path
            // except a lone slash.
            var tcp = ReadEndpoint(route.Tcp, "tls", "");
            if (quic == null && wss == null && tcp == null)
                throw new InvalidDataException(
                    "Для исходящего маршрута требуется хотя бы один транспорт.");
            // Separate signing and encryption keys are no longer accepted;
            // a route names its peer through peerIdentity.
            if (route.SigningSpki != null || route.EncryptionSpki != null)
                throw new InvalidDataException(
                    "Старые ключи маршрута заменяются парой peerIdentity.");
            // The parsed bytes are discarded: this call only validates, and the route keeps the
            // original base64 string.
            if (route.PeerIdentity != null)
                GatewayPeerIdentity.Parse(route.PeerIdentity);
            var outbound = new GatewayOutboundRoute(
                authority, route.Route, quic, wss, tcp, route.PeerIdentity);
            // TryAdd fails when a second route parses to an authority already present under the
            // ordinal comparer, so duplicates abort loading instead of overwriting.
            if (!routes.TryAdd(authority, outbound))
                throw new InvalidDataException(
                    "Адрес CONNECT повторяется в исходящих маршрутах.");
        }
        return new GatewayOutboundSettings(configuration.ListenPort, routes);
    }

    private static Uri? ReadEndpoint(
        string? value, string scheme, string routePath)
    {
        if (value == null) return null;
        var prefix = scheme + "://";
        if (!value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("Недопустимая схема транспорта исходящего маршрута.");
        // The slash search starts after the scheme prefix, so the slashes of "://" are never
        // mistaken for the path start.
        var pathStart = value.IndexOf('/', prefix.Length);
        var path = pathStart < 0 ? "" : value[pathStart..];
        var authority = pathStart < 0
            ? value[prefix.Length..]
            : value[prefix.Length..pathStart];
        if (path != routePath && (routePath != "" || path != "/") ||
            !GatewayConnectRequest.TryParseAuthority(authority, out var normalized))
            throw new InvalidDataException("Недопустимый адрес транспорта исходящего маршрута.");
        // Rebuilding from the lowercase prefix and the parsed authority lowercases the scheme and
        // drops a lone trailing slash.
        return new Uri(prefix + normalized + routePath, UriKind.Absolute);
    }

    private sealed record Configuration(
        int ListenPort, RouteConfiguration[]? Routes);
    private sealed record RouteConfiguration(
        string Authority, string Route,
        string? Quic = null, string? Wss = null, string? Tcp = null,
        string? PeerIdentity = null,
        // Retained so old route keys still parse and can be rejected clearly
        // instead of being silently ignored.
        string? SigningSpki = null, string? EncryptionSpki = null,
        string? IntroductionFile = null);
}
