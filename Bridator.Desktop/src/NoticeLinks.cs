/*
 * Keeps a ten-minute map from notification arguments to page routes. Add stores a route under
 * notice= plus a fresh GUID token and returns the token, and Resolve returns the route only while
 * it is unexpired.
 */
namespace Bridator.Desktop;
using System;
using System.Collections.Generic;

internal sealed class NoticeLinks
{
    readonly Dictionary<string, (string Route, DateTimeOffset Expires)> links = [];

    internal string Add(Notice notice)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        // Expired entries are pruned on each Add.
        foreach ((string argument, (_, DateTimeOffset expiry)) in links)
            if (expiry <= now) links.Remove(argument);
        string token = Guid.NewGuid().ToString("N");
        links.Add("notice=" + token, (notice.Route, now.AddMinutes(10)));
        return token;
    }

    internal string? Resolve(string argument) =>
        links.TryGetValue(argument, out var item) && item.Expires > DateTimeOffset.UtcNow
            ? item.Route : null;

    internal void Clear() => links.Clear();
}
