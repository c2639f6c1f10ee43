/*
 * End-to-end tests run the built exe under mono with MONO_REGISTRY_PATH pointing at a temporary
 * folder, so Mono reads and writes registry keys as plain folders holding values.xml files. Each
 * test seeds keys under the LocalMachine USB enum tree through Write or SetEnergy, runs the exe
 * with Run, then checks the exit code, the console text and the values read back through Read or
 * Energy. Run always passes the folder explicitly, which lets the rights test point it at a
 * subfolder the program cannot create.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

namespace USBDMXEnergyFixer.Tests
{
    // Runs the built USBDMXEnergyFixer.exe under mono, as a user does, each test on a fresh
    // Mono registry folder (MONO_REGISTRY_PATH) that it fills before the run and reads back after.
    public class ProgramTests : IDisposable
    {
        /// <summary>
        /// The tests treat both of these vendor/product folders as recognised, unlike the other
        /// pair used in the first test.
        /// </summary>
        const string U2 = "vid_16d0&pid_0832", FX5 = "vid_16c0&pid_088b";
        static readonly string Exe = Path.Combine(AppContext.BaseDirectory, "USBDMXEnergyFixer.exe");
        /// <summary>
        /// xUnit makes a new instance for each test, so every test gets its own empty folder, and
        /// Dispose deletes it recursively.
        /// </summary>
        readonly string registry = Directory.CreateTempSubdirectory("usbdmx").FullName;

        public void Dispose() => Directory.Delete(registry, true);

        /// <summary>
        /// With the default empty sub, the path ends at the serial folder; for example, Key(U2,
        /// "ab12", "device parameters") ends in usb/vid_16d0&amp;pid_0832/ab12/device parameters.
        /// </summary>
        string Key(string vidPid, string serial, string sub = "") =>
            Path.Combine(registry, "LocalMachine/system/currentcontrolset/enum/usb", vidPid, serial, sub);

        /// <summary>
        /// Saving rewrites values.xml with this single value, so a second Write to the same key
        /// drops any earlier value.
        /// </summary>
        void Write(string key, string name, string type, object value)
        {
            Directory.CreateDirectory(key);
            new XElement("values", new XElement("value", new XAttribute("name", name), new XAttribute("type", type), value))
                .Save(Path.Combine(key, "values.xml"));
        }

        /// <summary>
        /// Returns null when the key has no values.xml or no value of that name, and otherwise the
        /// text of the first match.
        /// </summary>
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

        (int Code, string Out, string Err) Run(string registryPath, params string[] command)
        {
            // The first element is the program to start and the rest are passed as separate
            // arguments.
            var start = new ProcessStartInfo(command[0], command.Skip(1))
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            start.Environment["MONO_REGISTRY_PATH"] = registryPath;
            using var process = Process.Start(start)!;
            // Closing input means a wait for ENTER hits end of input at once instead of blocking
            // the test.
            process.StandardInput.Close();
            var output = process.StandardOutput.ReadToEnd();
            var err = process.StandardError.ReadToEnd();
            // ExitCode is only available once the process has exited.
            process.WaitForExit();
            return (process.ExitCode, output, err);
        }

        [Fact]
        public void FixSwitchesOffEnhancedPowerManagementOfRecognisedInterfaces()
        {
            SetEnergy(U2, "ab12", 1);
            SetEnergy(U2, "cd34", 1);
            SetEnergy(FX5, "ef56", 1);
            // This device's identifiers are not recognised, so its value must stay 1.
            SetEnergy("vid_1234&pid_5678", "other", 1);

            var (code, output, _) = Run(registry, "mono", Exe);

            Assert.Equal(0, code);
            Assert.Contains("Fixed energy settings.", output);
            Assert.Contains("Press ENTER to exit", output);
            Assert.Equal(new[] { "0", "0", "0", "1" },
                new[] { Energy(U2, "ab12"), Energy(U2, "cd34"), Energy(FX5, "ef56"), Energy("vid_1234&pid_5678", "other") });
        }

        [Fact]
        public void FixNamesEachInterfaceWithItsSerial()
        {
            // The key already exists here, but its energy setting is not seeded.
            Write(Key(U2, "ab12"), "DeviceDesc", "string", "USB Device");

            Run(registry, "mono", Exe);

            Assert.Equal("Nodle U2 - SN:ab12", Read(Key(U2, "ab12"), "DeviceDesc"));
        }

        [Theory]
        [InlineData("--revert")]
        [InlineData("-r")]
        public void RevertSwitchesEnhancedPowerManagementBackOn(string option)
        {
            SetEnergy(U2, "ab12", 0);

            // Both the long and the short form of the option are expected to give the same result.
            var (code, _, _) = Run(registry, "mono", Exe, option);

            Assert.Equal(0, code);
            Assert.Equal("1", Energy(U2, "ab12"));
        }

        [Fact]
        public void AlreadyFixedIsNothingToFixAndExitsOne()
        {
            // A value that is already 0 leaves nothing to change, so the exe reports this and
            // exits with 1.
            SetEnergy(U2, "ab12", 0);

            var (code, output, _) = Run(registry, "mono", Exe);

            Assert.Equal(1, code);
            Assert.Contains("Nothing found to fix!", output);
            Assert.Equal("0", Energy(U2, "ab12"));
        }

        [Theory]
        [InlineData("--SILENT", 1, 0)]
        [InlineData("-s", 0, 1)]
        public void SilentPrintsNoClosingMessageAndDoesNotWait(string option, int energy, int expectedCode)
        {
            SetEnergy(U2, "ab12", energy);

            var (code, output, _) = Run(registry, "mono", Exe, option);

            Assert.Equal(expectedCode, code);
            Assert.Equal("0", Energy(U2, "ab12"));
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
            // The exe is placed in the locked folder so that the unprivileged user can still run
            // it.
            File.Copy(Exe, exe);

            // The registry subfolder does not exist yet, and setpriv drops to uid and gid 65534
            // with no groups, so the exe cannot create it.
            var (code, _, err) = Run(Path.Combine(registry, "registry"),
                "setpriv", "--reuid=65534", "--regid=65534", "--clear-groups", "mono", exe);

            Assert.Contains("Error: Could not write to registry. Please restart this program manually with administrative privileges!", err);
            Assert.Equal(2, code);
        }
    }
}
