using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Winstaller.Cli.Services
{
    /// <summary>
    /// Replaces the icon resources inside an executable, in place, with the images from a .ico
    /// file.
    /// </summary>
    public static class IconUpdater
    {
        private static readonly IntPtr RT_ICON = new IntPtr(3);
        private static readonly IntPtr RT_GROUP_ICON = new IntPtr(14);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr BeginUpdateResource(string pFileName, bool bDeleteExistingResources);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool UpdateResource(
            IntPtr hUpdate,
            IntPtr lpType,
            IntPtr lpName,
            ushort wLanguage,
            byte[] lpData,
            uint cbData);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool EndUpdateResource(IntPtr hUpdate, bool fDiscard);

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ICONDIR
        {
            public ushort Reserved;
            public ushort Type;
            public ushort Count;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        private struct ICONDIRENTRY
        {
            public byte Width;
            public byte Height;
            public byte ColorCount;
            public byte Reserved;
            public ushort Planes;
            public ushort BitCount;
            public uint BytesInRes;
            public uint ImageOffset;
        }

        public static void ChangeIcon(string exePath, string icoPath)
        {
            if (!File.Exists(exePath))
            {
                throw new FileNotFoundException("Executable file not found.", exePath);
            }
            if (!File.Exists(icoPath))
            {
                throw new FileNotFoundException("Icon file not found.", icoPath);
            }

            // The ICONDIR header is 6 bytes (reserved, type, count), so anything shorter cannot be
            // an icon file.
            byte[] icoBytes = File.ReadAllBytes(icoPath);
            if (icoBytes.Length < 6)
            {
                throw new InvalidDataException("Invalid icon file (too small).");
            }

            ICONDIR iconDir = new ICONDIR
            {
                Reserved = BitConverter.ToUInt16(icoBytes, 0),
                Type = BitConverter.ToUInt16(icoBytes, 2),
                Count = BitConverter.ToUInt16(icoBytes, 4)
            };

            // Reserved must be 0 and Type must be 1, which marks an icon rather than a cursor.
            if (iconDir.Reserved != 0 || iconDir.Type != 1)
            {
                throw new InvalidDataException("Invalid icon file type or header.");
            }

            // Each directory entry is 16 bytes, so Count 3 needs at least 6 + 48 = 54 bytes before
            // any image data.
            if (icoBytes.Length < 6 + (iconDir.Count * 16))
            {
                throw new InvalidDataException("Invalid icon file (entry headers truncated).");
            }

            // A Count of 0 passes every check and produces a group resource with a header and no
            // entries.
            ICONDIRENTRY[] entries = new ICONDIRENTRY[iconDir.Count];
            int offset = 6;
            for (int i = 0; i < iconDir.Count; i++)
            {
                entries[i].Width = icoBytes[offset];
                entries[i].Height = icoBytes[offset + 1];
                entries[i].ColorCount = icoBytes[offset + 2];
                entries[i].Reserved = icoBytes[offset + 3];
                entries[i].Planes = BitConverter.ToUInt16(icoBytes, offset + 4);
                entries[i].BitCount = BitConverter.ToUInt16(icoBytes, offset + 6);
                entries[i].BytesInRes = BitConverter.ToUInt32(icoBytes, offset + 8);
                entries[i].ImageOffset = BitConverter.ToUInt32(icoBytes, offset + 12);
                offset += 16;
            }

            // Passing false keeps the executable's other resources, including any RT_ICON IDs
            // above Count. Changes are queued until EndUpdateResource.
            IntPtr hUpdate = BeginUpdateResource(exePath, false);
            if (hUpdate == IntPtr.Zero)
            {
                // Read right after the failing call, because SetLastError captures the error only
                // at that point.
                int err = Marshal.GetLastWin32Error();
                throw new Win32Exception(err, $"BeginUpdateResource failed with error code {err}.");
            }

            bool updated = true;
            try
            {
                // Update individual icon image resources (RT_ICON type, ID 1, 2, 3...)
                for (ushort i = 0; i < entries.Length; i++)
                {
                    ICONDIRENTRY entry = entries[i];
                    // The bounds check runs inside the try, so a bad entry discards every change
                    // queued so far.
                    if (entry.ImageOffset + entry.BytesInRes > icoBytes.Length)
                    {
                        throw new InvalidDataException("Icon image data out of bounds.");
                    }

                    byte[] imageData = new byte[entry.BytesInRes];
                    Array.Copy(icoBytes, (int)entry.ImageOffset, imageData, 0, (int)entry.BytesInRes);

                    // RT_ICON IDs run from 1 to Count and must match the IDs written into the
                    // group entries below.
                    IntPtr resourceId = new IntPtr(i + 1); // 1-indexed ID
                    if (!UpdateResource(hUpdate, RT_ICON, resourceId, 0, imageData, (uint)imageData.Length))
                    {
                        int err = Marshal.GetLastWin32Error();
                        throw new Win32Exception(err, $"UpdateResource for RT_ICON ID {i + 1} failed with error code {err}.");
                    }
                }

                // Create RT_GROUP_ICON structure
                // GRPICONDIR: reserved (2), type (2), count (2)
                // GRPICONDIRENTRY: width, height, colors, reserved, planes, bits, bytesInRes (4), id (2) -> 14 bytes
                byte[] grpIconData = new byte[6 + (entries.Length * 14)];
                // The group header copies the ICO header unchanged. Each group entry is 14 bytes,
                // not 16, because the 4-byte ImageOffset becomes a 2-byte resource ID. Three
                // images give 6 + 42 = 48 bytes.
                Array.Copy(BitConverter.GetBytes(iconDir.Reserved), 0, grpIconData, 0, 2);
                Array.Copy(BitConverter.GetBytes(iconDir.Type), 0, grpIconData, 2, 2);
                Array.Copy(BitConverter.GetBytes(iconDir.Count), 0, grpIconData, 4, 2);

                int entryOffset = 6;
                for (ushort i = 0; i < entries.Length; i++)
                {
                    ICONDIRENTRY entry = entries[i];
                    grpIconData[entryOffset + 0] = entry.Width;
                    grpIconData[entryOffset + 1] = entry.Height;
                    grpIconData[entryOffset + 2] = entry.ColorCount;
                    grpIconData[entryOffset + 3] = entry.Reserved;
                    Array.Copy(BitConverter.GetBytes(entry.Planes), 0, grpIconData, entryOffset + 4, 2);
                    Array.Copy(BitConverter.GetBytes(entry.BitCount), 0, grpIconData, entryOffset + 6, 2);
                    Array.Copy(BitConverter.GetBytes(entry.BytesInRes), 0, grpIconData, entryOffset + 8, 4);
                    // Must equal the RT_ICON ID used for the same image in the first loop.
                    Array.Copy(BitConverter.GetBytes((ushort)(i + 1)), 0, grpIconData, entryOffset + 12, 2);
                    entryOffset += 14;
                }

                // Update RT_GROUP_ICON resource (both ID 1 and ID 32512 for maximum compatibility/shell cache)
                IntPtr resIdMain = new IntPtr(1);
                // Language 0 is LANG_NEUTRAL, so the resource is not tied to a locale.
                if (!UpdateResource(hUpdate, RT_GROUP_ICON, resIdMain, 0, grpIconData, (uint)grpIconData.Length))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err, $"UpdateResource for RT_GROUP_ICON failed with error code {err}.");
                }

                // Also update resource ID 32512 (IDI_APPLICATION alias), which is commonly used by Explorer
                IntPtr resIdAlt = new IntPtr(32512);
                if (!UpdateResource(hUpdate, RT_GROUP_ICON, resIdAlt, 0, grpIconData, (uint)grpIconData.Length))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err, $"UpdateResource for RT_GROUP_ICON (ID 32512) failed with error code {err}.");
                }
            }
            catch
            {
                // Passing true to EndUpdateResource throws away all queued updates, so a failure
                // leaves the executable untouched.
                updated = false;
                // Discard changes on error
                EndUpdateResource(hUpdate, true);
                throw;
            }

            // Only reached when the try completed. All queued icon and group writes are committed
            // to the file in this one call.
            if (updated)
            {
                if (!EndUpdateResource(hUpdate, false))
                {
                    int err = Marshal.GetLastWin32Error();
                    throw new Win32Exception(err, $"EndUpdateResource failed with error code {err}.");
                }
            }
        }
    }
}
