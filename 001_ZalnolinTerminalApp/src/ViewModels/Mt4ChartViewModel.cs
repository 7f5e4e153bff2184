using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
using Zalnolin.Terminal.Charts.Models;
using Zalnolin.Terminal.Charts.Renderers;
using Zalnolin.Terminal.Charts.Services;
namespace Zalnolin.Terminal.App.ViewModels;
