using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    private partial class XamlClosure_5
    {
        /// <summary>
        /// Binds a property of the item's own data context, resolved through property-change
        /// notification.
        /// </summary>
        private static CompiledBindingExtension DataBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        /// <summary>
        /// Walks up to the nearest Window, casts its DataContext to MainViewModel and binds a
        /// property there. The command belongs to the window's view model, not to the item.
        /// </summary>
        private static CompiledBindingExtension WindowViewModelBinding(IPropertyInfo property)
        {
            return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
                .Ancestor(typeof(Window), 0)
                .Property((IPropertyInfo)StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
                .TypeCast<MainViewModel>()
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build());
        }

        public static object Build_3(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            // Template priority, so a value set directly on the panel still overrides these.
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 1.0, BindingPriority.Template);
            return panel;
        }

        public static object Build_4(IServiceProvider serviceProvider)
        {
            var toggleButton = new ToggleButton();
            toggleButton.Classes.Add("tool");
            toggleButton.Bind(ToolTip.TipProperty, DataBinding(XamlIlHelpers.bni()));

            CompiledBindingExtension isCheckedBinding = DataBinding(XamlIlHelpers.bnl());
            // OneWay so a click never writes back to the item. The checked state follows the
            // item's property.
            isCheckedBinding.Mode = BindingMode.OneWay;
            toggleButton.Bind(ToggleButton.IsCheckedProperty, isCheckedBinding);

            toggleButton.Bind(Button.CommandProperty, WindowViewModelBinding(XamlIlHelpers.blt()));
            // The item itself goes to the shared window command as its parameter, so one command
            // serves every button.
            toggleButton.Bind(Button.CommandParameterProperty, DataBinding(XamlIlHelpers.bnn()));

            var icon = new Path();
            toggleButton.Content = icon;
            icon.Classes.Add("icon");
            CompiledBindingExtension dataBinding = DataBinding(XamlIlHelpers.bnp());
            // IconConverter turns the bound value into geometry for the Path.
            dataBinding.Converter = IconConverter.Instance;
            icon.Bind(Path.DataProperty, dataBinding);

            return toggleButton;
        }

        public static object Build_5(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal, BindingPriority.Template);
            panel.SetValue(StackPanel.SpacingProperty, 1.0, BindingPriority.Template);
            return panel;
        }

        public static object Build_6(IServiceProvider serviceProvider)
        {
            var toggleButton = new ToggleButton();
            toggleButton.Classes.Add("tool");
            // Keeps buttons with short captions from shrinking below 34.
            toggleButton.MinWidth = 34.0;
            toggleButton.Bind(ContentControl.ContentProperty, DataBinding(XamlIlHelpers.bgx()));

            CompiledBindingExtension isCheckedBinding = DataBinding(XamlIlHelpers.bnu());
            isCheckedBinding.Mode = BindingMode.OneWay;
            toggleButton.Bind(ToggleButton.IsCheckedProperty, isCheckedBinding);

            toggleButton.Bind(Button.CommandProperty, WindowViewModelBinding(XamlIlHelpers.bgz()));
            toggleButton.Bind(Button.CommandParameterProperty, DataBinding(XamlIlHelpers.bhb()));

            return toggleButton;
        }

        public static object Build_7(IServiceProvider serviceProvider)
        {
            var panel = new StackPanel();
            panel.Orientation = Orientation.Horizontal;
            panel.Spacing = 7.0;

            var icon = new Path();
            panel.Children.Add(icon);
            icon.Classes.Add("navIcon");
            CompiledBindingExtension dataBinding = DataBinding(XamlIlHelpers.bou());
            dataBinding.Converter = IconConverter.Instance;
            icon.Bind(Path.DataProperty, dataBinding);
            // A dynamic resource, so the stroke follows changes to PxText3Brush at runtime.
            icon.Bind(Shape.StrokeProperty, new DynamicResourceExtension("PxText3Brush"));
            icon.StrokeThickness = 1.2;
            icon.Width = 16.0;
            icon.Height = 16.0;
            // The geometry is drawn unscaled, so it must fit the 16 by 16 box itself.
            icon.Stretch = Stretch.None;
            icon.VerticalAlignment = VerticalAlignment.Center;

            var title = new TextBlock();
            panel.Children.Add(title);
            title.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.box()));
            title.VerticalAlignment = VerticalAlignment.Center;
            title.FontSize = 12.0;

            var subtitle = new TextBlock();
            panel.Children.Add(subtitle);
            subtitle.Bind(TextBlock.TextProperty, DataBinding(XamlIlHelpers.bpa()));
            subtitle.VerticalAlignment = VerticalAlignment.Center;
            subtitle.FontSize = 11.0;
            subtitle.Classes.Add("faint");
            CompiledBindingExtension visibleBinding = DataBinding(XamlIlHelpers.bpa());
            // Visibility binds to the same value as the text. Only null hides it; an empty string
            // stays visible.
            visibleBinding.Converter = ObjectConverters.IsNotNull;
            subtitle.Bind(Visual.IsVisibleProperty, visibleBinding);

            return panel;
        }
    }
}
