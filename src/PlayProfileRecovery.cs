/*
 * Two plain data holders with only public fields: a recovery record with non-null defaults, and a
 * result that can carry such a record next to its status text.
 */
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Management;
using System.Security.Cryptography;
using System.Windows.Forms;
using Velopack;
using Velopack.Sources;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System.Web.Script.Serialization;

namespace SYRONEX
{
    sealed class PlayProfileRecovery
    {
        public bool pending = false;
        public bool canRecover = false;
        public string state = "none";
        public string stamp = "";
        /// <summary>
        /// Starts as an empty array, not null, so a new instance can be looped over without a null
        /// check.
        /// </summary>
        public string[] locations = new string[0];
        public string[] warnings = new string[0];
    }

    sealed class PlayProfileResult
    {
        public string status;
        public string message;
        public string profileId;
        public bool recoveryPending = false;
        /// <summary>
        /// Null by default; nothing here keeps it in step with recoveryPending.
        /// </summary>
        public PlayProfileRecovery pendingRecovery;
    }
}
