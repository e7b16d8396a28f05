/*
 * Holds the per-user settings: whether the demo environment dialog is skipped, the chosen time
 * frame, the last seen version, window placement and the seller profile, along with optional
 * overrides for outside service addresses.
 */
namespace Pridedor.Models
{
    public record AppConfig
    {
        public bool SkipDemoEnvironmentDialog { get; set; } = false;
        public TimeFrameType TimeFrame { get; set; } = TimeFrameType.CurrentMonth;
        public string? LastVersion { get; set; }
        /// <summary>
        /// Window position and size are nullable, so a value never stored can be told apart from a
        /// stored zero.
        /// </summary>
        public int? WindowX { get; set; }
        public int? WindowY { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        public bool WindowMaximized { get; set; } = false;
        public SellerProfile? Seller { get; set; }
    }

    /// <summary>
    /// Addresses of the outside services, from section ServiceEndpoints of the settings (or env
    /// vars ServiceEndpoints__GusEndpoint etc.); one left unset keeps the address its service names.
    /// </summary>
    public record ServiceEndpoints
    {
        public Uri? GusApiKeyUrl { get; set; }
        public Uri? GusEndpoint { get; set; }
        public Uri? NbpEndpoint { get; set; }
        public Uri? UpdateVersionUrl { get; set; }
        public Uri? UpdateInstallerUrl { get; set; }
    }
}
