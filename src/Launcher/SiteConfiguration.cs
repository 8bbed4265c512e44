using System;

namespace Launcher
{
    /// <summary>
    /// The endpoints of one realm: the site URL the launcher starts with and what the site's
    /// launcher info adds to it.
    /// </summary>
    class SiteConfiguration
    {
        public String secureSiteUrl;
        public String name;
        public String cdnUrl;
        public String siteUrl;
        public String cookieDomain;
        // Set once the launcher info has been read
        public Boolean valid = false;
    }
}
