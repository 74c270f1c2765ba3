using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

namespace Intel.DAL.MasterFrame.Utils
{
    /// <summary>
    /// Builds the public and shared data folders, each ending in Intel\DAL\MasterFrame under a
    /// per-platform root. Every public getter creates any missing folder before it returns.
    /// </summary>
    public class DALPathUtils
    {
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int SHGetFolderPath(
            IntPtr hwndOwner,
            int nFolder,
            IntPtr hToken,
            uint dwFlags,
            StringBuilder pszPath);

        private const uint SHGFP_TYPE_CURRENT = 0;
        private const uint SHGFP_TYPE_DEFAULT = 1;

        private const int CSIDL_COMMON_APPDATA = 0x23;
        private const int CSIDL_COMMON_DOCUMENTS = 0x2e;
        private const int CSIDL_FLAG_CREATE = 0x8000; // Create folder if not there

        private static string _AppendMasterFramePath(string originalPath)
        {
            return Path.Combine(Path.Combine(Path.Combine(originalPath, "Intel"), "DAL"), "MasterFrame");
        }

        private static string _GetWindowsPublicFolderPath()
        {
            // "C:\Documents and Settings\All Users\Shared Documents" is for separately built BIOS-only product.
            // "C:\ProgramData" would need to be updated for Vista, but Vista is not supported on BIOS-only platforms anyway.
            // See: http://msdn.microsoft.com/en-us/library/aa394104(VS.85).aspx

            // Get the path to the user's "Public Documents" directory.
            StringBuilder sb = new StringBuilder(512);
            // CSIDL_FLAG_CREATE asks the shell to create the Public Documents folder if it is not
            // there yet, so the lookup does not fail on a fresh profile.
            int csidlPublicDocuments = (CSIDL_COMMON_DOCUMENTS | CSIDL_FLAG_CREATE);

            int retVal = SHGetFolderPath(IntPtr.Zero, csidlPublicDocuments, IntPtr.Zero, SHGFP_TYPE_CURRENT, sb);
            string publicFolderPath = sb.ToString();
            // Only a zero result means the buffer holds a path. On any other result the buffer
            // text is returned as it is, and it may be empty.
            if (0 == retVal)
            {
                // Get the path as if it were relative to the "My Documents" User directory (that is, up one level).
                publicFolderPath = Path.Combine(publicFolderPath, @"..");
                // Resolves the ".." segment, so the result is the parent of Public Documents and
                // not a path that still contains "..".
                publicFolderPath = Path.GetFullPath(publicFolderPath); // Make the path fully qualified and normalized.
            }

            return publicFolderPath;
        }

        private static string _GetPublicFolderPathRoot()
        {
            string basePath = "";
            // On Windows the root is the parent of Public Documents. On any other platform it is
            // ~/.dal when that folder exists, otherwise the common application data folder.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Windows
                basePath = _GetWindowsPublicFolderPath();
            }
            else
            {
                basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.Personal);
                // If this is not defined, use the default directory.
                basePath = Path.Combine(basePath, ".dal");
                if (!Directory.Exists(basePath))
                {
                    basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
                }    
            }
            // Creating the folder here means callers can write into the returned root straight
            // away.
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            return basePath;
        }

        private static string _GetSharedInfoFolderPathRoot()
        {
            string basePath = string.Empty;
            // On Windows the shared root is the common application data folder. Elsewhere it is
            // the same root as the public folder, so the two paths can be the same.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                // Windows
                basePath = System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData);
            } else 
            {
                basePath = _GetPublicFolderPathRoot();
            }
            if (!Directory.Exists(basePath))
            {
                Directory.CreateDirectory(basePath);
            }
            return basePath;
        }

        public static string GetPublicFolderPath()
        {
            string publicFolderPath = _GetPublicFolderPathRoot();
            publicFolderPath = _AppendMasterFramePath(publicFolderPath);
            if (!Directory.Exists(publicFolderPath))
            {
                Directory.CreateDirectory(publicFolderPath);
            }
            return publicFolderPath;
        }

        public static string GetSharedInfoFolderPath()
        {
            string sharedInfoPath = _GetSharedInfoFolderPathRoot();
            sharedInfoPath = _AppendMasterFramePath(sharedInfoPath);
            if (!Directory.Exists(sharedInfoPath))
            {
                Directory.CreateDirectory(sharedInfoPath);
            }
            return sharedInfoPath;
        }
    }
}
