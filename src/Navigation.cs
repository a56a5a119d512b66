/*
 * Decides whether an address may be shown, and checks that rule against fixed lists. Only absolute
 * HTTPS URLs on port 443 with no user info pass, and the host must be exactly comic.example.
 * Program calls Test for the network-free policy check, and Shell calls Allowed for top-level,
 * frame and new-window navigations.
 */
using System;

namespace Calvitec
{
    // The entire navigable surface: one web application on a fixed HTTPS
    // host. No settings, arguments, query values, protocol options or
    // environment variables enter this module.
    internal static class Navigation
    {
        internal const string Home = "https://comic.example/";

        /// <summary>
        /// Any backslash rejects the string before parsing. IdnHost is the ASCII form of the host,
        /// so Unicode look-alikes compare as xn-- labels and never match. Port 443 holds both when
        /// it is written out and when it is omitted, as in the second allowed example.
        /// </summary>
        internal static bool Allowed(string raw)
        {
            Uri uri;
            return !string.IsNullOrWhiteSpace(raw)
                && raw.IndexOf('\\') < 0
                && Uri.TryCreate(raw, UriKind.Absolute, out uri)
                && uri.Scheme == Uri.UriSchemeHttps
                && uri.Port == 443
                && uri.UserInfo.Length == 0
                && string.Equals(uri.IdnHost, "comic.example",
                    StringComparison.OrdinalIgnoreCase);
        }

        // The URL rule is common to the interactive and isolated modes.
        internal static bool Test()
        {
            string[] allowed = new string[] {
                Home,
                "https://comic.example:443/watch?id=1",
                "https://COMIC.EXAMPLE/#/home"
            };
            foreach (string u in allowed) if (!Allowed(u)) return false;
            // Every entry must fail Allowed, or Test returns false; null and the empty string are
            // stopped by the first check before any parsing happens.
            string[] rejected = new string[] {
                null, "", "http://comic.example/",        // not HTTPS
                "https://comic.example:444/",             // non-default port
                "https://comic.example.evil.invalid/",    // deceptive suffix
                "https://admin.comic.example/",           // admin deployment
                "https://upload.comic.example/",          // upload deployment
                "https://comic.example@invalid.invalid/", // userinfo trick
                "https://other@comic.example/",
                "https://comic.example./",                // trailing-dot host
                "https://xn--comic-o9a.invalid/",         // look-alike IDN host
                "javascript:alert(1)", "data:text/plain,x",
                "file:///C:/Windows/", "https://comic.example\\@evil.invalid/"
            };
            foreach (string u in rejected) if (Allowed(u)) return false;
            return true;
        }
    }
}
