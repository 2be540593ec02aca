/*
 * Builds a panel that helps the user insert placeholder tokens into an arguments box and preview
 * how a tool command would expand for a sample file path, without launching anything or writing a
 * list file. The preview button checks the sample path, reads the current tool through the
 * snapshot delegate, and formats the invocation on a background thread. A generation counter is
 * raised by each preview click and by Retire. A result is shown only if no newer request or
 * retirement has happened since it started. Editing the sample path retires the preview.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using LanteZo.Core.Tools;

namespace LanteZo.App.Views;

/// <summary>Presentation-only helper for the centralized tool invocation contract.</summary>
internal sealed class ToolInvocationPreview
{
    private readonly TextBox _arguments;
    private readonly Func<(LanteZo.Core.State.ToolDefinition? Tool, string? Problem)> _snapshot;
    private readonly TextBox _sample;
    private readonly SelectableTextBlock _result;
    /// <summary>
    /// Raised by each preview request and each Retire; a background result is applied only while
    /// its captured value still equals this.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Becomes true on the first preview click, so Retire shows the out-of-date notice only after a
    /// preview has been asked for.
    /// </summary>
    private bool _hasPreview;

    public ToolInvocationPreview(string kind, TextBox arguments, Func<(LanteZo.Core.State.ToolDefinition? Tool, string? Problem)> snapshot, string sampleFolder)
    {
        _arguments = arguments; _snapshot = snapshot;
        _sample = new TextBox { Text = Path.Combine(sampleFolder, "example file.txt") };
        AutomationProperties.SetName(_sample, $"{kind} preview file");
        _result = new SelectableTextBlock { Text = "Choose Preview invocation to inspect argument boundaries. Nothing is launched or written.", TextWrapping = TextWrapping.Wrap, MaxWidth = 520 };
        AutomationProperties.SetName(_result, $"{kind} invocation preview");
        var tokens = new ComboBox { ItemsSource = ToolLauncher.Placeholders, SelectedIndex = 0, MinWidth = 145 };
        AutomationProperties.SetName(tokens, $"{kind} argument token");
        var add = new Button { Content = $"Add {kind.ToLowerInvariant()} token" };
        add.Click += (_, _) =>
        {
            if (tokens.SelectedItem is not string token) return;
            // The existing text is parsed first so a token is never appended to arguments that
            // fail to parse; on failure the problem goes to the result and to the box's help text,
            // and focus returns to the box.
            if (!ToolTextGrammar.TryParseArguments(_arguments.Text, out var args, out var problem)) { _result.Text = "Arguments: " + problem; AutomationProperties.SetHelpText(_arguments, problem!); _arguments.Focus(); return; }
            // The whole list is re-formatted after appending, and the help text is cleared because
            // the arguments parsed.
            args.Add(token); _arguments.Text = ToolTextGrammar.FormatArguments(args); AutomationProperties.SetHelpText(_arguments, null!); _arguments.Focus();
        };
        var preview = new Button { Content = $"Preview {kind.ToLowerInvariant()} invocation" };
        preview.Click += async (_, _) =>
        {
            // The generation is captured before any await; _hasPreview is set even if a check
            // below stops the preview.
            int request = ++_generation; _hasPreview = true;
            // The top level is recorded so a result that arrives after the button moved to another
            // window, or was detached, is dropped.
            var owner = TopLevel.GetTopLevel(preview);
            if (owner is null) return;
            string sample = _sample.Text ?? string.Empty;
            if (!Path.IsPathFullyQualified(sample)) { _result.Text = "Preview file: enter a full local path."; return; }
            var (tool, problem) = _snapshot();
            if (tool is null) { _result.Text = problem ?? "Select a command first."; return; }
            _result.Text = "Checking invocation…";
            var text = await Task.Run(() => Format(tool, sample));
            // Example: two quick clicks give requests 1 and 2; when the first task finishes,
            // _generation is 2, so its text is discarded.
            if (request == _generation && TopLevel.GetTopLevel(preview) == owner) _result.Text = text;
        };
        _sample.TextChanged += (_, _) => Retire();
        View = new StackPanel { Spacing = 5 };
        ((StackPanel)View).Children.Add(Controls.DialogLayout.Actions(tokens, add));
        ((StackPanel)View).Children.Add(new TextBlock { Text = "Preview file (sample only)" });
        ((StackPanel)View).Children.Add(_sample);
        ((StackPanel)View).Children.Add(preview);
        ((StackPanel)View).Children.Add(_result);
    }

    public Control View { get; }

    public void Retire()
    {
        _generation++; if (_hasPreview) _result.Text = "Preview out of date. Choose Preview invocation again.";
    }

    private static string Format(LanteZo.Core.State.ToolDefinition tool, string sample)
    {
        try
        {
            // The context holds the one sample file and its folder; if GetDirectoryName returns
            // null, the sample path itself is used.
            var invocations = ToolLauncher.Preview(tool, new ToolContext(new[] { sample }, Path.GetDirectoryName(sample) ?? sample), Path.GetTempPath(), out var noCommand);
            var text = new StringBuilder("Sample invocation; no program or list file was created.\n");
            foreach (var invocation in invocations)
            {
                text.Append("Program: ").Append(invocation.Program).Append("\nArguments (").Append(invocation.Arguments.Count).Append("):\n");
                // Each argument is written as a JSON string literal, so spaces and quotes stay
                // visibly inside one argument, e.g. a b prints as "a b".
                for (int i = 0; i < invocation.Arguments.Count; i++) text.Append(i + 1).Append(": ").Append(JsonSerializer.Serialize(invocation.Arguments[i])).Append('\n');
            }
            if (tool.Arguments.Contains("{listfile}")) text.Append("A list file is created only when this tool is launched.\n");
            if (noCommand is not null) text.Append(noCommand);
            // The output is capped at 16 * 1024 = 16384 characters; longer text is cut there and a
            // truncation note is appended.
            return text.Length <= 16 * 1024 ? text.ToString() : text.ToString(0, 16 * 1024) + "\nPreview truncated.";
        }
        catch (Exception ex) when (ex is ToolLaunchException or ArgumentException or IOException or UnauthorizedAccessException)
        {
            return "Preview could not resolve the invocation: " + ex.Message;
        }
    }
}
