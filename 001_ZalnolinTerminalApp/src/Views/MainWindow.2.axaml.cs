using System;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Zalnolin.Terminal.App.Controls;
using Zalnolin.Terminal.App.ViewModels;
using Zalnolin.Terminal.Charts;

namespace Zalnolin.Terminal.App.Views;

public partial class MainWindow : Window, ITradeDialogs
{
    /// <summary>차트 한 탭을 PNG 로 내보낸다 (앱 안에서 그린 그대로 — 별도 해상도 경로 없이).</summary>
    public async Task SaveChartPictureAsync(ChartTabViewModel chart)
    {
        if (ViewFor(chart) is not { } view)
            return;

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title             = Services.Loc.T("Save as picture…"),
            SuggestedFileName = chart.Header.Replace(" · ", "_") + ".png",
            DefaultExtension  = "png",
            FileTypeChoices   = new[]
            {
                new FilePickerFileType("PNG") { Patterns = new[] { "*.png" } }
            }
        });

        // The picture is taken after the picker closes, so a cancelled picker never renders
        // anything.
        if (file is null || ChartPicture(view) is not { } bmp)
            return;

        // The bitmap holds native render resources, freed once it is written or the write fails.
        using (bmp)
        {
            await using var stream = await file.OpenWriteAsync();
            bmp.Save(stream);
        }
    }

    /// <summary>차트 뷰를 비트맵으로 찍는다. 화면 배율을 곱해 실물 픽셀로.</summary>
    internal static RenderTargetBitmap? ChartPicture(ChartView view)
    {
        // TopLevel is null while the view is detached; a scaling of 1 then gives
        // device-independent pixels, e.g. 800x400 at 1.5 becomes 1200x600.
        var scaling = TopLevel.GetTopLevel(view)?.RenderScaling ?? 1;
        var size    = new PixelSize((int)(view.Bounds.Width * scaling), (int)(view.Bounds.Height * scaling));
        // A collapsed or unmeasured view truncates to zero pixels, and a zero-sized bitmap cannot
        // be created, so no picture is returned.
        if (size.Width < 1 || size.Height < 1)
            return null;

        // DPI is scaled with the pixel size so the view still lays out at its logical size in the
        // larger bitmap.
        var bmp = new RenderTargetBitmap(size, new Vector(96 * scaling, 96 * scaling));
        bmp.Render(view);
        return bmp;
    }

    private void OnServersOpened(object? sender, EventArgs e) => ViewModel?.RescanCommand.Execute(null);

    /// <summary>Navigator 의 지표 이름을 두 번 누르면 그 지표를 더한다.</summary>
    private void OnNavigatorDoubleTapped(object? sender, TappedEventArgs e)
    {
        // Only navigator nodes carrying an indicator react; folders and other rows are ignored.
        if (e.Source is StyledElement { DataContext: NavNode { Indicator: { } indicator } }
            && ViewModel is { } vm)
            vm.AddIndicatorCommand.Execute(indicator);
    }

    private void OnRetryChart(object? sender, RoutedEventArgs e)
    {
        if (sender is StyledElement { DataContext: ChartTabViewModel chart })
            _ = chart.LoadAsync();
    }
}
