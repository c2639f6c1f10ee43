using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace USBDMXEnergyFixer.Tests
{
    // Runs the built USBDMXEnergyFixer.exe under mono, as a user does, each test on a fresh
    // Mono registry folder (MONO_REGISTRY_PATH) that it fills before the run and reads back after.
    public class ProgramTests : IDisposable
    {
        const string U2 = "vid_16d0&pid_0832", FX5 = "vid_16c0&pid_088b";
        readonly string registry = Directory.CreateTempSubdirectory("usbdmx").FullName;

        public void Dispose() => Directory.Delete(registry, true);

        string Key(string vidPid, string serial, string sub = "") =>
            Path.Combine(registry, "LocalMachine/system/currentcontrolset/enum/usb", vidPid, serial, sub);

        void Write(string key, string name, string type, object value)
        {
            Directory.CreateDirectory(key);
            new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value))
                .Save(Path.Combine(key, "values.xml"));
        }

        string? Read(string key, string name)
        {
            var file = Path.Combine(key, "values.xml");
            return File.Exists(file)
                ? XElement.Load(file).Elements().FirstOrDefault(v => (string?)v.Attribute("name") == name)?.Value
                : null;
        }

        void SetEnergy(string vidPid, string serial, int value) =>
            Write(Key(vidPid, serial, "device parameters"), "EnhancedPowerManagementEnabled", "int", value);

        string? Energy(string vidPid, string serial) =>
            Read(Key(vidPid, serial, "device parameters"), "EnhancedPowerManagementEnabled");

        static (int Code, string Out, string Err) Run(string registryPath, string[] command)
        {
            var start = new ProcessStartInfo(command[0], command.Skip(1))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.Environment["MONO_REGISTRY_PATH"] = registryPath;
            using var process = Process.Start(start)!;
            process.StandardInput.Close();
            var err = process.StandardError.ReadToEndAsync();
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output, err.Result);
        }

        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "USBDMXEnergyFixer.exe");

        (int Code, string Out, string Err) Run(params string[] args) => Run(registry, ["mono", Exe, .. args]);

        [Fact]
        public void FixSwitchesOffEnhancedPowerManagementOfRecognisedInterfaces()
        {
            SetEnergy(U2, "ab12", 1);
            SetEnergy(U2, "cd34", 1);
            SetEnergy(FX5, "ef56", 1);
            SetEnergy(U2, "done", 0);
            SetEnergy("vid_1234&pid_5678", "other", 1);

            var (code, output, _) = Run();

            Assert.Equal(0, code);
            Assert.Contains("Fixed energy settings.", output);
            Assert.Contains("Press ENTER to exit", output);
            Assert.Equal(3, output.Split("Fixed registry path").Length - 1);
            Assert.Equal(new[] { "0", "0", "0", "0", "1" },
                new[] { Energy(U2, "ab12"), Energy(U2, "cd34"), Energy(FX5, "ef56"), Energy(U2, "done"), Energy("vid_1234&pid_5678", "other") });
        }

        [Fact]
        public void FixNamesEachInterfaceWithItsSerial()
        {
            Write(Key(U2, "ab12"), "DeviceDesc", "string", "USB Device");
            Write(Key(FX5, "ef56"), "Other", "string", "x");

            var (_, output, _) = Run();

            Assert.Equal("Nodle U2 - SN:ab12", Read(Key(U2, "ab12"), "DeviceDesc"));
            Assert.Contains("Update Device Descriptor to Nodle U2 - SN:ab12", output);
            Assert.Null(Read(Key(FX5, "ef56"), "DeviceDesc"));
        }

        [Theory]
        [InlineData("--revert")]
        [InlineData("-r")]
        public void RevertSwitchesEnhancedPowerManagementBackOn(string option)
        {
            SetEnergy(U2, "ab12", 0);
            SetEnergy(FX5, "ef56", 1);

            var (code, output, _) = Run(option);

            Assert.Equal(0, code);
            Assert.Contains("reverted registry path", output);
            Assert.Equal(new[] { "1", "1" }, new[] { Energy(U2, "ab12"), Energy(FX5, "ef56") });
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void NothingToFixExitsOne(bool alreadyFixed)
        {
            if (alreadyFixed)
            {
                SetEnergy(U2, "ab12", 0);
            }

            var (code, output, _) = Run();

            Assert.Equal(1, code);
            Assert.Contains("Nothing found to fix!", output);
        }

        [Theory]
        [InlineData("--SILENT", true, 0)]
        [InlineData("-s", false, 1)]
        public void SilentPrintsNoClosingMessageAndDoesNotWait(string option, bool toFix, int expectedCode)
        {
            if (toFix)
            {
                SetEnergy(U2, "ab12", 1);
            }

            var (code, output, _) = Run(option);

            Assert.Equal(expectedCode, code);
            Assert.Equal(toFix ? "0" : null, Energy(U2, "ab12"));
            Assert.DoesNotContain("Fixed energy settings.", output);
            Assert.DoesNotContain("Nothing found to fix!", output);
            Assert.DoesNotContain("Press ENTER to exit", output);
        }

        [Fact]
        public void NoRightsToWriteTheRegistryExitsTwo()
        {
            // A root-owned folder of mode 755: the unprivileged user can read the exe but create no registry in it.
            File.SetUnixFileMode(registry, (UnixFileMode)Convert.ToInt32("755", 8));
            var exe = Path.Combine(registry, "USBDMXEnergyFixer.exe");
            File.Copy(Exe, exe);

            var (code, _, err) = Run(Path.Combine(registry, "registry"),
                ["setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", exe]);

            Assert.Contains("Error: Could not write to registry. Please restart this program manually with administrative privileges!", err);
            Assert.Equal(2, code);
        }
    }
}
