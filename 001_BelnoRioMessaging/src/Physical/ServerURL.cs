/*
 * Parses a comma-separated provider URL into server locations. Blank entries are dropped and the
 * rest are trimmed and passed to NorrimexUri.ConvertURIs. The first result's scheme becomes
 * Protocol, and each result adds one host and port. RandomLocations builds a freshly shuffled copy
 * on every read and leaves the parsed list untouched.
 */
using System;
using System.Collections.Generic;

namespace BelnoRio.Messaging.Physical
{
    /// <summary>
    /// A provider URL listing one or more servers, such as "t3://a:7001,b:7002". Entries without a
    /// scheme or port borrow them as NorrimexUri.ConvertURIs decides.
    /// </summary>
    internal sealed class ServerURL
    {
        internal sealed class Location
        {
            internal readonly string host;
            internal readonly int port;

            internal Location(string host, int port)
            {
                this.host = host;
                this.port = port;
            }
        }

        private readonly List<Location> locations = new List<Location>();
        private readonly string protocol;

        internal ServerURL(string url)
        {
            if (url == null)
            {
                // Only null throws; a URL such as " , , " gives zero entries and still reaches
                // ConvertURIs.
                throw new ArgumentException("No provider URL is set");
            }
            List<string> entries = new List<string>();
            foreach (string entry in url.Split(','))
            {
                if (entry.Trim().Length > 0)
                {
                    entries.Add(entry.Trim());
                }
            }
            NorrimexUri[] uris = NorrimexUri.ConvertURIs(entries.ToArray());
            if (uris == null)
            {
                // With a null result the object keeps no locations and a null Protocol, so
                // AddressCount reads 0.
                return;
            }
            // Protocol is taken from the first entry only, whatever schemes later entries carry.
            protocol = uris[0].Scheme;
            foreach (NorrimexUri uri in uris)
            {
                locations.Add(new Location(uri.Host, uri.Port));
            }
        }

        internal int AddressCount
        {
            get { return locations.Count; }
        }

        internal string Protocol
        {
            get { return protocol; }
        }

        /// <summary>The servers in a new random order, so clients spread over them.</summary>
        internal IEnumerable<Location> RandomLocations
        {
            get
            {
                List<Location> shuffled = new List<Location>(locations);
                Random random = new Random();
                // Fisher–Yates shuffle: each index from the end swaps with one chosen from 0 to i
                // inclusive. Three locations take two swaps, at i = 2 and then i = 1.
                for (int i = shuffled.Count - 1; i > 0; i--)
                {
                    int j = random.Next(i + 1);
                    Location swap = shuffled[i];
                    shuffled[i] = shuffled[j];
                    shuffled[j] = swap;
                }
                return shuffled;
            }
        }
    }
}
