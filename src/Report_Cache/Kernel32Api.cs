using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace BeldaVo.Report_Cache
{
    class Kernel32Api
    {
        public enum MoveFileExFlags : uint
        {
            MOVEFILE_REPLACE_EXISTING = 0x00000001,
            MOVEFILE_COPY_ALLOWED = 0x00000002,
            MOVEFILE_DELAY_UNTIL_REBOOT = 0x00000004,
            MOVEFILE_WRITE_THROUGH = 0x00000008,
            MOVEFILE_CREATE_HARDLINK = 0x00000010,
            MOVEFILE_FAIL_IF_NOT_TRACKABLE = 0X00000020
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool MoveFileEx(string lpExistingFileName, string lpNewFileName, MoveFileExFlags dwFlags);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool CreateHardLink(string lpFileName, string lpExistingFileName, IntPtr lpSecurityAttributes);

        // MoveFileEx's MOVEFILE_CREATE_HARDLINK flag is reserved, so the link is made with
        // CreateHardLink. This way you can create a hard link without restarting the system.
        public static bool Win32CreateHardLink(string NewFileName, string ExistingFileName)
        {
            return CreateHardLink(NewFileName, ExistingFileName, IntPtr.Zero);
        }

        /// <summary>
        /// A 2 KB byte count.
        /// </summary>
        public static readonly long TEST_CRC32_LENGTH = 2 * 1024;


        [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true ) ]
        // Returns the name of the first hardlink of the file
        private static extern IntPtr FindFirstFileNameW( string lpFileName, uint dwFlags, ref uint stringLength, StringBuilder nameBuffer);

        [DllImport("kernel32", CharSet=CharSet.Unicode, SetLastError = true ) ]
        private static extern bool FindNextFileNameW(IntPtr hFindStream, ref uint stringLength, StringBuilder nameBuffer); 

        [DllImport("kernel32", SetLastError = true)]
        private static extern bool FindClose(IntPtr hFindFile);


        [DllImport("kernel32")]
        private static extern int GetLastError();

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetCurrentDirectoryW(uint length, [Out] StringBuilder dir);

        /// <summary>
        /// The first call passes size 0 to get the required buffer length, including the
        /// terminator. The second call fills the buffer.
        /// </summary>
        public static string GetCurrentDirectory()
        {
            StringBuilder sb = new StringBuilder();
            uint ret = GetCurrentDirectoryW(0, sb);
            sb.Capacity = (int)ret;

            uint test = GetCurrentDirectoryW(ret, sb);
            return sb.ToString();
        }

        // Find the hard links for the given file
        public static string[] GetFileSiblingHardLinks(string filePath)
        {
            StringBuilder fileName = new StringBuilder();
            uint stringLength = 512; // Suppose this is the initial length of the path
            string hardLinks;
            List <String> sList = new List<String>();

            hardLinks = filePath;

            fileName.Capacity = (int)stringLength;

            IntPtr findHandle = FindFirstFileNameW(hardLinks, 0, ref stringLength, fileName);

            // Compares with INVALID_HANDLE_VALUE. ToInt32 can throw OverflowException for a 64-bit
            // handle that does not fit in 32 bits.
            if (findHandle.ToInt32() != -1)
            {
                do
                {
                    sList.Add(fileName.ToString());
                    // The last call set the length to that of its name, so the next call is told
                    // the whole buffer again.
                    stringLength = (uint)fileName.Capacity;
                } while (FindNextFileNameW(findHandle, ref stringLength, fileName));
                FindClose(findHandle);
            }

            return sList.ToArray();
        }
    }
}
