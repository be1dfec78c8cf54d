/*
 * Writes a small update XML to a temp file and points UpdateChecker at its file URI. It checks
 * that an update is required only when the file's versionCode is above the app's own, and that the
 * name and link are read in either case.
 */
using System;
using System.IO;
using SMSFromPC_Server;
using SoftwareUpdating;
using Xunit;

namespace Tests
{
    public class UpdateCheckerTests
    {
        [Theory]
        [InlineData(1, true)]
        [InlineData(0, false)]
        public void UpdateIsRequiredOnlyForANewerVersionCode(int versionsAhead, bool updateRequired)
        {
            // versionsAhead 1 gives a newer code, so an update is required; 0 gives the same code,
            // so none is.
            int newest = AppInfo.VersionCode + versionsAhead;
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "<update><versionCode>" + newest + "</versionCode><versionName>1." + newest
                + "</versionName><downloadLink>http://127.0.0.1/SMSFromPC.exe</downloadLink></update>");
            try
            {
                // The file URI lets the checker read the local file. The properties are read
                // straight after construction, so the constructor itself performs the check.
                UpdateChecker checker = new UpdateChecker(new Uri(file).AbsoluteUri, AppInfo.VersionCode);
                Assert.Equal(updateRequired, checker.UpdateRequired);
                Assert.Equal("1." + newest, checker.UpdateVersionName);
                Assert.Equal("http://127.0.0.1/SMSFromPC.exe", checker.DownloadLink);
            }
            finally
            {
                // finally removes the file even when an assertion fails.
                File.Delete(file);
            }
        }
    }
}
