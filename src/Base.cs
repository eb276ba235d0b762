using System;

namespace valmetra.Standard.Base
{
    /// <summary>
    /// Thrown when a mailbox's stored credentials can't be used or renewed.
    /// </summary>
    public class AuthException : Exception
    {
        public AuthException(string message) : base(message)
        {
        }
    }
}

namespace valmetra.Standard.Base.Enums
{
    public enum MailAssignStatus { unassigned, assignedToContact, assignedToProject }

    public enum MailboxFolderType { Standard, Inbox, Sent, Draft, Deleted }
}
