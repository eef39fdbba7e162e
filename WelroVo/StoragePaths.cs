/*
 * Builds the vendor and product data folder paths and creates both folders the first time the
 * class is used. The static constructor runs TryCreateFolders, which creates the vendor folder and
 * then the product folder inside it. When DicomGlobal.MultimediaTimer is 0, it also grants the
 * built-in Users group modify rights on each new folder. If creating under the common application
 * data folder is denied, baseFolder switches to the per-user local application data folder, and
 * every path returned afterwards points there.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Principal;
using WelroVo;

static class StoragePaths
{
    #region Location Names

    static string activationLocationName = "WelroVo";
    static string vendorFolderName = "Example Software Co";
    /// <summary>
    /// Not readonly: CreateApplicationDataFolder replaces it when access is denied.
    /// </summary>
    internal static string baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

    #endregion

    static StoragePaths()
    {
        TryCreateFolders(true);
    }

    #region Properties

    public static string ProductDataPath()
    {
        return Path.Combine(CompanyDataPath(), activationLocationName);
    }

    public static string CompanyDataPath()
    {
        return Path.Combine(baseFolder, vendorFolderName);
    }

    static internal string CompanyProductPath()
    {
        // Relative path with no base folder: the vendor folder name combined with the product
        // folder name.
        return Path.Combine(vendorFolderName, activationLocationName);
    }

    #endregion

    #region Implementation

    static DirectoryInfo CreateApplicationDataFolder()
    {
        DirectoryInfo di = null;
        try
        {
            di = Directory.CreateDirectory(CompanyDataPath());
        }
        catch (UnauthorizedAccessException)
        {
            // Changing the base changes CompanyDataPath, so the recursive retry creates the folder
            // under the user's own data folder.
            baseFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            di = CreateApplicationDataFolder();
        }
        return di;
    }

    static void TryCreateFolders(bool fileAccess)
    {
        SecurityIdentifier sidIU = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);

        if (!(Directory.Exists(CompanyDataPath())))
        {
            DirectoryInfo di = CreateApplicationDataFolder();
            if (DicomGlobal.MultimediaTimer == 0)
            {
                DirectorySecurity ds = di.GetAccessControl();
                AccessRule ar = new FileSystemAccessRule(sidIU, FileSystemRights.Modify, AccessControlType.Allow);
                bool accessChanged;
                ds.ModifyAccessRule(AccessControlModification.Add, ar, out accessChanged);
                di.SetAccessControl(ds);
            }
        }

        if (!(Directory.Exists(ProductDataPath())))
        {
            DirectoryInfo dir = Directory.CreateDirectory(ProductDataPath());
            if (fileAccess && DicomGlobal.MultimediaTimer == 0)
            {
                DirectorySecurity ds = dir.GetAccessControl();
                // InheritOnly puts the rule on files and subfolders created inside, not on the
                // product folder itself.
                AccessRule ar = new FileSystemAccessRule(sidIU, FileSystemRights.Modify, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
                bool accessChanged;
                ds.ModifyAccessRule(AccessControlModification.Add, ar, out accessChanged);
                dir.SetAccessControl(ds);
            }
        }
    }

    #endregion
}
