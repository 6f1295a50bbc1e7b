namespace WindowUtil.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Threading;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Runs Program.Main on stubs/; as root, SYSTEM to Mono, with stubs/explorer running.
    /// </summary>
    public class ProgramTests : IDisposable
    {
        private const string Packages = "Local Settings\\Software\\Microsoft\\Windows\\CurrentVersion\\AppModel\\Repository\\Packages\\";
        private const string Notes = "Contoso.Notes_1_x64__a", Paint = "Contoso.Paint_1_x64__a";
        private const string NotesAppName = "@{" + Notes + "?ms-resource://Contoso.Notes/Resources/AppName}";
        private readonly string dir = Path.GetTempPath() + Guid.NewGuid();
        private readonly StringWriter error = new StringWriter();

        public ProgramTests()
        {
            Directory.CreateDirectory(dir);
            File.WriteAllText(dir + "/pri", "@{microsoft.windowscalculator_10.1804.11545.0_x64__8wekyb3d8bbwe? ms-resource://microsoft.windowscalculator/resources/appname}=Calculator\n"
                + NotesAppName + "=Notes\n@{" + Paint + "?ms-resource://Contoso.Paint/Resources/AppName/Text}=Paint\n");
            Environment.SetEnvironmentVariable("SHLWAPI_RESOURCES", dir + "/pri");
        }

        public void Dispose()
        {
            Registry.ClassesRoot.DeleteSubKeyTree(Packages + Notes, false);
            Registry.CurrentUser.DeleteSubKeyTree("Software\\Classes\\" + Packages + Paint, false);
            Directory.Delete(dir, true);
        }

        [Fact]
        public void NoArgumentResolvesTheCalculatorCheck()
        {
            Assert.Equal("Testing calc: Calculator\n", Run());
        }

        [Theory]
        [InlineData(Notes, "Notes\n")]
        [InlineData(Paint, "Paint\n")] // only AppName/Text is there: the retry
        public void ProcessIdResolvesItsPackagesAppName(string package, string name)
        {
            var image = dir + "/C:\\Program Files\\WindowsApps\\" + package + "\\App.exe";
            File.Copy("/bin/sleep", image);
            // Mono takes the name for a Windows path, so env runs it; Start returns before that.
            var app = Process.Start("/usr/bin/env", "'" + image + "' 60");
            for (var i = 0; i < 500 && Process.GetProcessById(app.Id).MainModule.FileName != image; i++)
            {
                Thread.Sleep(10);
            }

            Assert.Equal(name, Run(app.Id.ToString()));
            app.Kill();
        }

        [Fact]
        public void PackageNameReadsClassesRootElseCurrentUserAsTheConsoleUser()
        {
            Registry.ClassesRoot.CreateSubKey(Packages + Notes + "\\App\\Capabilities")
                .SetValue("ApplicationName", NotesAppName);
            Registry.CurrentUser.CreateSubKey("Software\\Classes\\" + Packages + Paint).SetValue("DisplayName", "Plain");
            var user = "ConsoleUser: " + Environment.MachineName + "\\" + Environment.UserName + "\nimpersonation: "
                + Environment.UserName + "\n";
            var revert = "Impersonating= False\nAfter impersonation: " + Environment.UserName + "\n";
            Assert.Equal(user + revert + "Notes\n" + user + revert + "plain\n" + user + "\n", Run(Notes, Paint, "Unknown_1"));
            Assert.EndsWith("Package not found under HKCU\n", error.ToString());
        }

        private string Run(params string[] args)
        {
            var output = new StringWriter();
            Console.SetOut(output);
            Console.SetError(error);
            Program.Main(args);
            return output.ToString();
        }
    }
}
