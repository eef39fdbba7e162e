/*
 * Builds and creates a company folder and a product folder beneath the common application data
 * folder, and can grant the built-in Users group modify rights on them when they are first made.
 * The static constructor runs EnsureFolders(true) once, so the folders exist before any path
 * getter returns. If creating the company folder is refused, CommonDataFolder is switched to the
 * local application data folder and stays switched, so every later path follows it.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using WelroVo;

internal static class AppDataPaths
{
	private static readonly string ProductFolderName = "WelroVo";

	private static readonly string CompanyFolderName = "Contoso Imaging";

	/// <summary>
	/// Not readonly, because CreateCompanyFolder reassigns it when the common folder cannot be
	/// written.
	/// </summary>
	internal static string CommonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);

	static AppDataPaths()
	{
		EnsureFolders(true);
	}

	public static string GetAppFolderPath()
	{
		return Path.Combine(GetCompanyFolderPath(), ProductFolderName);
	}

	public static string GetCompanyFolderPath()
	{
		return Path.Combine(CommonDataFolder, CompanyFolderName);
	}

	internal static string GetCommonAppFolderPath()
	{
		// Relative path with no root folder, unlike GetAppFolderPath, so callers must combine it
		// with a base folder themselves.
		return Path.Combine(CompanyFolderName, ProductFolderName);
	}

	private static DirectoryInfo CreateCompanyFolder()
	{
		DirectoryInfo result = null;
		try
		{
			result = Directory.CreateDirectory(GetCompanyFolderPath());
		}
		catch (UnauthorizedAccessException)
		{
			// Retries the creation against the local application data folder, which every later
			// path call then also uses.
			CommonDataFolder = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
			result = CreateCompanyFolder();
		}
		return result;
	}

	private static void EnsureFolders(bool A_0)
	{
		DirectoryInfo directoryInfo = null;
		SecurityIdentifier sid = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
		if (!Directory.Exists(GetCompanyFolderPath()))
		{
			directoryInfo = CreateCompanyFolder();
			// Rights are only added when DicomGlobal.MultimediaTimer converts to zero.
			if (Convert.ToInt32(DicomGlobal.MultimediaTimer) == 0)
			{
				FileSystemAccessRule fileSystemAccessRule = new FileSystemAccessRule(sid, FileSystemRights.Modify, AccessControlType.Allow);
				bool modified = false;
				DirectorySecurity accessControl = directoryInfo.GetAccessControl();
				accessControl.ModifyAccessRule(AccessControlModification.Add, fileSystemAccessRule, out modified);
				directoryInfo.SetAccessControl(accessControl);
			}
		}
		// Returns early when the product folder already exists, so its rights are only changed
		// when this call creates it.
		if (Directory.Exists(GetAppFolderPath()))
		{
			return;
		}
		directoryInfo = Directory.CreateDirectory(GetAppFolderPath());
		if (!A_0 || Convert.ToInt32(DicomGlobal.MultimediaTimer) != 0)
		{
			return;
		}
		// InheritOnly makes the rule apply to files and subfolders created inside the product
		// folder, not to the folder itself.
		FileSystemAccessRule fileSystemAccessRule2 = new FileSystemAccessRule(sid, FileSystemRights.Modify, InheritanceFlags.ObjectInherit | InheritanceFlags.ContainerInherit, PropagationFlags.InheritOnly, AccessControlType.Allow);
		bool modified2 = false;
		DirectorySecurity accessControl2 = directoryInfo.GetAccessControl();
		accessControl2.ModifyAccessRule(AccessControlModification.Add, fileSystemAccessRule2, out modified2);
		directoryInfo.SetAccessControl(accessControl2);
	}
}
