/*
 * Plain data holders with public fields and no behavior, describing a safehouse transfer's bounds,
 * order changes, preview and result.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Management;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;
using Application = System.Windows.Forms.Application;
using Microsoft.Web.WebView2.Core;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace SYRONEX {
  /// <summary>
  /// Holds two integer corners; nothing here checks that each min value stays at or below its max
  /// value.
  /// </summary>
  internal sealed class SafehouseTransferBounds {
    public int minX;
    public int minY;
    public int maxX;
    public int maxY;
  }

  /// <summary>
  /// Holds one entry of a preview's order changes: an id with its source index and its target
  /// index.
  /// </summary>
  internal sealed class SafehouseTransferOrder {
    public string id;
    public int sourceIndex;
    public int targetIndex;
  }

  internal sealed class SafehouseTransferPreview {
    public string sourceId;
    public string targetId;
    public string previewStamp = "";
    public bool canTransfer;
    public SafehouseTransferBounds requestedBounds;
    public SafehouseTransferBounds actualBounds;
    public int marginChunks;
    public int chunkCount;
    public int overwrittenChunks;
    public int addedChunks;
    public long missingChunks;
    public long bytes;
    public long itemCount;
    /// <summary>
    /// Defaults to true, so itemCount reads as exact unless a producer clears this flag.
    /// </summary>
    public bool itemCountKnown = true;
    public long itemsTransferred;
    public long itemsRemoved;
    /// <summary>
    /// Every array starts empty rather than null, so a fresh preview can be iterated without null
    /// checks.
    /// </summary>
    public string[] sourceMods = new string[0];
    public string[] targetMods = new string[0];
    public string[] sourceOnlyMods = new string[0];
    public string[] targetOnlyMods = new string[0];
    public string[] missingTypes = new string[0];
    public string[] droppedTypes = new string[0];
    public string[] warnings = new string[0];
    public string[] errors = new string[0];
    public SafehouseTransferOrder[] orderChanges = new SafehouseTransferOrder[0];
  }

  internal sealed class SafehouseTransferResult {
    /// <summary>
    /// Starts as completed and must be overwritten for any other outcome; unlike the preview's
    /// arrays, the two type arrays below start null.
    /// </summary>
    public string status = "completed";
    public string message;
    public string sourceId;
    public string targetId;
    public string recoveryId;
    public int chunkCount;
    public long itemCount;
    public bool itemCountKnown = true;
    public long itemsTransferred;
    public long itemsRemoved;
    public string[] missingTypes;
    public string[] droppedTypes;
  }

}
