/*
 * Decides whether a scanned URL belongs to a configured domain and, if it does, swaps its prefix
 * for a configured replacement. RelevantURL must run first. It records in instance fields whether
 * the URL matched the global prefix, or which entry of the comma-separated match list it matched.
 * RedirectedURL then reads those fields to pick the replacement. Matching is an ordinal prefix
 * comparison.
 */
using System;

namespace RenreZo.Controller
{
    public class DomainNameController
    {
        private string _url;

        /// <summary>
        /// Set by RelevantURL when a list entry matched; if it is still false on the replacement
        /// path, RedirectedURL throws.
        /// </summary>
        private bool _relevantURL;
        /// <summary>
        /// Position of the matched entry in WebsiteDomainMatch; the replacement at the same
        /// position in NewWebsiteDomain is used.
        /// </summary>
        private int _relevantURLIndex;
        /// <summary>
        /// Set when the URL matched GlobalDomainMatch; RedirectedURL checks it before the list.
        /// </summary>
        private bool _globalURL;

        public DomainNameController(string url)
        {
            this._url = url;
        }

        /// <summary>
        /// URLs are matched against the domain list, and so replaced, only with checking on and a
        /// match list set.
        /// </summary>
        private static bool CheckingDomains => Properties.Settings.Default.CheckForDalvidexDomain && !String.IsNullOrEmpty(Properties.Settings.Default.WebsiteDomainMatch);

        /// <summary>
        /// With checking off, every URL counts as relevant. With it on, a non-https URL is rejected
        /// when RequireSSL is set. The global prefix is then tried before the list entries, in
        /// order, and the first match wins.
        /// </summary>
        public bool RelevantURL()
        {
            if (CheckingDomains)
            {
                if(!_url.StartsWith("https://", StringComparison.Ordinal) && Properties.Settings.Default.RequireSSL)
                {
                    return false;
                }
                if (!String.IsNullOrEmpty(Properties.Settings.Default.GlobalDomainMatch))
                {
                    var globalURLToCheck = Properties.Settings.Default.GlobalDomainMatch.Trim();
                    // The URL must be longer than the prefix, so a URL equal to it does not match;
                    // for example, a 12-character prefix needs a URL of at least 13 characters.
                    if (_url.Length > globalURLToCheck.Length && _url.Substring(0, globalURLToCheck.Length) == globalURLToCheck)
                    {
                        _globalURL = true;
                        return true;
                    }
                }
                // Each entry is trimmed before comparing, so spaces after commas are allowed; an
                // entry that is empty after trimming matches any non-empty URL.
                var multipleRelevantURLs = Properties.Settings.Default.WebsiteDomainMatch.Split(',');
                for(int i = 0; i < multipleRelevantURLs.Length; i++)
                {
                    var urlToCheck = multipleRelevantURLs[i].Trim();
                    if (_url.Length > urlToCheck.Length && _url.Substring(0,urlToCheck.Length) == urlToCheck)
                    {
                        _relevantURL = true;
                        _relevantURLIndex = i;
                        return true;
                    }
                }
            }
            else
            {
                return true;
            }
            return false;
            
        }

        /// <summary>
        /// Returns the URL with its matched prefix replaced. The URL comes back unchanged when
        /// redirection is off, when the replacement has no acceptable scheme, or when the two lists
        /// do not pair up.
        /// </summary>
        public string RedirectedURL()
        {
            if(_globalURL)
            {
                if (Properties.Settings.Default.BypassGlobalFobRouting && !String.IsNullOrEmpty(Properties.Settings.Default.GlobalFobDirectDomain))
                {
                    var redirectURL = Properties.Settings.Default.GlobalFobDirectDomain.Trim();

                    if(redirectURL.Substring(0,8) != "https://")
                    {
                        if (Properties.Settings.Default.RequireSSL || redirectURL.Substring(0, 7) != "http://")
                        {
                            return _url;
                        }
                    }

                    // Removes exactly the trimmed global prefix; for example, a 20-character
                    // prefix on a 35-character URL leaves its last 15 characters to append.
                    int globalURLLength = Properties.Settings.Default.GlobalDomainMatch.Trim().Length;

                    redirectURL += _url.Substring(globalURLLength);

                    return redirectURL;
                }
                else
                {
                    return _url;
                }
            }
            else
            {
                // Only a URL matched by RelevantURL has a domain to replace; with checking off, or no
                // match list, it is kept.
                if (Properties.Settings.Default.ReplaceWebsiteDomain && !String.IsNullOrEmpty(Properties.Settings.Default.NewWebsiteDomain) && CheckingDomains)
                {
                    if (!_relevantURL)
                    {
                        throw new NotSupportedException("Developer error - Must check RelevantURL before calling RedirectedURL method");
                    }

                    var multipleRelevantURLs = Properties.Settings.Default.WebsiteDomainMatch.Split(',');
                    var multipleRedirectURLs = Properties.Settings.Default.NewWebsiteDomain.Split(',');

                    // The two lists must be the same length so that positions pair up; three match
                    // entries with two replacements leave every URL unchanged.
                    if(multipleRelevantURLs.Length != multipleRedirectURLs.Length || _relevantURLIndex >= multipleRedirectURLs.Length)
                    {
                        return _url;
                    }

                    var redirectURL = multipleRedirectURLs[_relevantURLIndex].Trim();

                    if (redirectURL.Substring(0, 8) != "https://")
                    {
                        if (Properties.Settings.Default.RequireSSL || redirectURL.Substring(0, 7) != "http://")
                        {
                            return _url;
                        }
                    }

                    int checkURLLength = multipleRelevantURLs[_relevantURLIndex].Trim().Length;

                    redirectURL += _url.Substring(checkURLLength);

                    return redirectURL;
                }
                else
                {
                    return _url;
                }
            }
        }
    }
}
