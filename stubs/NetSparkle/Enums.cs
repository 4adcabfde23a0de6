// Stand-in for the NetSparkleUpdater enumerations that home-file-manager uses.
namespace NetSparkleUpdater.Enums
{
    /// <summary>
    /// What the signature verifier checks; this stand-in verifies downloaded installers only.
    /// </summary>
    public enum SecurityMode
    {
        OnlyVerifySoftwareDownloads,
    }

    public enum UpdateAvailableResult
    {
        None,
        InstallUpdate,
        SkipUpdate,
        RemindMeLater,
    }
}
