/// <summary>
/// Where a licence comes from: a licence file or registry token (Standard), a signature file next
/// to the application (Signing), or a licence held only in memory (Ram), which shows no reminders.
/// </summary>
internal enum LicenseDetails
{
    Standard,
    Signing,
    Ram,
}
