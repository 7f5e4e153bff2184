using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data.Core;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Media;
using CompiledAvaloniaXaml;
using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.App.ViewModels;

namespace Zalnolin.Terminal.App.Views;

public partial class ToolboxView : UserControl
{
	private partial class XamlClosure_10
	{
		public static object Build_8(IServiceProvider serviceProvider)
		{
			XamlIlContext.Context<ToolboxView> context = CreateContext(serviceProvider);
			var text = new TextBlock();
			context.IntermediateRoot = text;
			((ISupportInitialize)text).BeginInit();
			context.PushParent(text);
			BindText(context, text, XamlIlHelpers.bvz());
			End(context, text);
			return text;
		}

		public static object Build_9(IServiceProvider serviceProvider)
		{
			XamlIlContext.Context<ToolboxView> context = CreateContext(serviceProvider);
			var row = new Border();
			context.IntermediateRoot = row;
			((ISupportInitialize)row).BeginInit();
			context.PushParent(row);
			row.Classes.Add("row");

			var grid = new Grid();
			((ISupportInitialize)grid).BeginInit();
			row.Child = grid;
			context.PushParent(grid);
			var columns = new ColumnDefinitions();
			columns.Capacity = 6;
			columns.Add(new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel)));
			columns.Add(new ColumnDefinition(new GridLength(170.0, GridUnitType.Pixel)));
			columns.Add(new ColumnDefinition(new GridLength(120.0, GridUnitType.Pixel)));
			// The star column takes all width left after the fixed 120+170+120+90+30 = 530 pixels;
			// narrower hosts shrink only the status column.
			columns.Add(new ColumnDefinition(new GridLength(1.0, GridUnitType.Star)));
			columns.Add(new ColumnDefinition(new GridLength(90.0, GridUnitType.Pixel)));
			columns.Add(new ColumnDefinition(new GridLength(30.0, GridUnitType.Pixel)));
			grid.ColumnDefinitions = columns;
			grid.Classes.Add("deal");

			TextBlock first = BeginText(context, grid, 0, XamlIlHelpers.cpa());
			first.FontWeight = FontWeight.Medium;
			End(context, first);

			TextBlock second = BeginText(context, grid, 1, XamlIlHelpers.cpd());
			End(context, second);

			TextBlock third = BeginText(context, grid, 2, XamlIlHelpers.cpg());
			End(context, third);

			TextBlock status = BeginText(context, grid, 3, XamlIlHelpers.cpj());
			// The same property drives "faint" here with negation and the toggle's caption without
			// it, so both always follow one value.
			status.BindClass("faint", Provide(context, "class:faint", InpcBinding(XamlIlHelpers.cpm(), true)), null);
			status.BindClass("warn", Provide(context, "class:warn", InpcBinding(XamlIlHelpers.cpp(), false)), null);
			End(context, status);

			var toggle = new Button();
			((ISupportInitialize)toggle).BeginInit();
			grid.Children.Add(toggle);
			context.PushParent(toggle);
			Grid.SetColumn(toggle, 4);
			toggle.Classes.Add("small");
			toggle.HorizontalAlignment = HorizontalAlignment.Right;
			// The caption goes through AlertsViewModel.ToggleText, which turns the bound value
			// into the button's text.
			CompiledBindingExtension toggleText = InpcBinding(XamlIlHelpers.cpm(), false);
			toggleText.Converter = AlertsViewModel.ToggleText;
			XamlDynamicSetters.cuy(toggle, Provide(context, ContentControl.ContentProperty, toggleText));
			AvaloniaObjectExtensions.Bind(toggle, Button.CommandProperty, Provide(context, Button.CommandProperty, AlertsCommandBinding(XamlIlHelpers.cpr())));
			// An empty path binds the parameter to the row's own DataContext, so the command
			// receives the alert of this row.
			XamlDynamicSetters.cvc(toggle, Provide(context, Button.CommandParameterProperty, new CompiledBindingExtension()));
			End(context, toggle);

			var delete = new Button();
			((ISupportInitialize)delete).BeginInit();
			grid.Children.Add(delete);
			context.PushParent(delete);
			Grid.SetColumn(delete, 5);
			delete.Classes.Add("rowClose");
			delete.HorizontalAlignment = HorizontalAlignment.Right;
			// The target property is set only while the tooltip text is provided and cleared right
			// after.
			context.ProvideTargetProperty = ToolTip.TipProperty;
			object tip = new TExtension("Delete alert").ProvideValue(context);
			context.ProvideTargetProperty = null;
			XamlDynamicSetters.cvg(delete, tip);
			AvaloniaObjectExtensions.Bind(delete, Button.CommandProperty, Provide(context, Button.CommandProperty, AlertsCommandBinding(XamlIlHelpers.cpt())));
			// Bound to the row's DataContext, like the toggle, so delete acts on this row's alert.
			XamlDynamicSetters.cvc(delete, Provide(context, Button.CommandParameterProperty, new CompiledBindingExtension()));

			var icon = new Path();
			((ISupportInitialize)icon).BeginInit();
			delete.Content = icon;
			context.PushParent(icon);
			context.ProvideTargetProperty = Path.DataProperty;
			object iconData = new StaticResourceExtension("IconClose").ProvideValue(context);
			context.ProvideTargetProperty = null;
			XamlDynamicSetters.cuw(icon, iconData);
			context.ProvideTargetProperty = Shape.StrokeProperty;
			// A dynamic resource, so the stroke follows a later change of PxText3Brush without
			// rebuilding the row.
			var stroke = new DynamicResourceExtension("PxText3Brush").ProvideValue(context);
			context.ProvideTargetProperty = null;
			AvaloniaObjectExtensions.Bind(icon, Shape.StrokeProperty, stroke);
			icon.StrokeThickness = 1.2;
			icon.Width = 8.0;
			icon.Height = 8.0;
			icon.Stretch = Stretch.Uniform;
			End(context, icon);

			// Closed in reverse order of opening: icon, delete, grid, row.
			End(context, delete);
			End(context, grid);
			End(context, row);
			return row;
		}

		public static object Build_10(IServiceProvider serviceProvider)
		{
			XamlIlContext.Context<ToolboxView> context = CreateContext(serviceProvider);
			var panel = new VirtualizingStackPanel();
			context.IntermediateRoot = panel;
			((ISupportInitialize)panel).BeginInit();
			((ISupportInitialize)panel).EndInit();
			return panel;
		}

		/// <summary>
		/// Adds the text block to the grid, pushes it as the current parent and binds its Text,
		/// leaving the caller to set extra properties before closing it with End. Column 0 is the
		/// grid default, so it is not set there.
		/// </summary>
		private static TextBlock BeginText(XamlIlContext.Context<ToolboxView> context, Grid grid, int column, IPropertyInfo property)
		{
			var text = new TextBlock();
			((ISupportInitialize)text).BeginInit();
			grid.Children.Add(text);
			context.PushParent(text);
			if (column > 0)
			{
				Grid.SetColumn(text, column);
			}
			BindText(context, text, property);
			return text;
		}

		private static void BindText(XamlIlContext.Context<ToolboxView> context, TextBlock text, IPropertyInfo property)
		{
			AvaloniaObjectExtensions.Bind(text, TextBlock.TextProperty, Provide(context, TextBlock.TextProperty, InpcBinding(property, false)));
		}

		/// <summary>
		/// Every PushParent must be matched here: the parent is popped before EndInit, so the
		/// context stack stays balanced for the next sibling.
		/// </summary>
		private static void End(XamlIlContext.Context<ToolboxView> context, StyledElement element)
		{
			context.PopParent();
			((ISupportInitialize)element).EndInit();
		}

		/// <summary>
		/// The target property is set only for the ProvideValue call and cleared afterwards, so a
		/// later markup extension never sees a stale target.
		/// </summary>
		private static CompiledBindingExtension Provide(XamlIlContext.Context<ToolboxView> context, object targetProperty, CompiledBindingExtension binding)
		{
			context.ProvideTargetProperty = targetProperty;
			CompiledBindingExtension result = binding.ProvideValue(context);
			context.ProvideTargetProperty = null;
			return result;
		}

		/// <summary>
		/// When negate is true the path applies Not, so the bound value is the inverse of the
		/// property; the status text gets the "faint" class when that property is false.
		/// </summary>
		private static CompiledBindingExtension InpcBinding(IPropertyInfo property, bool negate)
		{
			var builder = new CompiledBindingPathBuilder(1);
			if (negate)
			{
				builder = builder.Not();
			}
			return new CompiledBindingExtension(builder.Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor).Build());
		}

		/// <summary>
		/// Walks up to the nearest ItemsControl and casts its DataContext to AlertsViewModel, so
		/// the row's buttons reach the page's commands instead of the row item's.
		/// </summary>
		private static CompiledBindingExtension AlertsCommandBinding(IPropertyInfo command)
		{
			return new CompiledBindingExtension(new CompiledBindingPathBuilder(1)
				.Ancestor(typeof(ItemsControl), 0)
				.Property(StyledElement.DataContextProperty, PropertyInfoAccessorFactory.CreateAvaloniaPropertyAccessor)
				.TypeCast<AlertsViewModel>()
				.Property(command, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
				.Build());
		}
	}
}
