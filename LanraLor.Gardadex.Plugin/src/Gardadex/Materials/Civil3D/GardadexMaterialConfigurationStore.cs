/*
 * Stores the drawing's material configuration as an Xrecord under a fixed key in the named objects
 * dictionary, so the settings travel with the drawing. Save encodes the configuration with the
 * codec and writes the bytes as a run of binary-chunk values. TryLoad does the reverse: it joins
 * those chunks back into one byte array and hands it to the codec to decode. TryLoad reports a
 * missing entry as false with an empty reason, and reports damaged data as false with a message.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using LanraLor.Gardadex.Core.Materials;

namespace LanraLor.Gardadex.Plugin.Features.Gardadex.Materials.Civil3D;

internal static class GardadexMaterialConfigurationStore
{
    internal const string RecordKey = "LANRALOR_GARDADEX_MATERIAL_CONFIGURATION";

    /// <summary>
    /// Each binary-chunk value holds at most this many bytes, so larger payloads are split across
    /// several values.
    /// </summary>
    private const int BinaryChunkSize = 127;
    /// <summary>
    /// Upper limit on the reassembled payload when loading, so an oversized record is rejected
    /// instead of being read in full.
    /// </summary>
    private const int MaximumEncodedBytes = 1000000;

    public static bool TryLoad(
        Database database,
        out GardadexMaterialConfiguration configuration,
        out string reason)
    {
        if (database is null)
            throw new ArgumentNullException(nameof(database));

        // Defaults are assigned first, so every early return before decoding still hands the
        // caller a usable configuration.
        configuration = GardadexMaterialConfiguration.CreateDefaults();
        reason = string.Empty;
        // An open-close transaction is enough here because this path only reads.
        using var transaction = database.TransactionManager.StartOpenCloseTransaction();
        var dictionary = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForRead);
        // A missing entry means nothing has been saved yet, so the reason stays empty. The failure
        // paths below set a reason, which lets callers tell the two cases apart.
        if (!dictionary.Contains(RecordKey))
        {
            transaction.Commit();
            return false;
        }

        // The `as` cast gives null when the entry is some other object type. That case and an
        // Xrecord with no data both end up in the null check below.
        var xrecord = transaction.GetObject(
            dictionary.GetAt(RecordKey),
            OpenMode.ForRead) as Xrecord;
        var buffer = xrecord?.Data;
        if (buffer is null)
        {
            reason = "The drawing's saved Gardadex material configuration is not a readable Xrecord.";
            transaction.Commit();
            return false;
        }

        using (buffer)
        {
            byte[] encoded;
            try
            {
                encoded = FromResultBuffer(buffer);
            }
            catch (InvalidOperationException ex)
            {
                reason = ex.Message;
                transaction.Commit();
                return false;
            }

            var loaded = GardadexMaterialConfigurationCodec.TryDecode(
                encoded,
                out configuration,
                out reason);
            transaction.Commit();
            return loaded;
        }
    }

    public static void Save(
        Database database,
        GardadexMaterialConfiguration configuration)
    {
        if (database is null)
            throw new ArgumentNullException(nameof(database));
        if (configuration is null)
            throw new ArgumentNullException(nameof(configuration));

        var encoded = GardadexMaterialConfigurationCodec.Encode(configuration);
        using var transaction = database.TransactionManager.StartTransaction();
        var dictionary = (DBDictionary)transaction.GetObject(
            database.NamedObjectsDictionaryId,
            OpenMode.ForRead);
        // The dictionary was opened for read, so UpgradeOpen is needed before a new entry can be
        // added.
        if (!dictionary.Contains(RecordKey))
        {
            dictionary.UpgradeOpen();
            var created = new Xrecord();
            dictionary.SetAt(RecordKey, created);
            transaction.AddNewlyCreatedDBObject(created, true);
        }

        // If an entry of another type already sits under the key, it is not overwritten; the save
        // fails with this exception.
        var xrecord = transaction.GetObject(
            dictionary.GetAt(RecordKey),
            OpenMode.ForWrite) as Xrecord
            ?? throw new InvalidOperationException(
                "The drawing's Gardadex material configuration entry is not an Xrecord.");
        using var buffer = ToResultBuffer(encoded);
        // The whole data list is replaced, so chunks from an earlier, longer save do not remain.
        xrecord.Data = buffer;
        transaction.Commit();
    }

    /// <summary>
    /// Splits the data into chunks of at most 127 bytes, for example 300 bytes become 127, 127 and
    /// 46. Empty input produces an empty buffer, which FromResultBuffer rejects as empty on load.
    /// </summary>
    private static ResultBuffer ToResultBuffer(byte[] data)
    {
        var values = new List<TypedValue>();
        for (var offset = 0; offset < data.Length; offset += BinaryChunkSize)
        {
            var length = Math.Min(BinaryChunkSize, data.Length - offset);
            var chunk = new byte[length];
            Buffer.BlockCopy(data, offset, chunk, 0, length);
            values.Add(new TypedValue((int)DxfCode.BinaryChunk, chunk));
        }

        return new ResultBuffer(values.ToArray());
    }

    private static byte[] FromResultBuffer(ResultBuffer buffer)
    {
        var values = new List<byte>();
        foreach (var value in buffer)
        {
            // Any value that is not a binary chunk makes the whole record invalid, rather than
            // being skipped.
            if (value.TypeCode != (int)DxfCode.BinaryChunk
                || value.Value is not byte[] chunk)
            {
                throw new InvalidOperationException(
                    "The drawing's saved Gardadex material configuration contains an invalid Xrecord value.");
            }

            // The limit is checked before appending, so the list never grows past
            // MaximumEncodedBytes.
            if (values.Count + chunk.Length > MaximumEncodedBytes)
            {
                throw new InvalidOperationException(
                    "The drawing's saved Gardadex material configuration exceeds the supported size.");
            }

            values.AddRange(chunk);
        }

        if (values.Count == 0)
        {
            throw new InvalidOperationException(
                "The drawing's saved Gardadex material configuration Xrecord is empty.");
        }

        return values.ToArray();
    }
}
