/*
 * Builds in code the item controls for the reader's chapter list, thumbnail grid and webtoon page
 * list. Each builder binds its controls to the item's view model and routes their events to the
 * ReaderView it reads from the scope's root object. Populate loads the view's XAML, unless a
 * callback is set. Every control is opened with BeginInit and closed with EndInit after its
 * properties and children are set, inner controls closing before their parents.
 */
namespace SolnoLix.Views;

using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using SolnoLix.ViewModels;

public partial class ReaderView
{
    static void Populate(ReaderView view)
    {
        // A set callback replaces the XAML load entirely; the return skips AvaloniaXamlLoader.
        if (XamlLoadCallback is { } callback)
        {
            callback(view);
            return;
        }
        AvaloniaXamlLoader.Load(view);
    }

    sealed class ViewBuilders
    {
        /// <summary>
        /// Returns null when the scope is null or offers no IRootObjectProvider. The builders that
        /// attach handlers then dereference it with root!, so they need a scope that supplies the
        /// view.
        /// </summary>
        static ReaderView? GetRootView(IServiceProvider? scope)
        {
            if (scope?.GetService(typeof(IRootObjectProvider)) is IRootObjectProvider provider)
                return (ReaderView)provider.RootObject;
            return null;
        }

        /// <summary>
        /// A one-step path that reads the property from the control's own DataContext, the item
        /// view model, and follows its INotifyPropertyChanged updates.
        /// </summary>
        static IBinding CreateBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// Walks up to the nearest UserControl ancestor, reads its DataContext, casts it to
        /// ReaderViewModel, then reads the property. The thumbnail size therefore comes from the
        /// reader, not from the thumbnail item, and resolves only inside such an ancestor.
        /// </summary>
        static IBinding CreateViewModelBinding(IPropertyInfo property) =>
            new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Ancestor(typeof(UserControl), 0)
                .Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<ReaderViewModel>()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());

        /// <summary>
        /// A dynamic resource, so the brush follows changes to the resource found under the key.
        /// </summary>
        static IBinding CreateResourceBinding(string key) => new DynamicResourceExtension(key);

        public static object? BuildToolbarButton(IServiceProvider scope)
        {
            var root = GetRootView(scope);

            var button = new Button();
            button.BeginInit();
            button.Classes.Add("tb-icon");
            // The "active" class is on while the chapter's IsActive is true.
            StyledElementExtensions.BindClass(button, "active", CreateBinding(ReaderBindingProperties.ChapterIsActiveInfo()), null);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Left;
            // With handledEventsToo false, only unhandled clicks arrive; ChapterBtn_Click takes
            // the chapter from the sender's DataContext.
            button.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root!.ChapterBtn_Click), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Button.Content
            button.Bind(ContentControl.ContentProperty, CreateBinding(ReaderBindingProperties.ChapterDisplayNameInfo()));
            button.EndInit();
            return button;
        }

        public static object? BuildWrapPanel(IServiceProvider scope)
        {
            var panel = new WrapPanel();
            panel.BeginInit();
            // WrapPanel.Orientation
            panel.SetValue(WrapPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.EndInit();
            return panel;
        }

        public static object? BuildThumbCard(IServiceProvider scope)
        {
            var root = GetRootView(scope);

            var card = new Border();
            card.BeginInit();
            card.Classes.Add("thumb-card");
            StyledElementExtensions.BindClass(card, "active", CreateBinding(ReaderBindingProperties.ThumbnailIsActiveInfo()), null);
            card.Margin = new Thickness(4, 4, 4, 4);
            card.CornerRadius = new CornerRadius(6, 6, 6, 6);
            card.Padding = new Thickness(3, 3, 3, 3);
            card.Cursor = new Cursor(StandardCursorType.Hand);
            // Border.Background
            card.Bind(Border.BackgroundProperty, CreateResourceBinding("BgSecondaryBrush"));
            card.BorderThickness = new Thickness(2, 2, 2, 2);
            // Thumb_PointerPressed opens the thumbnail's page on a left press and marks the event
            // handled.
            card.AddHandler(InputElement.PointerPressedEvent, new EventHandler<PointerPressedEventArgs>(root!.Thumb_PointerPressed), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            // Lazy loading: each change to the card's visible area asks the thumbnail to load once
            // the card is in view.
            card.EffectiveViewportChanged += root.Thumb_ViewportChanged;

            // Border.Child
            var stack = new StackPanel();
            stack.BeginInit();
            card.Child = stack;
            stack.Spacing = 3;

            // StackPanel.Children
            var imageHost = new Border();
            imageHost.BeginInit();
            stack.Children.Add(imageHost);
            imageHost.Bind(Layoutable.WidthProperty, CreateViewModelBinding(ReaderBindingProperties.ThumbWidthInfo()));
            imageHost.Bind(Layoutable.HeightProperty, CreateViewModelBinding(ReaderBindingProperties.ThumbHeightInfo()));
            imageHost.CornerRadius = new CornerRadius(4, 4, 4, 4);
            imageHost.ClipToBounds = true;
            // Border.Background
            imageHost.Bind(Border.BackgroundProperty, CreateResourceBinding("BgPrimaryBrush"));

            // Border.Child
            var image = new Image();
            image.BeginInit();
            imageHost.Child = image;
            // Image.Source
            image.Bind(Image.SourceProperty, CreateBinding(ReaderBindingProperties.ThumbnailBitmapInfo()));
            image.Stretch = Stretch.Uniform;
            image.EndInit();
            imageHost.EndInit();

            var label = new TextBlock();
            label.BeginInit();
            stack.Children.Add(label);
            // TextBlock.Text
            label.Bind(TextBlock.TextProperty, CreateBinding(ReaderBindingProperties.ThumbnailDisplayNumberInfo()));
            label.FontSize = 11;
            label.HorizontalAlignment = HorizontalAlignment.Center;
            // TextBlock.Foreground
            label.Bind(TextBlock.ForegroundProperty, CreateResourceBinding("TextSecondaryBrush"));
            label.EndInit();

            stack.EndInit();
            card.EndInit();
            return card;
        }

        public static object? BuildWebtoonPage(IServiceProvider scope)
        {
            var root = GetRootView(scope);

            var page = new Border();
            page.BeginInit();
            // A page whose bitmap has not loaded yet still takes 400 units of height, so a whole
            // run of empty pages does not fit in view at once.
            page.MinHeight = 400;
            page.HorizontalAlignment = HorizontalAlignment.Stretch;
            page.Margin = new Thickness(0, 0, 0, 4);
            // WebtoonPage_ViewportChanged loads pages from this one onwards and, when the list is
            // not held, makes it the current page.
            page.EffectiveViewportChanged += root!.WebtoonPage_ViewportChanged;

            // Border.Child
            var image = new Image();
            image.BeginInit();
            page.Child = image;
            // Image.Source
            image.Bind(Image.SourceProperty, CreateBinding(ReaderBindingProperties.PageBitmapInfo()));
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.Stretch = Stretch.Uniform;
            // With Uniform stretch the height scales with the width. For example, a 2200 by 3000
            // image shown at most 1100 wide is drawn at 1100 by 1500.
            image.MaxWidth = 1100;
            image.EndInit();

            page.EndInit();
            return page;
        }
    }
}
