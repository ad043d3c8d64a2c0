using System.Reflection;

[assembly: AssemblyVersion(PluginVersion.Version)]
[assembly: AssemblyFileVersion(PluginVersion.Version)]
[assembly: AssemblyCompany(SharedVersion.CompanyName)]
[assembly: AssemblyProduct(SharedVersion.ProductNameEPIBuilder)]
[assembly: AssemblyCopyright(SharedVersion.Copyright)]
[assembly: AssemblyTrademark(SharedVersion.TrademarkEPIBuilder)]
[assembly: AssemblyConfiguration(SharedVersion.BuildConfiguration)]
