/*
 * Resolves views for view models by naming convention: Match accepts any ObservableObject, and
 * Build creates the matching view type by reflection or returns a placeholder TextBlock naming the
 * type it could not find.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using CommunityToolkit.Mvvm.ComponentModel;
using Pridedor.ViewModels;

namespace Pridedor;

[RequiresUnreferencedCode(
    "Default implementation of ViewLocator involves reflection which may be trimmed away.",
    Url = "https://docs.avaloniaui.net/docs/concepts/view-locator")]
public class ViewLocator : IDataTemplate
{
    public Control? Build(object? param)
    {
        if (param is null)
            return null;
        
        // Every "ViewModel" in the full name is replaced, namespace included:
        // Pridedor.ViewModels.MainViewModel becomes Pridedor.Views.MainView.
        var name = param.GetType().FullName!.Replace("ViewModel", "View", StringComparison.Ordinal);
        // With no assembly qualifier, GetType searches only this assembly and the core library,
        // and it returns null instead of throwing when the type is not found.
        var type = Type.GetType(name);

        if (type != null)
        {
            return (Control)Activator.CreateInstance(type)!;
        }
        return new TextBlock { Text = "Not Found: " + name };
    }

    public bool Match(object? data)
    {
        return data is ObservableObject;
    }
}
