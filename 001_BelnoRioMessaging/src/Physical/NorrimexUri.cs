using System;
using BelnoRio.Messaging.Util;

namespace BelnoRio.Messaging.Physical
{
    /// <summary>
    /// Uri subclass that records whether the scheme and the port were written by the user or filled
    /// in during conversion.
    /// </summary>
    class NorrimexUri : Uri
    {

        // has the original scheme in URL string
        public bool HasOrigScheme = false;

        // has the original port in URL string
        public bool HasOrigPort = false;

        const int DEF_PORT = 7001;

        internal NorrimexUri(String ss)
            : base(ss)
        {
        }
        internal static NorrimexUri[] ConvertURIs(String[] strUris)
        {
            if (strUris.Length < 1)
                return null;
            NorrimexUri[] newUris = new NorrimexUri[strUris.Length];


            for (int i = 0; i < strUris.Length; ++i)
            {
                NorrimexUri newUri = null;

                try
                {
                    newUri = new NorrimexUri(strUris[i]);
                    // A string like "host:7001" parses with "host" taken as the scheme and an
                    // empty host, so it is rebuilt with a borrowed scheme in front.
                    if (newUri.Scheme != null && newUri.Host == "")
                    {
                        //user Syntax is invalid
                        //Uri needs a 2 or more segments, must have scheme:\\host
                        String scheme = GetSchemeFromPrevious(newUris, i);

                        // newUris[i-1] is already set at this point, so the scheme comes from the
                        // converted previous entry.
                        String uriText = scheme + "://" + strUris[i];
                        newUri = new NorrimexUri(uriText);
                        newUri.HasOrigScheme = false;
                    }
                    else
                    {
                        newUri.HasOrigScheme = true;
                    }
                }
                catch
                {
                    //user syntax is invalid, didn't specify method, just ip port
                    //Uri needs at least 2 segments, must have scheme:\\host
                    String scheme = GetSchemeFromPrevious(newUris, i);

                    String uriText = scheme + "://" + strUris[i];
                    // The rebuilt string is parsed outside any try, so an entry that still fails
                    // to parse throws from ConvertURIs.
                    newUri = new NorrimexUri(uriText);
                    newUri.HasOrigScheme = false;

                }
                newUris[i] = newUri;
            }

            // Walks backwards so that each entry borrows its port from a next entry that has
            // already been given one.
            for (int i = newUris.Length - 1; i >= 0; --i)
            {
                if (newUris[i].Port == -1)
                {
                    //user syntax is invalid, no port specification,
					// So we use next url's port in the string

                    bool origScheme = newUris[i].HasOrigScheme;

                    int port = GetPortFromNextUrl(newUris, i);
                    String uriText = newUris[i].Scheme + "://" + newUris[i].Host + ":" + port;
                    newUris[i] = new NorrimexUri(uriText);
                    newUris[i].HasOrigPort = false;
                    // Building a new NorrimexUri resets both flags, so the scheme flag is copied over
                    // from the old instance.
                    newUris[i].HasOrigScheme = origScheme;
                }
                else
                {
                    newUris[i].HasOrigPort = true;
                }
            }
            // This must run after both fill passes, because it depends on the HasOrigScheme and
            // HasOrigPort flags they set.
            ReCheckSchemeandPort( newUris );
            
            if (Logger.IsLoggable
                    (Logger.Category.Transport, Logger.Level.Verbose))
            {
                foreach (NorrimexUri url in newUris)
                    Logger.LogLn("Converted URL: " + url.ToString());
            }
            return newUris;
        }

        /// <summary>
        /// Throws when curIdx is out of range or the previous entry is null. Index 0 always gets
        /// "t3".
        /// </summary>
        internal static String GetSchemeFromPrevious(Uri[] urls, int curIdx)
        {
            int size = urls.Length;
            if (curIdx >= size)
                throw new ArgumentException("Current index is larger than total" +
                    " array size " + size);
            if (curIdx < 1)
                return "t3";    // use t3 as default

            if (urls[curIdx - 1] == null)
                throw new ArgumentException("prvious Uri is null ");

            return urls[curIdx - 1].Scheme;
        }

        /// <summary>
        /// Throws when curIdx is out of range or the next entry is null. The last index always gets
        /// DEF_PORT.
        /// </summary>
        internal static int GetPortFromNextUrl(Uri[] urls, int curIdx)
        {
            int size = urls.Length;
            if (curIdx >= size)
                throw new ArgumentException("Current index is larger than total" +
                    " array size " + size);
            if (curIdx == (size - 1))
                return DEF_PORT;

            // The check is on the next entry, although the message names the previous one.
            if (urls[curIdx + 1] == null)
                throw new ArgumentException("prvious Uri is null ");

            return urls[curIdx + 1].Port;
        }

        // after URL conversion, a URL without its own scheme that follows
        // a URL with its own port gets the t3 scheme, and a URL without its
        // own port that precedes a URL with its own scheme gets the default port
        internal static void ReCheckSchemeandPort(NorrimexUri [] urls)
        {
            // Forward pass, so a replaced entry is looked at before the one after it.
            for( int i = 0; i < urls.Length; ++i)
            {
                int prevI = i - 1;
                if ( prevI >= 0 &&
                    !urls[i].HasOrigScheme && urls[prevI].HasOrigPort)
                {
                    bool origPort = urls[i].HasOrigPort;
                    String uriText = "t3://" + urls[i].Host + ":" + urls[i].Port;
                    urls[i] = new NorrimexUri(uriText);
                    urls[i].HasOrigScheme = false;
                    urls[i].HasOrigPort = origPort;
                }
            }
            // Backward pass. It sees the schemes already replaced by the forward pass.
            for(int i = urls.Length-1; i >=0; i--)
            {
                int nextI = i + 1;
                if ( nextI < urls.Length &&
                     !urls[i].HasOrigPort && urls[nextI].HasOrigScheme )
                {
                    bool origScheme = urls[i].HasOrigScheme;
                    String uriText = urls[i].Scheme + "://" +  urls[i].Host +
                        ":" + DEF_PORT;
                    urls[i] = new NorrimexUri(uriText);
                    urls[i].HasOrigPort = false;
                    urls[i].HasOrigScheme = origScheme;
                }
            }
        }

        public override string  ToString()
        {
            return (base.ToString() + " OrigScheme="  + HasOrigScheme +
                " OrigPort=" + HasOrigPort);
        }
  }
}
