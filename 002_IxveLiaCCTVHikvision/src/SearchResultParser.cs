/*
 * Turns an ISAPI recording-search XML reply into the reply's status string and a list of recording
 * segments. It adds one segment per searchMatchItem that has a playback URI plus a start and end
 * time. Lookups go by local element name through IsapiXml, so namespaced replies match too.
 */
using System.Net;
using IxveLia.CCTV.Core.Models;
using IxveLia.CCTV.Core.Time;
using IxveLia.CCTV.Hikvision.Xml;

namespace IxveLia.CCTV.Hikvision;

public static class SearchResultParser
{
    public static (string Status, IReadOnlyList<RecordingSegment> Segments) Parse(string xml)
    {
        var doc = IsapiXml.Parse(xml);
        var status = doc.ValueLocal("responseStatusStrg") ?? "";
        var list = new List<RecordingSegment>();
        foreach (var item in doc.DescendantsLocal("searchMatchItem")!)
        {
            var uri = item.ValueLocal("playbackURI");
            // Only the first timeSpan is read, and items lacking it, the URI or either time are
            // skipped without notice.
            var span = item.DescendantsLocal("timeSpan")!.FirstOrDefault()!;
            var start = span?.ValueLocal("startTime");
            var end = span?.ValueLocal("endTime");
            if (uri == null || start == null || end == null) continue;
            // The URI is HTML-decoded after XML parsing, so a leftover &amp; becomes & in
            // PlaybackUri.
            list.Add(new RecordingSegment
            {
                TrackId = item.ValueLocal("trackID") ?? "",
                StartUtc = HikvisionTime.ParseDeviceTime(start),
                EndUtc = HikvisionTime.ParseDeviceTime(end),
                PlaybackUri = WebUtility.HtmlDecode(uri),
                Codec = item.ValueLocal("codecType"),
                ContentType = item.ValueLocal("contentType"),
                RecordType = item.ValueLocal("metadataDescriptor")
            });
        }
        return (status, list);
    }
}
