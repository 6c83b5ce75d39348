using Postern.Core.Api;

namespace Postern.App.Services;

/// <summary>A conversation as the store lists it.</summary>
public sealed record ThreadRow(string ThreadId);

/// <summary>The engine's conversations, read page by page through the session's API client.</summary>
public sealed class ThreadStore(AppSession session)
{
    /// <summary>Up to <paramref name="limit"/> inbox conversations, newest first, after the first <paramref name="offset"/>.</summary>
    public async Task<List<ThreadRow>> ListThreadsAsync(int limit, int offset)
    {
        var rows = new List<ThreadRow>();
        var cursor = "";
        // The engine pages by cursor, so the offset is skipped on the way.
        while (rows.Count < limit && session.Api is { } api)
        {
            var page = await api.GetThreadsAsync(new ThreadListQuery { View = "inbox", Cursor = cursor.Length > 0 ? cursor : null });
            foreach (var thread in page.Threads)
            {
                if (rows.Count == limit) break;
                if (offset > 0) offset--;
                else rows.Add(new ThreadRow(thread.Id));
            }
            cursor = page.NextCursor;
            if (cursor.Length == 0) break;
        }
        return rows;
    }
}
