/*
 * Optional pull settings: a null value leaves that limit unset, and GatewayExchangeSettings.Load
 * range-checks any value that is given.
 */
using BriviRa.Exchange;

namespace Gateway;

internal sealed record GatewayPullSettings(long? MaximumSpoolBytes = null, int? MaximumConcurrentTransfers = null, int? IdleSeconds = null, PullBodyLimits DefaultBodyLimits = null, int? MaximumQueuedTransfers = null);
