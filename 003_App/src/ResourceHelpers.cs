/*
 * Helpers for loading resources: they resolve a URI against a base, create an indexed or plain
 * source from an attribute, wrap a stream with a monitor, and grow a byte buffer to fit more data.
 */
using System;
using System.Globalization;
using System.IO;

    internal static class ResourceHelpers
    {
        /// <summary>
        /// Resolution order: a non-null result from progress wins first. Next, an absolute uri is
        /// returned unchanged. A relative uri with no base throws ParseException, whose message
        /// depends on a fixed prefix check. Otherwise z.crh combines the base and the uri.
        /// </summary>
        internal static Uri ResolveUri(Uri uri, Uri baseUri, Progress progress)
        {
            Uri resolved;
            if (progress != null)
            {
                resolved = progress.__n488a075c6d1d16a573545be9(baseUri, uri);
                if (resolved != null)
                {
                    return resolved;
                }
            }
            if (uri.IsAbsoluteUri)
            {
                return uri;
            }
            if (baseUri == null)
            {
                string message = (UriFormatter.zqq(uri).StartsWith(ResourceLookup.con(-925757986), StringComparison.Ordinal) ? ErrorMessages.wni(UriFormatter.zqq(uri)) : ErrorMessages.wnh(UriFormatter.zqq(uri)));
                throw new ParseException(message);
            }
            return z.crh(baseUri, uri);
        }

        internal static mq CreateIndexedSource(ih source, chx attributes, ckm monitor)
        {
            string text;
            if (attributes.zlk(ResourceLookup.con(-925757978), out text))
            {
                // int.Parse uses the invariant culture and throws FormatException on text that is
                // not a number. A negative index is rejected with ParseException, so zero is the
                // lowest index accepted.
                int index = int.Parse(text, CultureInfo.InvariantCulture);
                if (index < 0)
                {
                    throw new ParseException(ErrorMessages.woh(text));
                }
                return mq.hnx(source, monitor, index);
            }
            return mq.hny(source, monitor);
        }

        internal static bxd WrapStream(Stream stream, ckm monitor)
        {
            return new bxd(stream, monitor);
        }

        /// <summary>
        /// Grows the buffer only when the free space after the used bytes is less than required,
        /// and then only by the shortfall, copying just the used bytes. Example: length 10, used 6,
        /// required 7 gives 4 free, 3 missing and a new length of 13.
        /// </summary>
        internal static void ResizeBuffer(ref byte[] buffer, int used, int required)
        {
            int available = buffer.Length - used;
            if (required <= available)
            {
                return;
            }
            int missing = required - available;
            byte[] previous = buffer;
            buffer = new byte[buffer.Length + missing];
            Buffer.BlockCopy(previous, 0, buffer, 0, used);
        }
    }
