/*
 * Plain settings classes with no behaviour of their own. AppSettings holds one nested object per
 * section (Baserow, BaserowSystem, Logging and ErrorHandling), and Logging nests two further
 * sections for browser-cache and Baserow logging.
 */
namespace Baserow.Net.Config
{
    public class AppSettings
    {
        public string BasePath { get; set; } = "/";
        /// <summary>
        /// The section properties have no initializer, so each stays null until it is assigned.
        /// Only BasePath and some of the string settings get defaults.
        /// </summary>
        public BaserowSettings Baserow { get; set; }
        public BaserowSystem BaserowSystem { get; set; }
        public Logging Logging { get; set; }
        public ErrorHandling ErrorHandling { get; set; }
    }

    public class BaserowSettings
    {
        /// <summary>
        /// Starts as an empty string, while the int IDs below default to 0 until they are set.
        /// </summary>
        public string BaseUrl { get; set; } = string.Empty;
        public int WorkspaceId { get; set; }
        public int DatabaseId { get; set; }
        public string LogoName { get; set; } = string.Empty;
        public string FavIconName { get; set; } = string.Empty;
    }

    public class BaserowSystem
    {
        public int TriggerTableId { get; set; }
    }

    public class Logging
    {
        public BrowserCacheLogging BrowserCacheLogging { get; set; }
        public BaserowLogging BaserowLogging { get; set; }
        /// <summary>
        /// Unlike the other strings, AdminEmail has no default and starts as null.
        /// </summary>
        public string AdminEmail { get; set; }
    }

    public class BrowserCacheLogging
    {
        public bool Enabled { get; set; }
        public int MaxCacheSize { get; set; }
    }

    public class BaserowLogging
    {
        public bool Enabled { get; set; }
        public int LogTableId { get; set; }
        public string MinimumLevel { get; set; } = string.Empty;
        /// <summary>
        /// These are plain ints with no range check here, so both start at 0 unless set.
        /// </summary>
        public int MaxRetries { get; set; }
        public int RetryDelaySeconds { get; set; }
    }

    public class ErrorHandling
    {
        public bool ShowToastNotifications { get; set; }
        public int ErrorIconVisibilityMinutes { get; set; }
        public int AutoClearErrorsAfterMinutes { get; set; }
    }
}
