/*
 * Edits the route list without changing it, returning a new list or throwing a user-facing
 * message.
 */
using PelleNor.Services;

namespace PelleNor.Models;

public static class EmbyRouteEditor
{
    public static IReadOnlyList<EmbyRoute> Remove(IReadOnlyList<EmbyRoute> existing, string id)
    {
        // A missing id is reported before the last-route check.
        if (existing.All(route => route.Id != id))
        {
            throw new InvalidOperationException("线路已不存在，请重新打开线路列表。");
        }

        // This keeps at least one route.
        if (existing.Count <= 1)
        {
            throw new InvalidOperationException("至少保留一条线路。");
        }

        return existing.Where(route => route.Id != id).ToArray();
    }

    /// <summary>
    /// The route dialog's copy: the route under a new id, named with " 副本", right after its source.
    /// </summary>
    public static IReadOnlyList<EmbyRoute> Copy(IReadOnlyList<EmbyRoute> existing, string id)
    {
        var index = existing.ToList().FindIndex(route => route.Id == id);
        if (index < 0) throw new InvalidOperationException("线路已不存在，请重新打开线路列表。");
        if (existing.Count >= 100) throw new InvalidOperationException("最多保存 100 条线路。");
        return existing.Take(index + 1).Append(existing[index] with { Id = Guid.NewGuid().ToString("N"), Name = existing[index].Name + " 副本" }).Concat(existing.Skip(index + 1)).ToArray();
    }

    public static IReadOnlyList<EmbyRoute> Add(IReadOnlyList<EmbyRoute> existing, string name, string input)
    {
        var rows = input.Split(['\r', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (rows.Length == 0) throw new InvalidOperationException("请输入线路域名地址。");
        var urls = rows.Select(value => EmbyService.NormalizeServerUrl(
            value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || value.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
                ? value : "http://" + value)).ToArray();
        var routes = existing.ToList();
        // A name applies only when a single address is given.
        var optionalName = urls.Length == 1 ? name.Trim() : "";
        foreach (var url in urls)
        {
            // A known URL, ignoring trailing slashes, is renamed rather than duplicated; a
            // repeated line matches the route it just added.
            var current = routes.FindIndex(route => route.Url.TrimEnd('/') == url);
            if (current >= 0)
            {
                if (optionalName.Length > 0) routes[current] = routes[current] with { Name = optionalName };
                continue;
            }
            // A new route gets a random id and defaults its name to the host.
            routes.Add(new EmbyRoute(Guid.NewGuid().ToString("N"),
                optionalName.Length > 0 ? optionalName : new Uri(url).Host, url));
        }
        // The 100 limit is checked after adding, so an excess batch adds nothing.
        if (routes.Count > 100) throw new InvalidOperationException("最多保存 100 条线路。");
        return routes;
    }
}
