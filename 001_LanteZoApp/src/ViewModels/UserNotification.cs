using System;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using LanteZo.App.Services;
using LanteZo.Archives;
using LanteZo.Core.FileSystem;

namespace LanteZo.App.ViewModels;

/// <summary>
/// Represents a notification shown to the user, with a count of how often it repeated.
/// </summary>
public sealed record UserNotification(
    long Id,
    string Message,
    bool IsError,
    string ActionCommandId,
    DateTimeOffset FirstAt,
    DateTimeOffset LastAt,
    int Occurrences = 1)
{
    /// <summary>
    /// Counts of 1 or less, zero or negative included, give an empty label; N0 uses culture
    /// separators, so 1500 shows "Repeated 1,500 times" in en-US.
    /// </summary>
    public string OccurrenceLabel => Occurrences <= 1
        ? string.Empty
        : $"Repeated {Occurrences:N0} times";
}
