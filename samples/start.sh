#!/usr/bin/env bash
# Starts one gateway on a fresh state directory with the sample configuration: `init`, then
# `serve`. Usage: samples/start.sh [state-directory]   (default: a new folder under /tmp)
set -euo pipefail
here=$(cd "$(dirname "$0")/.." && pwd)
state=${1:-$(mktemp -d /tmp/brivira-gateway.XXXXXX)}
mkdir -p "$state" && chmod 700 "$state"
mkdir -p -m 700 "$state/db" "$state/run" "$state/vault"
sqlite=$(readlink -f "$(ls /usr/lib/*/libsqlite3.so.0 | head -n 1)")
cat > "$state/exchange.json" <<JSON
{"socketPath":"$state/run/exchange.sock","testHttpPort":null,"allowedPeerIp":null,
 "databaseFile":"$state/db/brivira.db","sqliteLibrary":"$sqlite","trustFile":"$state/trust.json",
 "maximumEnvelopeBytes":65536,"maximumBodyBytes":65536,"maximumLifetimeSeconds":300,
 "allowedClockSkewSeconds":60,"upstreamTimeoutSeconds":30,"httpRoutes":[],
 "tcpRoutes":[{"name":"echo","upstreamHost":"127.0.0.1","upstreamPort":${ECHO_PORT:-7000}}],
 "maximumConcurrentTunnels":16,"maximumTunnelHandshakeBytes":4096}
JSON
[ -f "$state/trust.json" ] || echo '[]' > "$state/trust.json"
chmod 600 "$state/trust.json"
[ -f "$state/vault/key" ] || head -c 32 /dev/urandom > "$state/vault/key"
chmod 600 "$state/vault/key"
export BRIVIRA_EXCHANGE_CONFIG="$state/exchange.json"
export BRIVIRA_VAULT_KEY_FILE="$state/vault/key"
export BRIVIRA_VAULT_SCOPE=gateway
export BRIVIRA_VAULT_DB="$state/vault/identity.sqlite"
gateway="$here/002_Gateway/bin/Debug/net10.0/BriviRa.Gateway.dll"
[ -f "$gateway" ] || dotnet build "$here/002_Gateway/BriviRa.Gateway.csproj" >/dev/null
cd "$state"
echo "BRIVIRA_STATE=$state"
dotnet "$gateway" init
exec dotnet "$gateway" serve
