/*
 * Parses XML with DTDs prohibited and no resolver, so any DOCTYPE raises XmlException. Elements
 * are found by local name regardless of namespace.
 */
using System.Xml;
using System.Xml.Linq;

namespace IxveLia.CCTV.Hikvision.Xml;

/// <summary>XML bez namespace'ów (ISAPI) + anty-XXE.</summary>
public static class IsapiXml
{
    public static XDocument Parse(string xml)
    {
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            IgnoreComments = true
        };
        using var sr = new StringReader(xml);
        using var reader = XmlReader.Create(sr, settings);
        return XDocument.Load(reader, LoadOptions.None);
    }

    public static string? Local(this XElement el) => el.Name.LocalName;

    public static IEnumerable<XElement> DescendantsLocal(this XContainer root, string name) =>
        root.Descendants().Where(e => e.Name.LocalName == name);

    /// <summary>
    /// Returns the first matching descendant's text, with nested text joined, or null if none
    /// matches. The container itself is never matched.
    /// </summary>
    public static string? ValueLocal(this XContainer root, string name) =>
        root.DescendantsLocal(name).FirstOrDefault()?.Value;
}
