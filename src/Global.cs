using System;
using System.Collections.Generic;
using System.Globalization;
using valmetra.Standard.Base.Enums;

namespace valmetra.Standard.Global.Mail
{
    /// <summary>
    /// One mail as a folder listing shows it; addresses are joined with ';'.
    /// </summary>
    public class MailboxContent
    {
        public string Id { get; set; }
        public bool IsRead { get; set; }
        public string Title { get; set; }
        public string Body { get; set; }
        public DateTime Date { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string Cc { get; set; }
        public MailAssignStatus AssignStatus { get; set; }
        public int? ConvertedEMailTenant { get; set; }
        public int? ConvertedEMailCode { get; set; }
    }

    public class MailboxFolder
    {
        public string Id { get; set; }
        public string ParentId { get; set; }
        public int Index { get; set; }
        public int UnreadItemsCount { get; set; }
        public string Name { get; set; }
        public MailboxFolderType FolderType { get; set; }
    }

    /// <summary>
    /// The OAuth token endpoint's answer, under its JSON names.
    /// </summary>
    public class MicrosoftGraphLoginResponse
    {
        public string access_token { get; set; }
        public int expires_in { get; set; }
        public string refresh_token { get; set; }
    }
}

namespace valmetra.Standard.Global.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// The moment as an ISO 8601 UTC literal, e.g. 2026-12-13T00:00:00Z; local times are
        /// converted to UTC.
        /// </summary>
        public static string ToIso(this DateTime dateTime)
        {
            return dateTime.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture);
        }
    }
}

namespace valmetra.Standard.Global.Structures
{
    /// <summary>
    /// One page of items, with the page's number and the count of items on all pages.
    /// </summary>
    public class PaginationList<T> : List<T>
    {
        public int Page { get; set; }
        public int TotalCount { get; set; }

        public PaginationList(IEnumerable<T> items, int page, int totalCount) : base(items)
        {
            Page = page;
            TotalCount = totalCount;
        }
    }
}
