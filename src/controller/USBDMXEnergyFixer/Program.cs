/*
 * Scans the local machine's USB device registry for a fixed set of vendor/product ID keys. For
 * each device instance found, it renames its DeviceDesc to a display name plus serial number and
 * switches EnhancedPowerManagementEnabled off, or back on when reverting. Main parses the flags
 * and calls fixInterface once per known ID. It then combines the results and sets the exit code: 0
 * when any power setting changed, 1 when none did, and 2 on a SecurityException, which opening
 * keys for writing throws when the process lacks the rights.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.Security.AccessControl;

namespace USBDMXEnergyFixer
{
    class Program
    {
        /// <summary>
        /// Keys are subkey names under Enum\USB in VID_xxxx&amp;PID_xxxx form, and values are the
        /// names written into DeviceDesc; fixInterface indexes this map directly, so it only works
        /// with keys taken from here.
        /// </summary>
        static IDictionary<string,string> IfNamePID = new Dictionary<string, string>
        {
            {"VID_16D0&PID_0830","Nodle U1"}, 
            {"VID_16D0&PID_0832","Nodle U2"},
            {"VID_16D0&PID_0833","Nodle R4S"},
            {"VID_04B4&PID_0F1F","DE USBDMX"},
            {"VID_16C0&PID_088B","DE FX5"},
        };

        /// <summary>
        /// Returns true only when an EnhancedPowerManagementEnabled value was changed; DeviceDesc
        /// updates alone leave the result false, and a missing device key also yields false.
        /// </summary>
        static bool fixInterface(string vidPidString, bool revert)
        {
            bool reg_modified = false;

            // Open registry to device name
            string USBInterfaceRegKeyPath = @"SYSTEM\CurrentControlSet\Enum\USB\" + vidPidString;
            // Opened read-only; only the per-serial subkeys below are opened writable.
            RegistryKey USBInterfaceRegKey = Registry.LocalMachine.OpenSubKey(USBInterfaceRegKeyPath);

            if (USBInterfaceRegKey != null)
            {
                // Enter the 'per device' sub-section where all interfaces reside
                foreach (string serialNumber in USBInterfaceRegKey.GetSubKeyNames())
                {
                    Console.WriteLine("Found Interface Type {0}, Serial {1}", IfNamePID[vidPidString], serialNumber);

                    // For example, serial "A1" under VID_16D0&PID_0830 gives "Nodle U1 - SN:A1".
                    string IfDescriptor = IfNamePID[vidPidString] + " - SN:" + serialNumber;

                    // Fix DeviceDescriptor at primary serial number subkey
                    RegistryKey USBInterfaceSerialRegKey = USBInterfaceRegKey.OpenSubKey(serialNumber, true);
                    if (USBInterfaceSerialRegKey != null) {
                        var DeviceDesc = USBInterfaceSerialRegKey.GetValue("DeviceDesc");
                        // Only an existing DeviceDesc that differs is overwritten, so reruns write
                        // nothing new and an absent value is never created.
                        if ((DeviceDesc != null) && !DeviceDesc.ToString().Equals(IfDescriptor))
                        {
                            USBInterfaceSerialRegKey.SetValue("DeviceDesc", IfDescriptor);
                            Console.WriteLine("Update Device Descriptor to " + IfDescriptor);
                        }
                    }

                    // Enter "Device parameters" of interface, does not always exist
                    RegistryKey USBInterfaceParamRegKey = USBInterfaceRegKey.OpenSubKey(serialNumber + @"\Device Parameters", true);
                    if (USBInterfaceParamRegKey != null)
                    {
                        // Read key
                        var keyval = USBInterfaceParamRegKey.GetValue("EnhancedPowerManagementEnabled");

                        // If key is enhanced power mode (ie: "1"), change it to disabled ("0")
                        if (keyval != null)
                        {
                            // Compares string forms, so a DWORD 1 or a string "1" both match;
                            // other values such as 2 are left untouched, and revert only turns 0
                            // back into 1.
                            if (keyval.ToString().Equals("1") && !revert)
                            {
                                // Passing an int makes SetValue store a DWORD.
                                USBInterfaceParamRegKey.SetValue("EnhancedPowerManagementEnabled", 0);
                                Console.WriteLine("Fixed registry path " + USBInterfaceParamRegKey.Name);
                                reg_modified = true;
                            }
                            else if (keyval.ToString().Equals("0") && revert)
                            {
                                USBInterfaceParamRegKey.SetValue("EnhancedPowerManagementEnabled", 1);
                                Console.WriteLine("reverted registry path " + USBInterfaceParamRegKey.Name);
                                reg_modified = true;
                            }
                        }
                    }
                }
            }

            return reg_modified;
        }

        private static void Main(string[] args)
        {
            bool silent = false;
            bool revert = false;

            // Flags match case-insensitively in any order and may be combined; unrecognised
            // arguments are ignored.
            if (args != null && args.Length != 0)
            {
                foreach (var arg in args)
                {
                    var lowerCaseArg = arg.ToLowerInvariant();
                    if(lowerCaseArg == "--silent" || lowerCaseArg == "-s")
                    {
                        silent = true;
                    }

                    if(lowerCaseArg == "--revert" || lowerCaseArg == "-r")
                    {
                        revert = true;
                    }
                }
            }

            try
            {
                Boolean fixapplied = false;

                // Traverse/enumerate through all recognised interfaces and attempt to fix them
                foreach(string vidPidString in IfNamePID.Keys)
                {
                    // Uses |= rather than a short-circuit OR so every ID is still processed after
                    // one reports a change.
                    fixapplied |= fixInterface(vidPidString, revert);
                }

                if (fixapplied)
                {
                    if (!silent)
                    {
                        Console.WriteLine();
                        Console.WriteLine("Fixed energy settings. Please disconnect USB DMX interfaces and reconnect them to the same USB port.");
                    }
                    // A revert that changed something also exits with 0, though the message still
                    // says the settings were fixed.
                    Environment.ExitCode = 0;
                }
                else
                {
                    if (!silent)
                    {
                        Console.WriteLine("Nothing found to fix!");
                    }

                    // Exit code 1 tells scripts that no power setting needed changing, even if
                    // DeviceDesc values were updated.
                    Environment.ExitCode = 1;
                }
            }
            catch (System.Security.SecurityException)
            {
                if (!silent)
                {
                    Console.Error.WriteLine("Error: Could not write to registry. Please restart this program manually with administrative privileges!");
                }

                // Exit code 2 marks a permissions failure; changes made before the exception stay
                // in the registry.
                Environment.ExitCode = 2;
            }

            // Wait for ENTER before exiting/closing
            if (!silent)
            {
                Console.WriteLine();
                Console.WriteLine("Press ENTER to exit");
                // Silent mode skips this pause, so unattended runs don't block on input.
                Console.ReadLine();
            }
        }
    }
}
