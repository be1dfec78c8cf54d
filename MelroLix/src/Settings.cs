using System.Linq;

namespace MelroLix
{
    public class Settings
    {
        /// <summary>
        /// TCP send buffer size
        /// </summary>
        public const int SendBufferSize = 10000;

        /// <summary>
        /// TCP receive buffer size
        /// </summary>
        public const int ReceiveBufferSize = 10000;

        /// <summary>
        /// Specificies if TCP algo for messsage boundary is enabled
        /// </summary>
        public const bool NoDelay = false;

        /// <summary>
        /// Device live confirmation interval
        /// </summary>
        public const int AliveCheckInterval = (int)(1.5 * 1000); // 1.5 seconds

        /// <summary>
        /// The timeout to wait for a response from a device
        /// </summary>
        public const int AliveTimeout = 5 * 1000;

        /// <summary>
        /// Minimum number of digits before to be considered a phone number
        /// </summary>
        public static int MinimumDigits = 5;

        /// <summary>
        /// The folder that holds this library's files for the current user
        /// </summary>
        public static readonly string SettingsDirectory = System.IO.Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "SMSFromPC");

        /// <summary>
        /// The file of the paired devices' ids and passwords
        /// </summary>
        public static readonly string AuthenticationTableFile = System.IO.Path.Combine(SettingsDirectory, "AuthenticationTable.txt");
    }
}
