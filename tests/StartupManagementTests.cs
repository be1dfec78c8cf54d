/*
 * Tests StartupManager on both Run-key hives. Each test creates an entry, finds it and parses it
 * as a StartupItem, then deletes it through the manager or through the item. xUnit builds a new
 * instance per test, so the constructor makes sure both keys exist before every case.
 */
using System.IO;
using Microsoft.Win32;
using StartupManagement;
using Xunit;

namespace Tests
{
    public class StartupManagementTests
    {
        public StartupManagementTests()
        {
            // Windows has the Run keys already; Mono's emulated registry starts empty.
            Registry.CurrentUser.CreateSubKey(StartupManager.StartupDirection).Close();
            Registry.LocalMachine.CreateSubKey(StartupManager.StartupDirection).Close();
        }

        [Theory]
        [InlineData(StartupManager.RegistryPath.CurrentUser)]
        [InlineData(StartupManager.RegistryPath.LocalMachine)]
        public void EntryIsCreatedReadAndRemoved(StartupManager.RegistryPath hive)
        {
            // The hive is part of the name, so the two theory cases write separate entries.
            string name = "SMSFromPC_Test_" + hive;
            // The space in "My Apps" is why the stored command must quote the path.
            string path = Path.Combine(Path.GetTempPath(), "My Apps", "app.exe");
            bool user = hive == StartupManager.RegistryPath.CurrentUser;
            // A switch with a slash and a folder path among the arguments.
            string arguments = "-tray /log " + Path.GetTempPath();
            if (user) StartupManager.CreateUserStartupApplication(name, path, arguments);
            else StartupManager.CreateComputerStartupApplication(name, path, arguments);

            Assert.True(StartupManager.StartupApplicationExists(name, hive));
            var items = user ? StartupManager.GetUserStartupApplications() : StartupManager.GetComputerStartupApplications();
            var item = (StartupItem)items[name];
            // The stored value is the quoted path, a space, then the arguments; Path and
            // GetArguments split it back apart even though the arguments hold a slash and a
            // folder.
            Assert.Equal("\"" + path + "\" " + arguments, item.FullPath);
            Assert.Equal(path, item.Path);
            Assert.Equal(arguments, item.GetArguments());
            Assert.True(item.Exists);

            StartupManager.RemoveStartupApplication(name, hive);
            Assert.False(StartupManager.StartupApplicationExists(name, hive));
            // The item read before removal now reports false, so Exists checks the registry again
            // rather than keeping a value from when it was read.
            Assert.False(item.Exists);
        }

        [Fact]
        public void EntryWithoutArgumentsHasNone()
        {
            StartupManager.CreateUserStartupApplication("SMSFromPC_Test_NoArgs", "/opt/app.exe");
            var item = (StartupItem)StartupManager.GetUserStartupApplications()["SMSFromPC_Test_NoArgs"];
            // The path is quoted even without spaces, and no trailing space follows.
            Assert.Equal("\"/opt/app.exe\"", item.FullPath);
            Assert.Equal("", item.GetArguments());
            // Deleting through the item removes the same registry entry as
            // RemoveStartupApplication.
            item.Delete();
            Assert.False(StartupManager.StartupApplicationExists("SMSFromPC_Test_NoArgs", StartupManager.RegistryPath.CurrentUser));
        }
    }
}
