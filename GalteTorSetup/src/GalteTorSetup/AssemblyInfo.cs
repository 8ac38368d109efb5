using System.Reflection;

// 安装包的版本信息（文件属性 → 详细信息），取自 Lang
[assembly: AssemblyTitle(Lang.FileDescription)]
[assembly: AssemblyCompany(Lang.CompanyName)]
[assembly: AssemblyProduct(Lang.ProductName)]
[assembly: AssemblyCopyright(Lang.LegalCopyright)]
[assembly: AssemblyVersion(Lang.FileVersion)]
[assembly: AssemblyFileVersion(Lang.FileVersion)]
[assembly: AssemblyInformationalVersion(Lang.ProductVersion)]
