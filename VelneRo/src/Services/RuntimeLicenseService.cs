/*
 * Builds a fixed list of shipped libraries for a licenses view, taking each version from the
 * loaded assembly that defines a known type, so the versions shown follow what this process
 * actually loaded. The list is complete when returned, and the Task only suits an asynchronous
 * caller.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading.Tasks;

namespace VelneRo.Services;

/// <summary>
/// One row of the list: a name, a version that may be empty, a license name, and links to the
/// license text and the project.
/// </summary>
public sealed record RuntimeLibraryLicense(string Name, string Version, string License, string LicenseUrl, string ProjectUrl);

/// <summary>
/// The libraries the app ships, with the versions it was built with.
/// </summary>
public sealed class RuntimeLicenseService
{
    public Task<IReadOnlyList<RuntimeLibraryLicense>> GetRuntimeLicensesAsync()
    {
        // The .NET row takes the running runtime's version rather than an assembly's, and the
        // SQLite row is given no version at all.
        IReadOnlyList<RuntimeLibraryLicense> licenses =
        [
            new(".NET", Environment.Version.ToString(), "MIT",
                "https://github.com/dotnet/runtime/blob/main/LICENSE.TXT", "https://dotnet.microsoft.com/"),
            new("Windows App SDK", GetVersion(typeof(Microsoft.UI.Xaml.Application)), "MIT",
                "https://github.com/microsoft/WindowsAppSDK/blob/main/LICENSE", "https://github.com/microsoft/WindowsAppSDK"),
            new("Entity Framework Core", GetVersion(typeof(Microsoft.EntityFrameworkCore.DbContext)), "MIT",
                "https://github.com/dotnet/efcore/blob/main/LICENSE.txt", "https://github.com/dotnet/efcore"),
            new("Microsoft.Data.Sqlite", GetVersion(typeof(Microsoft.Data.Sqlite.SqliteConnection)), "MIT",
                "https://github.com/dotnet/efcore/blob/main/LICENSE.txt", "https://github.com/dotnet/efcore"),
            new("SQLitePCLRaw", GetVersion(typeof(SQLitePCL.raw)), "Apache-2.0",
                "https://github.com/ericsink/SQLitePCL.raw/blob/master/LICENSE.TXT", "https://github.com/ericsink/SQLitePCL.raw"),
            new("SQLite", string.Empty, "Public domain",
                "https://www.sqlite.org/copyright.html", "https://www.sqlite.org/"),
        ];

        return Task.FromResult(licenses);
    }

    private static string GetVersion(Type type)
    {
        Assembly assembly = type.Assembly;
        // The informational version is preferred, and the assembly version is the fallback; for
        // example "8.0.1+abc123" becomes "8.0.1", and an assembly with neither gives an empty
        // string.
        string? version = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly.GetName().Version?.ToString();
        // Informational versions may carry a "+commit" suffix.
        return version?.Split('+')[0] ?? string.Empty;
    }
}
