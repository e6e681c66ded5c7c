using System;

namespace BreakingPoint
{
    public static class UriUtil
    {
        public static Uri BuildUri(string p_strUri)
        {
            Uri uriUri = null;
            if (Uri.TryCreate(p_strUri, UriKind.Absolute, out uriUri)) { return uriUri; }
            else
            {
                string strUri = "http://" + p_strUri;
                if (Uri.TryCreate(strUri, UriKind.Absolute, out uriUri)) { return uriUri; }
            }
            // Null when neither form parses.
            return null;
        }

        public static bool TryBuildUri(string p_strUri, out Uri p_uriUri)
        {
            // True exactly when BuildUri produced a URI.
            p_uriUri = BuildUri(p_strUri);
            return (p_uriUri != null);
        }
    }
}
