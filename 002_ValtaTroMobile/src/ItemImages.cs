using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using Warehouse.Business;
using Warehouse.Business.Entities;
using Warehouse.Data;

namespace ValtaTro.Mobile;

/// <summary>
/// Item pictures for the shell: an index of which items have a thumbnail, and
/// decoded pictures cached, decoded one at a time off the UI thread.
/// </summary>
public static class ItemImages
{
    private static readonly object sync = new();
    /// <summary>
    /// A null value marks a decode that is queued or running, or one that found no picture. Either
    /// way Request does not queue that id again until the cache is cleared.
    /// </summary>
    private static readonly Dictionary<long, Bitmap> cache = new();
    private static readonly Queue<(long id, Action<Bitmap> ready)> queue = new();
    // The decodes in flight, with the callers that asked again while it ran.
    private static readonly Dictionary<long, Action<Bitmap>> waiting = new();
    private const int DecodeWidth = 200;
    private const int MaxCached = 600;
    private static bool working;
    private static HashSet<long> withImage;

    /// <summary>The ids of the items that have a thumbnail, read in one query;
    /// the decodes kept so far are dropped.</summary>
    public static void Preload()
    {
        var ids = new HashSet<long>();
        try
        {
            using var reader = BusinessDomain.DataAccessProvider.ExecuteReader(
                "SELECT GoodsID FROM goodsimages WHERE IsThumbnail <> 0 AND Position = 0 " +
                "AND Data IS NOT NULL", Array.Empty<DbParam>());
            while (reader.Read())
                if (!reader.IsDBNull(0)) ids.Add(Convert.ToInt64(reader[0]));
        }
        catch (Exception)
        {
        }
        // A failed query still swaps in an empty set, so Has then answers false for every item
        // rather than waiting for an index.
        lock (sync)
        {
            withImage = ids;
            cache.Clear();
            queue.Clear();
            waiting.Clear();
        }
    }

    /// <summary>Whether the item has a picture; false until the index has been loaded.</summary>
    public static bool Has(long itemId)
    {
        lock (sync) return withImage?.Contains(itemId) == true;
    }

    /// <summary>The decoded picture if there is one already; never starts a decode.</summary>
    public static Bitmap Cached(long itemId)
    {
        lock (sync) return cache.TryGetValue(itemId, out var bitmap) ? bitmap : null;
    }

    /// <summary>
    /// Asks for the item's picture: calls ready at once if it is decoded, once it
    /// has been decoded otherwise — never with null, never twice for one request.
    /// </summary>
    public static void Request(long itemId, Action<Bitmap> ready)
    {
        lock (sync)
        {
            if (cache.TryGetValue(itemId, out var decoded))
            {
                if (decoded != null) ready(decoded);
                else if (waiting.ContainsKey(itemId)) waiting[itemId] += ready;
                return; // a null is a decode in flight (called when it ends), or no picture to show
            }
            // The marker goes in before queueing, so a second request for this id joins waiting
            // instead of starting another decode.
            cache[itemId] = null;
            waiting.TryAdd(itemId, null);
            queue.Enqueue((itemId, ready));
            // Set and cleared only under the lock, so one Serve loop runs at a time, and a request
            // arriving after it finds the queue empty starts a new one.
            if (working) return;
            working = true;
        }
        _ = System.Threading.Tasks.Task.Run(Serve);
    }

    private static void Serve()
    {
        while (true)
        {
            (long id, Action<Bitmap> ready) next;
            lock (sync)
            {
                if (!queue.TryDequeue(out next)) { working = false; return; }
            }
            // Decoded outside the lock so Has, Cached and Request never wait on a decode.
            var bitmap = Load(next.id);
            lock (sync)
            {
                // At 600 entries the whole cache is dropped rather than evicting single entries,
                // and later requests decode those items again.
                if (cache.Count >= MaxCached) cache.Clear();
                cache[next.id] = bitmap;
                if (waiting.Remove(next.id, out var more)) next.ready += more;
            }
            // When nothing was decoded no caller is told, so ready is never called with null.
            if (bitmap != null)
                Dispatcher.UIThread.Post(() => next.ready(bitmap));
        }
    }

    private static Bitmap Load(long itemId)
    {
        try // any failure reads as no picture
        {
            var image = ItemImage.Get(itemId, 0, true);
            if (image?.Data is not { Length: > 0 }) return null;
            using var stream = new MemoryStream(image.Data);
            return Bitmap.DecodeToWidth(stream, DecodeWidth);
        }
        catch { return null; }
    }

    /// <summary>Drops the decodes and the image index.</summary>
    public static void Clear()
    {
        lock (sync)
        {
            cache.Clear();
            queue.Clear();
            waiting.Clear();
            withImage = null;
        }
    }
}
