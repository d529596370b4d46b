/*
 * Holds data for moving safehouse contents between saves: item dictionaries with a format version
 * and hash, a plan that relates source and target dictionaries, and per-chunk bytes with transfer
 * counts. Only fields are declared; they carry no behaviour of their own.
 */
using System.Collections.Generic;


using System.IO.Compression;

using System.Security.Cryptography;


namespace SYRONEX
{
    internal sealed class SafehouseTransferDictionary
    {
        public int FormatVersion;
        public int ItemCount;
        public string Hash;
        public string NonItemSignature;
        internal Dictionary<short, SafehouseTransferFormat.Item> Items;
        internal Dictionary<string, string> Categories;
    }

    internal sealed class SafehouseTransferPlan
    {
        public bool Supported;
        public string UnsupportedReason = "";
        public int ChangedMappings;
        public string[] MissingTypes = new string[0];
        internal SafehouseTransferDictionary Source;
        internal SafehouseTransferDictionary Target;
        /// <summary>
        /// Mapping and Missing use the same short key type as the Items dictionaries of Source and
        /// Target.
        /// </summary>
        internal Dictionary<short, short> Mapping;
        internal HashSet<short> Missing;
    }

    internal sealed class SafehouseTransferChunk
    {
        public byte[] Bytes;
        public int WorldVersion;
        public long RecordCount;
        public long ItemQuantity;
        public long ItemsTransferred;
        public long ItemsRemoved;
        public long ItemsUnchanged;
        public long NestedRecords;
        public long ExtraReferences;
        public bool ItemCountKnown;
        public string CountUnknownReason = "";
        public string UnsupportedReason = "";
        public string[] DroppedTypes = new string[0];
    }
}
