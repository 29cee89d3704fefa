/*
 * Turns a WebDAV 207 multistatus body into one DavResponse per closed response element by
 * streaming it through an XmlReader. Each start tag pushes a (namespace, lowercased name) pair
 * onto a stack of open elements and may set flags on the current response. Text is gathered in a
 * shared buffer, and EndElement reads that buffer to fill text properties, pops the stack and
 * clears the buffer. A response joins the result list only when its closing tag is reached.
 */
using System.Xml;

namespace Lanbelix.Core.Sync;

/// <summary>
/// Liest WebDAV-207-Multistatus-Antworten per XmlReader und liefert je
/// response-Element ein DavResponse mit den erkannten Properties.
/// </summary>
public static class MultiStatusParser
{
    private const string DavNs = "DAV:";

    public static List<DavResponse> Parse(string xml)
    {
        var responses = new List<DavResponse>();
        // Holds the response being filled and is null outside a response element, so properties
        // found there are ignored.
        DavResponse? current = null;
        // Stack of open elements; Inside searches the whole stack, so it matches any ancestor, not
        // only the direct parent.
        var path = new List<(string Ns, string Name)>();
        var buffer = new System.Text.StringBuilder();

        bool Inside(string name) => path.Exists(p => p.Name == name);

        // Ein Element endet: Ergebnis ernten. Bei leerem Element ist der
        // Puffer leer.
        void EndElement(string ns, string name)
        {
            // The buffer holds only text read since the last start or end tag, so for a leaf
            // element this is its full content.
            string text = buffer.ToString().Trim();
            switch (name)
            {
                // A href nested in current-user-principal or calendar-home-set belongs to that
                // property. Any other href becomes the response's own address only while none is
                // set yet, so the first one wins.
                case "href" when ns == DavNs && current is not null:
                    if (Inside("current-user-principal")) current.CurrentUserPrincipal = text;
                    else if (Inside("calendar-home-set")) current.CalendarHomeSet = text;
                    else if (current.Href.Length == 0) current.Href = text;
                    break;
                // An empty displayname leaves any earlier value in place.
                case "displayname" when ns == DavNs && text.Length > 0 && current is not null:
                    current.DisplayName = text;
                    break;
                case "getetag" when ns == DavNs && current is not null:
                    current.Etag = text;
                    break;
                case "getctag" when current is not null:   // Namespace beliebig
                    current.Ctag = text;
                    break;
                case "calendar-color" when text.Length > 0 && current is not null:
                    current.Color = text;   // Namespace beliebig
                    break;
                case "calendar-data" when ns.Contains("caldav") && current is not null:
                    // Unlike the other values this is not trimmed, so the calendar body keeps its
                    // leading and trailing whitespace.
                    current.CalendarData = buffer.ToString();   // mit Whitespace
                    break;
                case "response":
                    if (current is not null) responses.Add(current);
                    current = null;
                    break;
            }
            // Popping here serves both real end tags and self-closing elements, which keeps the
            // stack aligned with the reader's depth.
            if (path.Count > 0) path.RemoveAt(path.Count - 1);
            buffer.Clear();
        }

        // Prohibiting DTDs makes a document type declaration raise XmlException. The catch below
        // then returns whatever was parsed before it.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            IgnoreComments = true,
            IgnoreProcessingInstructions = true,
        };
        try
        {
            using var reader = XmlReader.Create(new StringReader(xml), settings);
            while (reader.Read())
            {
                switch (reader.NodeType)
                {
                    case XmlNodeType.Element:
                    {
                        string ns = reader.NamespaceURI;
                        // Names are lowercased so matches ignore case. DAV: names need the exact
                        // namespace, while CalDAV ones only need a namespace containing "caldav".
                        string name = reader.LocalName.ToLowerInvariant();
                        bool empty = reader.IsEmptyElement;
                        // The name attribute must be read now, while the reader still sits on the
                        // start tag.
                        string? comp = name == "comp" ? reader.GetAttribute("name") : null;
                        path.Add((ns, name));
                        // Clearing here drops any text a parent element had before this child.
                        buffer.Clear();
                        if (name == "response")
                        {
                            current = new DavResponse();
                        }
                        else if (name == "calendar" && ns.Contains("caldav"))
                        {
                            // A CalDAV calendar element under resourcetype marks the response as a
                            // calendar; CalendarMarker does nothing for a null response.
                            if (Inside("resourcetype")) CalendarMarker(current);
                        }
                        else if (name == "collection" && ns == DavNs)
                        {
                            if (Inside("resourcetype") && current is not null)
                                current.IsCollection = true;
                        }
                        else if (name == "comp" && ns.Contains("caldav"))
                        {
                            if (current is not null)
                            {
                                current.HasComponentInfo = true;
                                // Example: <C:comp name="vevent"/> sets both HasComponentInfo and
                                // SupportsVEvent, while name="VTODO" sets only HasComponentInfo.
                                if (comp?.ToUpperInvariant() == "VEVENT") current.SupportsVEvent = true;
                            }
                        }
                        else if (name != "privilege" && Inside("privilege") && ns == DavNs)
                        {
                            // Every DAV: element inside a privilege wrapper, such as read or
                            // write, is recorded by its lowercased name.
                            current?.Privileges.Add(name);
                        }
                        // Leeres Element (<x/>): EndElement läuft nicht,
                        // der Pfad muss hier abgeräumt werden.
                        if (empty) EndElement(ns, name);
                        break;
                    }
                    case XmlNodeType.Text:
                    case XmlNodeType.CDATA:
                    case XmlNodeType.SignificantWhitespace:
                        buffer.Append(reader.Value);
                        break;
                    case XmlNodeType.EndElement:
                        EndElement(reader.NamespaceURI, reader.LocalName.ToLowerInvariant());
                        break;
                }
            }
        }
        catch (XmlException)
        {
            // kaputtes XML: was bis dahin geparst wurde, bleibt gültig
        }
        // After malformed XML, a response whose end tag was never reached is not in this list.
        return responses;
    }

    internal static void CalendarMarker(DavResponse? r)
    {
        if (r is not null) r.IsCalendar = true;
    }
}
