using System.ComponentModel;
using System.Windows;

namespace MeridianMail.Helpers;

/// <summary>
/// True inside the XAML designer, where no service container is built.
/// </summary>
public static class DesignMode
{
    public static bool IsActive => DesignerProperties.GetIsInDesignMode(new DependencyObject());
}
