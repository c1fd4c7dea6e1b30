using Microsoft.Win32;

namespace MeridianMail.Services;

/// <summary>
/// Start on login: the program's entry in the current user's Run key.
/// </summary>
public static class StartupRegistration
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "MeridianMail";

    public static void Apply(bool startOnLogin)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (startOnLogin)
            key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }
}
