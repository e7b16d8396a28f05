namespace Pridedor.Models
{
    public record AppConfig
    {
        public bool SkipDemoEnvironmentDialog { get; set; } = false;
        public TimeFrameType TimeFrame { get; set; } = TimeFrameType.CurrentMonth;
        public string? LastVersion { get; set; }
        public int? WindowX { get; set; }
        public int? WindowY { get; set; }
        public double? WindowWidth { get; set; }
        public double? WindowHeight { get; set; }
        public bool WindowMaximized { get; set; } = false;
        public SellerProfile? Seller { get; set; }
    }
}
