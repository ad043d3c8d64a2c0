static partial class PluginVersion
{
    /// <summary>
    /// Versions the plugin separately from the shared components' constants below.
    /// </summary>
    public const string Version = "6.9.100.0";
}
static partial class SharedVersion
{
    /// <summary>
    /// Naming constants for the shared components; ProductNameEPIBuilder and TrademarkEPIBuilder
    /// carry the product-specific strings.
    /// </summary>
    public const string Version = "1.0.9.0";
    public const string ProductName = "FENVOZO Shared Components";
    public const string ProductNameEPIBuilder = "EPI Builder";
    public const string CompanyName = "CalveRio Systems, Inc.";
    public const string Copyright = "Copyright © 2008-2015 CalveRio Systems, Inc.";
    public const string Trademark = "";
    public const string TrademarkEPIBuilder = "EPI Builder is a trademark of CalveRio Systems, Inc.";
    public const string BuildConfiguration = "Release";
}
