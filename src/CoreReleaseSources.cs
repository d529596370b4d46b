/*
 * Downloads the newest signed manifest and its signature from a mirror origin and returns both
 * once they verify. On transport errors, or when the mirror's manifest is older than the current
 * version, it returns the caller's fallback fetcher's result instead. It also maps signed GitHub
 * asset URLs to a mirror URL plus the original, and decides which mirror URIs may be requested.
 */
using System;
using System.IO;
using System.Net;
using System.Threading;

namespace SYRONEX
{
    internal static class CoreReleaseSources
    {
        /// <summary>
        /// Mirror origin used to build asset URLs and to check requested URIs.
        /// </summary>
        const string Origin = "https://peltevo.com";

        internal static byte[][] Lookup(CancellationToken token,Func<string,CancellationToken,Stream> open,Func<CancellationToken,byte[][]> github,string key,string current)
        {
            const int maxSignature = 1024, maxManifest = 1024 * 1024; byte[] raw,signature;
            try
            {
                token.ThrowIfCancellationRequested();
                // The manifest is read with a size bound and parsed before verification only to
                // learn the version for the signature URL.
                using(var stream=open("https://peltevo.com/updates/latest/update-manifest.json",token))raw=CoreReleaseNetwork.ReadBounded(stream,maxManifest,token);
                token.ThrowIfCancellationRequested();
                // The version is checked against the strict three-part format before it is
                // inserted into the signature URL.
                var version=CoreReleaseProtocol.ParseManifest(raw).version;CoreReleaseProtocol.ParseVersion(version);
                using(var stream=open("https://peltevo.com/releases/v"+version+"/update-manifest.sig",token))signature=CoreReleaseNetwork.ReadBounded(stream,maxSignature,token);
            }
            catch(Exception error){token.ThrowIfCancellationRequested();if(!TransportFailure(error))throw;DisposeResponse(error);return github(token);}
            token.ThrowIfCancellationRequested();
            var manifest=CoreReleaseProtocol.Verify(raw,signature,key,"0.0.0");
            if(CoreReleaseProtocol.ParseVersion(manifest.version)<CoreReleaseProtocol.ParseVersion(current))return github(token);
            return new[]{raw,signature};
        }

        /// <summary>
        /// Example: "v1.2.3/app.zip" after ReleaseBase gives version "1.2.3" and returns the
        /// mirror's "/releases/v1.2.3/app.zip" first, then the signed URL.
        /// </summary>
        internal static string[] AssetUrls(string signedUrl)
        {
            if(signedUrl==null||!signedUrl.StartsWith(CoreReleaseProtocol.ReleaseBase,StringComparison.Ordinal))throw new InvalidDataException("Untrusted release URL.");
            var remainder=signedUrl.Substring(CoreReleaseProtocol.ReleaseBase.Length);var slash=remainder.IndexOf('/');
            if(slash<2||remainder[0]!='v')throw new InvalidDataException("Invalid release asset URL.");
            var version=remainder.Substring(1,slash-1);CoreReleaseProtocol.ParseVersion(version);CoreReleaseProtocol.ValidateUrl(signedUrl,version);
            // GitHub remains the signed authority; the mirror must exactly reproduce its bytes.
            return new[]{Origin+"/releases/"+remainder,signedUrl};
        }
        internal static bool Allowed(Uri uri)
        {
            if(uri.Scheme!="https"||uri.Host!="peltevo.com"||!uri.IsDefaultPort||uri.UserInfo!=""||uri.Query!=""||uri.Fragment!="")return false;
            if(uri.AbsoluteUri==Origin+"/updates/latest/update-manifest.json"||uri.AbsoluteUri==Origin+"/updates/latest/update-manifest.sig")return true;
            if(!uri.AbsoluteUri.StartsWith(Origin+"/releases/",StringComparison.Ordinal))return false;
            // The added 10 skips "/releases/", rebuilding the equivalent signed URL so the
            // AssetUrls checks decide.
            try{AssetUrls(CoreReleaseProtocol.ReleaseBase+uri.AbsoluteUri.Substring(Origin.Length+10));return true;}catch(InvalidDataException){return false;}
        }
        /// <summary>
        /// WebException and other I/O errors count as transport failures; InvalidDataException is
        /// excluded.
        /// </summary>
        internal static bool TransportFailure(Exception error){return error is WebException||(error is IOException&&!(error is InvalidDataException));}
        /// <summary>
        /// Disposes the response carried by a WebException so its connection is released.
        /// </summary>
        internal static void DisposeResponse(Exception error){var web=error as WebException;if(web!=null&&web.Response!=null)web.Response.Dispose();}
    }
}
