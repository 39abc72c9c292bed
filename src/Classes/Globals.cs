/*
 * Holds application-wide static settings: the API base URL and key header, the logged-in user,
 * constants, and the base, config and cache directories. The directory setters create folders on
 * disk whenever they are assigned.
 */
using MibeTec.App.Win.Shared;
using System.IO;

namespace MibeTec.App.Win.Classes
{
    public class Globals
    {
        public static string MainWebUrl
        {
            // Read on every access, so changing the environment variable affects later requests.
            // Callers append "/" plus a path, so the value should have no trailing slash.
            get => System.Environment.GetEnvironmentVariable("MIBETEC_API_URL") ?? "https://api.photo-tagging.example";
        }
        public static string ApikeyName = "XApiKey";
        public static string ApikeyValue = "YOUR_API_KEY";

        /// <summary>
        /// Supplies the Jwt that Api sends as a bearer token.
        /// </summary>
        public static UserLogin userLogin { get; set; } = new UserLogin();

        public const string ConfigFileName = "config.json";
        public const string AllReadyProcessedTag = "MibeTec - AI";
        public const string ProcessColor = "#e9f7ee";
        public static string AppVersion { get; set; } = "";
        public static string ExifToolPath { get; set; } = "";

        public const int MaxNumberOfProcesses = 50;

        private static string _cacheDirectoryName = "";

        private static string _configDirectoryName = "";

        private static string _baseDirectoryName = "";

        public static string AppBasePath
        {
            get => _baseDirectoryName;
            // Setting this also sets both subpaths, whose setters create the directories. It must
            // therefore be set before Settings reads or writes the config file.
            set
            {
                _baseDirectoryName = value;
                if (!Directory.Exists(_baseDirectoryName))
                {
                    Directory.CreateDirectory(_baseDirectoryName);
                }
                // For example, a base of C:\App gives C:\App\config\ with a trailing backslash.
                AppConfigPath = _baseDirectoryName + "\\config\\";
                AppCachePath = _baseDirectoryName + "\\cache\\";
            }
        }
        public static string AppConfigPath
        {
            get => _configDirectoryName;
            set
            {
                _configDirectoryName = value;
                if (!Directory.Exists(_configDirectoryName))
                {
                    Directory.CreateDirectory(_configDirectoryName);
                }
            }
        }

        public static string AppCachePath
        {
            get => _cacheDirectoryName;
            set
            {
                _cacheDirectoryName = value;
                if (!Directory.Exists(_cacheDirectoryName))
                {
                    Directory.CreateDirectory(_cacheDirectoryName);
                }
            }
        }
    }
}
