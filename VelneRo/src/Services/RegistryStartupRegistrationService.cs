/*
 * Sign-in start is turned on by writing the executable's path plus the background argument as a
 * Run value for the current user, and off by deleting that value; a value that is present but
 * blank counts as off.
 */
using System;
using Microsoft.Win32;

namespace VelneRo.Services;

/// <summary>
/// Registers the app under the current user's Run key, started in the tray with the background
/// argument.
/// </summary>
public sealed class RegistryStartupRegistrationService : IStartupRegistrationService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "VelneRo";

    public bool IsEnabled()
    {
        using RegistryKey? runKey = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return runKey?.GetValue(ValueName) is string command && !string.IsNullOrWhiteSpace(command);
    }

    public void SetEnabled(bool isEnabled)
    {
        using RegistryKey runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (isEnabled)
        {
            // The path is quoted so that a folder name with spaces still reads as one program.
            runKey.SetValue(ValueName, $"\"{Environment.ProcessPath}\" {App.BackgroundLaunchArgument}");
        }
        else
        {
            runKey.DeleteValue(ValueName, throwOnMissingValue: false);
        }
    }
}
