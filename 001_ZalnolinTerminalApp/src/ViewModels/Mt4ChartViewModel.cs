using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using SkiaSharp;
namespace Zalnolin.Terminal.App.ViewModels;
