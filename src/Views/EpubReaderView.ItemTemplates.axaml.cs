/*
 * Builds, in code, two TextBlock item templates for the reader view: one bound to an entry's Title
 * and IsActive, one bound to DisplayName. Each builder returns a new TextBlock on every call and
 * ignores its service provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using System;

namespace SolnoLix.Views;

public partial class EpubReaderView : UserControl
{
  private static class TextBlockBuilders
  {
    /// <summary>
    /// Table of contents entry: trimmed title, bold when the entry is active.
    /// </summary>
    public static object BuildStyledTextBlock(IServiceProvider serviceProvider)
    {
      var textBlock = new TextBlock();
      textBlock.Bind(TextBlock.TextProperty, new Binding("Title"));
      textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
      textBlock.FontSize = 12.5;
      textBlock.Padding = new Thickness(2, 3, 2, 3);
      // IsActive is converted to a weight: true gives Bold and false gives Normal.
      textBlock.Bind(TextBlock.FontWeightProperty, new Binding("IsActive") { Converter = new FuncValueConverter<bool, FontWeight>(active => active ? FontWeight.Bold : FontWeight.Normal) });
      // A dynamic resource reference means the brush updates if TextPrimaryBrush is redefined
      // later.
      textBlock.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("TextPrimaryBrush"));
      return textBlock;
    }

    /// <summary>
    /// Plain entry showing a trimmed display name.
    /// </summary>
    public static object BuildPlainTextBlock(IServiceProvider serviceProvider)
    {
      var textBlock = new TextBlock();
      // No font size, padding or brush is set here, so these come from inherited or styled values.
      textBlock.Bind(TextBlock.TextProperty, new Binding("DisplayName"));
      textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
      return textBlock;
    }
  }
}
