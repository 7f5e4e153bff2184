/*
 * Defines immutable row records for orders, exposure and journal entries, whose values are already
 * formatted as strings, with a few boolean flags kept alongside them.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Styling;
using Avalonia.Media;

using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

using Zalnolin.Terminal.App.Services;
using Zalnolin.Terminal.Core.Protocol;

using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Net.Sockets;
using System.Text.Json;
using Avalonia.Threading;

namespace Zalnolin.Terminal.App.ViewModels
{
    /// <summary>
    /// Dto is nullable, so a row can exist without a pending-order object behind it.
    /// </summary>
    public sealed record OrderRow(
        string Symbol,
		string Ticket,
		string Time,
		string Type,
		string Volume,
		string Price,
		string Sl,
		string Tp,
		string Expiry,
        PendingOrderDto? Dto);

    public sealed record ExposureRow(
        string Symbol,
        string Positions,
        string LongTrades,
        string ShortTrades,
        string BuyLots,
        string SellLots,
        string NetLots,
        string Direction,
        bool NetLong,
        bool NetShort,
        string NetPrice,
        string Profit,
        bool ProfitUp,
        bool ProfitDown,
        string Status);

    public sealed record JournalRow(
        string Time,
        string Source,
        string Message,
        bool Warning,
        bool Error)
    {
        /// <summary>
        /// Error takes precedence over Warning, so a row with both flags set reports "error", and a
        /// row with neither reports "info".
        /// </summary>
        public string Level => Error ? "error" : Warning ? "warning" : "info";

        /// <summary>
        /// Joins time, level, source and message with tabs, so Error=true gives something like
        /// "12:00\terror\tA\tmsg".
        /// </summary>
        public string Line => $"{Time}\t{Level}\t{Source}\t{Message}";
    }
}
