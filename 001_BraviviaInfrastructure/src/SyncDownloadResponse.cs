/*
 * Holds one downloaded page of sync feed entries, a more-available flag, and the latest cursor
 * value.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Bravivia.Contracts.Api;
using Bravivia.Core;

namespace Bravivia.Infrastructure;

public sealed record SyncDownloadResponse(
    SyncFeedEntry[] Entries,
    bool HasMore,
    long LatestCursor);
