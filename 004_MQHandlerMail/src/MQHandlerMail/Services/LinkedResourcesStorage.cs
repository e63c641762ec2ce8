/*
 * Turns a content-id reference found in an HTML mail body into an inline image part, using a fixed
 * static table of MIME types and base64 payloads. The table is keyed by the full "cid:" form that
 * appears in the HTML. The returned resource carries the id without that prefix, so the reference
 * in the body and the attached part match. Each call builds a new stream and resource, so a caller
 * can add the result to one message and let it be disposed with that message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Mail;
using System.Net.Mime;

namespace MQHandlerMail.Services;

public class LinkedResourcesStorage
{
    /// <summary>
    /// Lookup is exact and case-sensitive on the whole key: "cid:blank" matches, but "blank" and
    /// "CID:blank" both return null. Any unknown id also returns null rather than throwing, and the
    /// caller decides what to do with it.
    /// </summary>
    public LinkedResource? GetImageResourceByCid(string cid)
    {
        if (!_cidImages.TryGetValue(cid, out (string mime, string base64Content) imageData))
        {
            return null;
        }

        // The payload is decoded again on every call into a fresh stream, so no two resources
        // share a stream or its position. The stream is handed to the returned resource instead of
        // being disposed here.
        MemoryStream imageStream = new(Convert.FromBase64String(imageData.base64Content));
        // For the id, Replace turns "cid:blank" into "blank", which is the Content-ID that the
        // HTML reference "cid:blank" resolves to. Replace removes every occurrence of "cid:", not
        // only a leading one.
        LinkedResource linkedResource = new LinkedResource(imageStream, imageData.mime)
        {
            ContentId = cid.Replace("cid:", ""),
            ContentType = new ContentType(imageData.mime),
            TransferEncoding = TransferEncoding.Base64
        };

        return linkedResource;
    }

    /// <summary>
    /// Static and read-only, so all instances share one table, including the transient ones created
    /// by the container. Keys keep the "cid:" prefix because callers pass matches taken straight
    /// from the HTML. Each value pairs a MIME type with base64 image bytes.
    /// </summary>
    private static readonly Dictionary<string, (string mime, string base64Content)> _cidImages = new()
    {
        {
            "cid:blank",
            (
                "image/gif",
                "R0lGODlhAQABAPcAAAAAAIAAAACAAICAAAAAgIAAgACAgICAgMDAwP8AAAD/AP//AAAA//8A/wD//////wAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAMwAAZgAAmQAAzAAA/wAzAAAzMwAzZgAzmQAzzAAz/wBmAABmMwBmZgBmmQBmzABm/wCZAACZMwCZZgCZmQCZzACZ/wDMAADMMwDMZgDMmQDMzADM/wD/AAD/MwD/ZgD/mQD/zAD//zMAADMAMzMAZjMAmTMAzDMA/zMzADMzMzMzZjMzmTMzzDMz/zNmADNmMzNmZjNmmTNmzDNm/zOZADOZMzOZZjOZmTOZzDOZ/zPMADPMMzPMZjPMmTPMzDPM/zP/ADP/MzP/ZjP/mTP/zDP//2YAAGYAM2YAZmYAmWYAzGYA/2YzAGYzM2YzZmYzmWYzzGYz/2ZmAGZmM2ZmZmZmmWZmzGZm/2aZAGaZM2aZZmaZmWaZzGaZ/2bMAGbMM2bMZmbMmWbMzGbM/2b/AGb/M2b/Zmb/mWb/zGb//5kAAJkAM5kAZpkAmZkAzJkA/5kzAJkzM5kzZpkzmZkzzJkz/5lmAJlmM5lmZplmmZlmzJlm/5mZAJmZM5mZZpmZmZmZzJmZ/5nMAJnMM5nMZpnMmZnMzJnM/5n/AJn/M5n/Zpn/mZn/zJn//8wAAMwAM8wAZswAmcwAzMwA/8wzAMwzM8wzZswzmcwzzMwz/8xmAMxmM8xmZsxmmcxmzMxm/8yZAMyZM8yZZsyZmcyZzMyZ/8zMAMzMM8zMZszMmczMzMzM/8z/AMz/M8z/Zsz/mcz/zMz///8AAP8AM/8AZv8Amf8AzP8A//8zAP8zM/8zZv8zmf8zzP8z//9mAP9mM/9mZv9mmf9mzP9m//+ZAP+ZM/+ZZv+Zmf+ZzP+Z///MAP/MM//MZv/Mmf/MzP/M////AP//M///Zv//mf//zP///yH5BAEAABAALAAAAAABAAEAAAgEAP8FBAA7"
            )
        },
        {
            "cid:respuser",
            (
                "image/bmp",
                "Qk32AgAAAAAAADYAAAAoAAAADgAAABAAAAABABgAAAAAAMACAADEDgAAxA4AAAAAAAAAAAAA////qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqq////AACqqqrOzs7Ozs6qqqrOzs7Ozs7Ozs7Ozs7Ozs7Ozs6qqqrOzs7Ozs6qqqoAAKqqqs7Ozs7Ozqqqqs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozqqqqs7Ozs7OzqqqqgAAqqqqzs7Ozs7Oqqqqzs7Ozs7Ozs7Ozs7Ozs7Ozs7Oqqqqzs7Ozs7OqqqqAACqqqrOzs7Ozs6qqqrOzs7Ozs7Ozs7Ozs7Ozs7Ozs6qqqrOzs7Ozs6qqqoAAKqqqs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7OzqqqqgAAqqqqzs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7OqqqqAAD///+qqqrOzs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs7Ozs6qqqr///8AAP///////6qqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqqv///////wAA////////////////////////////////////////////////////////AAD///////////////////+qqqqqqqqqqqqqqqqr///////////////////8AAP///////////////6qqqs7Ozs7Ozs7Ozs7Ozqqqqv///////////////wAA////////////////qqqqzs7Ozs7Ozs7Ozs7Oqqqq////////////////AAD///////////////+qqqrOzs7Ozs7Ozs7Ozs6qqqr///////////////8AAP///////////////6qqqs7Ozs7Ozs7Ozs7Ozqqqqv///////////////wAA////////////////////qqqqqqqqqqqqqqqq////////////////////AAA="
            )
        },
        {
            "cid:subblockmarker",
            (
                "image/bmp",
                "Qk1uAQAAAAAAADYAAAAoAAAABwAAAA0AAAABABgAAAAAADgBAAAAAAAAAAAAAAAAAAAAAAAA/7pC////////////////////////AAAA/7pC/7pC////////////////////AAAA/7pC/7pC/7pC////////////////AAAA/7pC/7pC/7pC/7pC////////////AAAA/7pC/7pC/7pC/7pC/7pC/v7+////AAAA/7pC/7pC/7pC/7pC/7pC/7pC8PDwAAAA/7pC/7pC/7pC/7pC/7pC/7pC/7pCAAAA/7pC/7pC/7pC/7pC/7pC/7pC/Pz8AAAA/7pC/7pC/7pC/7pC/7pC////////AAAA/7pC/7pC/7pC/7pC////////////AAAA/7pC/7pC/7pC////////////////AAAA/7pC/7pC////////////////////AAAA/7pC////////////////////////AAAA"
            )
        },
    };
}
