using System.Xml;

namespace SoftwareUpdating
{
    /// <summary>
    /// Reads the update description at an address (http, file URI or path), a plain XML such as
    /// &lt;update&gt;&lt;versionCode&gt;3&lt;/versionCode&gt;&lt;versionName&gt;1.3&lt;/versionName&gt;&lt;downloadLink&gt;http://...&lt;/downloadLink&gt;&lt;/update&gt;,
    /// and compares its version code with the running one. A missing element throws.
    /// </summary>
    public class UpdateChecker
    {
        public bool UpdateRequired { get; private set; }
        public string UpdateVersionName { get; private set; }
        public string DownloadLink { get; private set; }

        public UpdateChecker(string xmlAddress, int versionCode)
        {
            XmlDocument document = new XmlDocument();
            document.Load(xmlAddress);
            XmlElement update = document.DocumentElement;
            UpdateRequired = int.Parse(update["versionCode"].InnerText) > versionCode;
            UpdateVersionName = update["versionName"].InnerText;
            DownloadLink = update["downloadLink"].InnerText;
        }
    }
}
