/*
 * Holds the app's version number and where its update information is fetched from.
 */
namespace SMSFromPC_Server
{
    public class AppInfo
    {
        public static int VersionCode = 2;
        public static string UpdateXml = @"http://updates.example/uploads/SMSFromPCUpdateInfo.xml";
    }
}
