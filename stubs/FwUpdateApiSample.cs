// Stand-in for the Thunderbolt firmware-update SDK (namespace FwUpdateApiSample) and the controller
// hardware it drives; no registry serves the real one. Only the members MainWindow calls.
//
// A controller is a *.nvm file in the folder that the environment variable TBT_CONTROLLERS names:
// its file name without extension is its ID, its content its current NVM image.
// An image, in this stand-in's own format: the 4 ASCII bytes "TNVM", then the major version byte,
// the minor version byte and the native-PCIe-enumeration flag byte (0 = off); the rest is payload.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;

namespace FwUpdateApiSample
{
    public enum TbtStatus
    {
        FatalAppError,
        InvalidImage
    }

    public class TbtException : Exception
    {
        public TbtException(TbtStatus status, string message) : base(message)
        {
        }

        public string TbtMessage => Message;
    }

    public static class Resources
    {
        public const string FWUpdateSuccessMessage = "The firmware update completed successfully.";
        public const string FWUpdateTimeout = "The controller did not answer in time after the firmware update.";
        public const string NoControllerStringPart0 = "No Thunderbolt controller was found.";
        public const string NoDeviceStringPart1 = "Connect a Thunderbolt device or check that the controller is enabled.";
        public const string NoDeviceStringPart2GUI = "Press OK to look again, or Cancel to stop.";
        public const string SWNotInstalled = "The Thunderbolt software is not installed.";
        public const string MinimalValidationInSafeMode = "The controller is in safe mode: the image can be checked only minimally.";
    }

    public static class Utilities
    {
        private static readonly byte[] Magic = Encoding.ASCII.GetBytes("TNVM");

        internal static byte[] ReadHeader(string path)
        {
            byte[] data = File.Exists(path) ? File.ReadAllBytes(path) : new byte[0];
            if (data.Length < Magic.Length + 3 || !data.Take(Magic.Length).SequenceEqual(Magic))
                throw new TbtException(TbtStatus.InvalidImage, "Not a valid NVM image: " + path);
            return data.Skip(Magic.Length).Take(3).ToArray();
        }

        public static string GetImageFullNvmVersion(string path)
        {
            byte[] header = ReadHeader(path);
            return header[0] + "." + header[1].ToString("D2");
        }

        public static bool GetImageOsNativePciEnumerationStatus(string path)
        {
            return ReadHeader(path)[2] != 0;
        }

        public static string SafeGetVersion(Func<string> getVersion)
        {
            try
            {
                return getVersion();
            }
            catch (TbtException)
            {
                return "N/A";
            }
        }
    }

    public class SdkTbtController
    {
        private readonly string nvmFile;

        private SdkTbtController(string nvmFile)
        {
            this.nvmFile = nvmFile;
        }

        public static Dictionary<string, SdkTbtController> GetControllers()
        {
            string folder = Environment.GetEnvironmentVariable("TBT_CONTROLLERS");
            if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder))
                throw new ManagementException();
            return Directory.GetFiles(folder, "*.nvm").OrderBy(f => f)
                .ToDictionary(f => Path.GetFileNameWithoutExtension(f), f => new SdkTbtController(f));
        }

        public bool IsInSafeMode
        {
            get
            {
                try
                {
                    Utilities.ReadHeader(nvmFile);
                    return false;
                }
                catch (TbtException)
                {
                    return true;
                }
            }
        }

        public bool OsNativePciEnumeration => Utilities.GetImageOsNativePciEnumerationStatus(nvmFile);

        public string GetCurrentFullNvmVersion()
        {
            return Utilities.GetImageFullNvmVersion(nvmFile);
        }

        public void ValidateImage(string path)
        {
            Utilities.ReadHeader(path);
        }

        public void UpdateFirmwareFromFile(string path)
        {
            ValidateImage(path);
            File.WriteAllBytes(nvmFile, File.ReadAllBytes(path));
        }

        public byte[] ReadFirmware(uint offset, uint length)
        {
            return File.ReadAllBytes(nvmFile).Skip((int)offset).Take((int)length).ToArray();
        }
    }

    public class SdkTbtDevice
    {
        // No devices are attached to the stand-in's controllers.
        public static Dictionary<string, SdkTbtDevice> GetDevices()
        {
            return new Dictionary<string, SdkTbtDevice>();
        }
    }
}
