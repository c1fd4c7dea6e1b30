/*
 * Code-behind for the compose page. The constructor resolves the compose view model, prepares a
 * reply, reply-all or forward from the action string, and binds a saved account. Toolbar and AI
 * handlers mostly forward to view model commands. The To field gets contact autocomplete: each
 * edit searches the text after the last comma or semicolon and shows a popup, arrow keys move
 * through it, and Enter, Tab or a click replaces that token. The shared _isApplyingSuggestion flag
 * marks the code's own writes to recipient text so they do not start a new search.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeridianMail.Models;
using MeridianMail.Services.Email;
using MeridianMail.ViewModels;

namespace MeridianMail.Views;

/// <summary>Compose / reply / forward view.</summary>
public partial class ComposeView
{
    /// <summary>
    /// Raised around programmatic writes to a recipient box so To_TextChanged ignores the change
    /// event they raise, instead of searching again and reopening the popup.
    /// </summary>
    private bool _isApplyingSuggestion;

    /// <summary>Gets the compose view model.</summary>
    public ComposeViewModel ViewModel { get; private set; } = null!;

    public ComposeView(string? action = null, EmailMessage? email = null)
    {
        InitializeComponent();

        // In the designer this returns before the service lookup, leaving ViewModel null, which is
        // what the handlers' null checks guard against.
        if (Helpers.DesignMode.IsActive) return;

        ViewModel = App.GetService<ComposeViewModel>();
        DataContext = ViewModel;

        if (action != null && email != null)
        {
            // Action strings match exactly; any other value, such as "Reply", leaves the view
            // model unprepared without an error.
            switch (action)
            {
                case "reply": ViewModel.PrepareReply(email); break;
                case "replyall": ViewModel.PrepareReply(email, true); break;
                case "forward": ViewModel.PrepareForward(email); break;
            }
        }

        // Auto-bind account from setup
        var setupVm = App.GetService<AccountSetupViewModel>();
        // Runs after reply or forward preparation and replaces Account only when a saved account
        // is found.
        var account = setupVm.TryLoadSavedAccount();
        if (account != null) ViewModel.Account = account;
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        if (NavigationService.CanGoBack) NavigationService.GoBack();
    }

    private void ToggleCcBcc_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        ViewModel.ShowCcBcc = !ViewModel.ShowCcBcc;
        CcBccToggleText.Text = ViewModel.ShowCcBcc ? "Hide Cc Bcc" : "Cc Bcc";
    }

    private void To_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (ViewModel is null || sender is not TextBox textBox || _isApplyingSuggestion)
            return;

        var query = GetCurrentRecipientToken(textBox.Text);

        if (string.IsNullOrWhiteSpace(query))
        {
            // A blank token, e.g. right after typing a separator, runs the search with an empty
            // string and hides the popup.
            ViewModel.SearchContactsCommand.Execute(string.Empty);
            ContactSuggestionsPopup.IsOpen = false;
            return;
        }

        ViewModel.SearchContactsCommand.Execute(query);

        if (ViewModel.ContactSuggestions.Count > 0)
        {
            // Preselecting the first match lets Enter or Tab accept it without first pressing an
            // arrow key.
            ContactSuggestionsList.SelectedIndex = 0;
            ContactSuggestionsPopup.IsOpen = true;
        }
        else
        {
            ContactSuggestionsPopup.IsOpen = false;
        }
    }

    private void RecipientInput_Pasting(object sender, DataObjectPastingEventArgs e)
    {
        if (sender is not TextBox textBox)
            return;

        if (!e.SourceDataObject.GetDataPresent(DataFormats.UnicodeText))
            return;

        var pastedText = e.SourceDataObject.GetData(DataFormats.UnicodeText) as string;
        if (pastedText is null || string.IsNullOrWhiteSpace(pastedText))
            return;

        // Builds the text the box would hold after a normal paste, with the selection replaced, so
        // the whole field is normalized rather than only the clipboard text.
        var currentText = textBox.Text ?? string.Empty;
        var selectionStart = textBox.SelectionStart;
        var selectionLength = textBox.SelectionLength;
        var updatedText = currentText
            .Remove(selectionStart, selectionLength)
            .Insert(selectionStart, pastedText);

        var normalized = EmailAddressParser.NormalizeMailboxAddressesForCompose(updatedText);
        // When normalization yields nothing, the paste is not cancelled and the default paste goes
        // ahead.
        if (string.IsNullOrWhiteSpace(normalized))
            return;

        // The default paste is cancelled because the normalized text is written directly, with the
        // flag raised so no search runs for that write.
        e.CancelCommand();
        _isApplyingSuggestion = true;
        textBox.Text = normalized;
        textBox.CaretIndex = textBox.Text.Length;
        _isApplyingSuggestion = false;

        // Only the To box drives the suggestion popup, so only it has the popup closed and the
        // suggestions cleared after a paste.
        if (textBox == ToInput)
        {
            ContactSuggestionsPopup.IsOpen = false;
            ViewModel?.SearchContactsCommand.Execute(string.Empty);
        }
    }

    private void AttachFile_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;
        var dialog = new OpenFileDialog { Multiselect = true, Filter = "All files (*.*)|*.*" };
        if (dialog.ShowDialog() == true)
        {
            // Each selected path runs AddAttachmentCommand once; cancelling the dialog adds
            // nothing.
            foreach (var file in dialog.FileNames)
                ViewModel.AddAttachmentCommand.Execute(file);
        }
    }

    private void ScheduleSend_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        // Simple schedule: +1 hour from now
        var result = MessageBox.Show("Schedule this email to send in 1 hour?", "Schedule Send", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result == MessageBoxResult.Yes)
        {
            // The time is set before the command runs, one hour after the current local time, so
            // the command sees the new value.
            ViewModel.ScheduledTime = DateTimeOffset.Now.AddHours(1);
            ViewModel.ScheduleSendCommand.Execute(null);
        }
    }

    private void ToggleAiTools_Click(object sender, RoutedEventArgs e)
    {
        SetAiToolsPanelVisibility(AiToolsPanel.Visibility != Visibility.Visible);
    }

    private void DraftMail_Click(object sender, RoutedEventArgs e)
    {
        if (ViewModel is null) return;

        // Drafting takes two clicks: the first only opens the panel, and a later click with a
        // non-blank prompt starts generation.
        if (AiToolsPanel.Visibility != Visibility.Visible)
        {
            SetAiToolsPanelVisibility(true);
            ViewModel.StatusMessage = "Tell AI what to draft, then press Draft a Mail again";
            return;
        }

        if (string.IsNullOrWhiteSpace(ViewModel.AiPrompt))
        {
            AiPromptInput.Focus();
            ViewModel.StatusMessage = "Add a short draft prompt first";
            return;
        }

        if (ViewModel.AiGenerateDraftCommand.CanExecute(null))
            ViewModel.AiGenerateDraftCommand.Execute(null);
    }

    private void SetAiToolsPanelVisibility(bool isOpening)
    {
        AiToolsPanel.Visibility = isOpening ? Visibility.Visible : Visibility.Collapsed;

        if (isOpening)
        {
            AiPromptInput.Focus();
            // A zero-length selection at the end of the text puts the caret after any existing
            // prompt.
            AiPromptInput.Select(AiPromptInput.Text.Length, 0);
        }
    }

    private void MeetingTemplate_Click(object sender, RoutedEventArgs e)
    {
        ApplyTemplateShortcut("Meeting Request", "the meeting purpose");
    }

    private void IntroTemplate_Click(object sender, RoutedEventArgs e)
    {
        ApplyTemplateShortcut("Introduction", "the introduction context");
    }

    private void ApplyTemplateShortcut(string template, string fallbackPrompt)
    {
        if (ViewModel is null)
            return;

        ViewModel.SelectedTemplate = template;

        // The fallback prompt only fills an empty prompt, so the user's own wording is kept.
        if (string.IsNullOrWhiteSpace(ViewModel.AiPrompt))
            ViewModel.AiPrompt = fallbackPrompt;

        if (ViewModel.ApplyAdaptiveTemplateCommand.CanExecute(null))
            ViewModel.ApplyAdaptiveTemplateCommand.Execute(null);
    }

    private void ToInput_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys are intercepted only while the popup is open with suggestions, so otherwise Enter,
        // Tab and the arrow keys act normally in the box.
        if (!ContactSuggestionsPopup.IsOpen || ViewModel is null || ViewModel.ContactSuggestions.Count == 0)
            return;

        if (e.Key == Key.Down)
        {
            var nextIndex = ContactSuggestionsList.SelectedIndex + 1;
            // Wraps around: with 3 suggestions, Down from index 2 goes to 0, and from -1 (no
            // selection) to 0.
            if (nextIndex >= ViewModel.ContactSuggestions.Count)
                nextIndex = 0;
            ContactSuggestionsList.SelectedIndex = nextIndex;
            ContactSuggestionsList.ScrollIntoView(ContactSuggestionsList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Up)
        {
            var previousIndex = ContactSuggestionsList.SelectedIndex - 1;
            // Wraps the other way: Up from 0, or from -1, goes to Count - 1.
            if (previousIndex < 0)
                previousIndex = ViewModel.ContactSuggestions.Count - 1;
            ContactSuggestionsList.SelectedIndex = previousIndex;
            ContactSuggestionsList.ScrollIntoView(ContactSuggestionsList.SelectedItem);
            e.Handled = true;
            return;
        }

        if (e.Key is Key.Enter or Key.Tab)
        {
            // Falls back to the first suggestion when the list has no selected Contact.
            var selected = (ContactSuggestionsList.SelectedItem as Contact) ?? ViewModel.ContactSuggestions.FirstOrDefault();
            if (selected is null)
                return;

            ApplyContactSuggestion(selected);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            ContactSuggestionsPopup.IsOpen = false;
            e.Handled = true;
        }
    }

    private void ContactSuggestionsList_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key is Key.Enter or Key.Tab)
        {
            if (ContactSuggestionsList.SelectedItem is not Contact selected)
                return;

            ApplyContactSuggestion(selected);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Escape)
        {
            ContactSuggestionsPopup.IsOpen = false;
            ToInput.Focus();
            e.Handled = true;
        }
    }

    private void ContactSuggestionsList_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (ContactSuggestionsList.SelectedItem is Contact selected)
            ApplyContactSuggestion(selected);
    }

    private void ApplyContactSuggestion(Contact contact)
    {
        var raw = ToInput.Text ?? string.Empty;
        var splitIndex = Math.Max(raw.LastIndexOf(','), raw.LastIndexOf(';'));
        var prefix = splitIndex >= 0 ? raw[..(splitIndex + 1)] : string.Empty;
        if (!string.IsNullOrEmpty(prefix) && !char.IsWhiteSpace(prefix[^1]))
            prefix += " ";

        // A contact with a blank name is inserted as the bare address.
        var replacement = string.IsNullOrWhiteSpace(contact.Name)
            ? contact.Email
            : $"{contact.Name} <{contact.Email}>";

        _isApplyingSuggestion = true;
        ToInput.Text = EmailAddressParser.NormalizeMailboxAddressesForCompose(prefix + replacement);
        ToInput.CaretIndex = ToInput.Text.Length;
        _isApplyingSuggestion = false;

        ContactSuggestionsPopup.IsOpen = false;
        ViewModel!.SearchContactsCommand.Execute(string.Empty);
        ToInput.Focus();
    }

    /// <summary>
    /// Uses the same last-separator rule as ApplyContactSuggestion, so the searched token is the
    /// one later replaced. Returns empty for null or blank input, the whole trimmed text when there
    /// is no separator, and otherwise the trimmed text after the last ',' or ';'.
    /// </summary>
    private static string GetCurrentRecipientToken(string? rawTo)
    {
        if (string.IsNullOrWhiteSpace(rawTo))
            return string.Empty;

        var splitIndex = Math.Max(rawTo.LastIndexOf(','), rawTo.LastIndexOf(';'));
        if (splitIndex < 0)
            return rawTo.Trim();

        return rawTo[(splitIndex + 1)..].Trim();
    }
}
