/*
 * Holds the exception types the services throw, the event log source names with AddSource for
 * filing a record under extra sources, and the build status strings with their predicates.
 * BusinessLogicException is the base class of YamlParseException and the type EncryptionService
 * throws when decryption fails.
 */
using System;

namespace Landedex.Services
{
    public class ResourceNotFoundException : Exception
    {
        /// <summary>
        /// The message is formatted only when arguments are given, so ("Role with ID={0} not
        /// found", 7) gives "Role with ID=7 not found", and a message passed without arguments is
        /// kept as written.
        /// </summary>
        public ResourceNotFoundException(string message, params object[] args) : base(args.Length > 0 ? string.Format(message, args) : message)
        {
        }
    }

    public class BusinessLogicException : Exception
    {
        public BusinessLogicException(string message) : base(message)
        {
        }
    }

    public class AccessDeniedException : Exception
    {
        public AccessDeniedException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// EventLogService stores these names as text, so renaming a member changes the stored Source
    /// value and earlier records would no longer match it.
    /// </summary>
    public enum EventLogSource
    {
        Account,
        AccountSettings,
        Team,
        Membership,
        UserPreferences,
        UserSettings,
        Project,
        Build,
        BuildJob
    }

    /// <summary>
    /// A further source and source id under which an event log record is filed.
    /// </summary>
    public class AddSource
    {
        public EventLogSource Source { get; set; }
        public int SourceId { get; set; }
    }

    public static class BuildStatus
    {
        public const string Queued = "queued";
        public const string Success = "success";
        public const string Failed = "failed";
        public const string Cancelled = "cancelled";

        public static bool IsSuccess(string status)
        {
            return status == Success;
        }

        public static bool IsFailed(string status)
        {
            return status == Failed;
        }

        public static bool IsCancelled(string status)
        {
            return status == Cancelled;
        }

        /// <summary>
        /// Completed means success, failed or cancelled. "queued" and any other string count as not
        /// completed.
        /// </summary>
        public static bool IsCompleted(string status)
        {
            return IsSuccess(status) || IsFailed(status) || IsCancelled(status);
        }
    }
}
