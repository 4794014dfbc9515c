using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

/// <summary>
/// Ask AI on a source that already has open conversations: add this scope to one of them, or start
/// a new conversation (SelectedConversation null).
/// </summary>
internal sealed class AiConversationChoiceWindow : Window
{
    internal AiChatWindow? SelectedConversation { get; private set; }

    internal AiConversationChoiceWindow(string sourceLabel, string scopeName, string moduleId, IReadOnlyList<AiChatWindow> conversations)
    {
        Title = "Ask AI · " + scopeName;
        Width = 480;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var content = new StackPanel { Margin = new Thickness(20) };
        content.Children.Add(new TextBlock { Text = $"{sourceLabel} already has an open conversation. Add this {scopeName} capture to it, or start a new one.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 12) });
        foreach (var conversation in conversations)
        {
            var add = new Button
            {
                Content = "Add to: " + (string.IsNullOrWhiteSpace(conversation.ConversationDescription) ? conversation.Title : conversation.ConversationDescription),
                HorizontalContentAlignment = HorizontalAlignment.Left,
                Margin = new Thickness(0, 0, 0, 6),
                IsEnabled = conversation.CanAppendCapture,
                ToolTip = conversation.CanAppendCapture ? $"Attach the {moduleId} capture to this conversation" : conversation.UnavailableCaptureReason
            };
            ToolTipService.SetShowOnDisabled(add, true);
            add.Click += (_, _) => { SelectedConversation = conversation; DialogResult = true; };
            content.Children.Add(add);
        }
        var start = new Button { Content = "New conversation", IsDefault = true, MinWidth = 120 };
        start.Click += (_, _) => { SelectedConversation = null; DialogResult = true; };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 10, 0, 0) };
        buttons.Children.Add(start);
        buttons.Children.Add(new Button { Content = "Cancel", IsCancel = true, MinWidth = 80, Margin = new Thickness(8, 0, 0, 0) });
        content.Children.Add(buttons);
        Content = content;
        DialogHelp.Install(this, nameof(AiConversationChoiceWindow));
    }
}
