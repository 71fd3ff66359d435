using System;
using System.Threading;
using LanraLor.Host.Core.CompactToolbar;

namespace LanraLor.Host.Plugin.CompactToolbar;

/// <summary>
/// Holds the compact toolbar model the running host published for the ETTOOLBAR command. Only the
/// runtime that published a model can clear it, so a disposed runtime never clears a newer one.
/// </summary>
internal static class CompactToolbarCommandServices
{
    private static CompactToolbarModel? model;

    internal static CompactToolbarModel? Model => Volatile.Read(ref model);

    internal static void Publish(CompactToolbarModel value)
    {
        Volatile.Write(ref model, value ?? throw new ArgumentNullException("value"));
    }

    internal static void Clear(CompactToolbarModel value)
    {
        Interlocked.CompareExchange(ref model, null, value);
    }
}
