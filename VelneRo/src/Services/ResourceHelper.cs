using System;
using Microsoft.Windows.ApplicationModel.Resources;

namespace VelneRo.Services;

/// <summary>
/// Looks up localized text without ever throwing: a missing loader or key shows the key itself.
/// </summary>
public static class ResourceHelper
{
    public static string GetString(ResourceLoader? loader, string key, Action<Exception>? onError = null)
    {
        if (loader == null)
        {
            return key;
        }

        try
        {
            string value = loader.GetString(key);
            return string.IsNullOrEmpty(value) ? key : value;
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
            return key;
        }
    }
}
