using System;
using System.Resources;
using Avalonia.Markup.Xaml;

namespace TeltaNo.Views;

/// <summary>
/// Gives the text of a key from the string table that ships with the app, in the current UI culture.
/// </summary>
public class TranslateExtension(string key) : MarkupExtension
{
    internal static readonly ResourceManager Strings = new("TeltaNo.Views.Strings", typeof(TranslateExtension).Assembly);

    public override object ProvideValue(IServiceProvider serviceProvider) => Strings.GetString(key)!;
}
