using System.Collections.Generic;

namespace Lanbelix.Core.Sync;

/// <summary>One response element of a 207 multistatus.</summary>
public sealed class DavResponse
{
    /// <summary>
    /// Empty strings stand for elements absent from the response.
    /// </summary>
    public string Href = "", DisplayName = "", Etag = "", Ctag = "", Color = "", CalendarData = "";
    public string CurrentUserPrincipal = "", CalendarHomeSet = "";
    public bool IsCalendar, IsCollection, SupportsVEvent, HasComponentInfo;
    /// <summary>Privilege names ("bind", "unbind", "write", "all", ...).</summary>
    public HashSet<string> Privileges = new();
}
