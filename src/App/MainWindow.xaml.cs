/*
 * Runs the chat window. It restores a conversation kept under a persisted ID, sends each question
 * (with any captured screenshot) to the language-model service, streams the reply into an animated
 * placeholder, and saves both sides through the conversation repository. Before a send, a stored
 * trial license is charged one question, and an exhausted trial stops the send behind the paywall
 * dialog. Message view models live in one observable collection bound to the list. Their rich text
 * is not bound, so after layout each item's RichTextBox is found in the visual tree and filled
 * from a small markdown subset.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Apricot.Core.Models;
using Apricot.Core.Services;
using Apricot.Data.Repositories;

namespace Apricot.App
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Bound as the list's ItemsSource, so every Add or Remove here shows up in the chat view
        /// straight away.
        /// </summary>
        private readonly ObservableCollection<ChatMessageViewModel> _messages;
        private readonly LLMService _llmService;
        private readonly ConversationRepository _conversationRepo;
        /// <summary>
        /// Read from or written to a file under the roaming application-data folder, so the same
        /// history is reused on every launch.
        /// </summary>
        private string _currentConversationId;
        /// <summary>
        /// Image bytes held from a capture until the next send. They are cleared only after the
        /// reply call returns, so if that call throws they stay pending and go with the next
        /// question.
        /// </summary>
        private byte[]? _pendingScreenshot;

        // Analyzing animation state
        private DispatcherTimer? _analyzingTimer;
        /// <summary>
        /// Shared by the timer tick and the streaming callback. The tick only rewrites the
        /// placeholder while this message is set and still flagged as analyzing.
        /// </summary>
        private int _analyzingDotCount = 0;
        private ChatMessageViewModel? _analyzingMessage = null;

        public MainWindow()
        {
            // Must run first, because the next line reads the named list control that it creates.
            InitializeComponent();

            _messages = new ObservableCollection<ChatMessageViewModel>();
            ChatMessages.ItemsSource = _messages;

            _llmService = new LLMService();
            _conversationRepo = new ConversationRepository();

            // Get or create persistent conversation ID
            _currentConversationId = GetOrCreateConversationId();

            // Load saved chat history
            LoadChatHistory();

            // Welcome message
            if (_messages.Count == 0)
            {
                // Shown only when no stored history came back. It is not written to the
                // repository, so it is never reloaded as history.
                AddMessage("Apricot", "👋 Hi! I'm here to help with your tech problems. What's going on?", true);
            }

            // Auto-scroll to bottom
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                // Queued at Loaded priority so the scroll runs after the restored items have been
                // laid out; scrolling right away would measure an empty list.
                ChatScrollViewer.ScrollToEnd();
            });
        }

        private string GetOrCreateConversationId()
        {
            // On the first run the folder is created and a new GUID is saved. On later runs the
            // trimmed file text is returned as it is, whatever it holds.
            var appDataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var apricotPath = Path.Combine(appDataPath, "Apricot");
            var conversationIdPath = Path.Combine(apricotPath, "conversation.id");

            // If file exists, read it
            if (File.Exists(conversationIdPath))
            {
                return File.ReadAllText(conversationIdPath).Trim();
            }

            // Otherwise create new ID and save it
            var newId = Guid.NewGuid().ToString();
            Directory.CreateDirectory(apricotPath);
            File.WriteAllText(conversationIdPath, newId);
            return newId;
        }

        private void LoadChatHistory()
        {
            try
            {
                // Asks the repository for this conversation's history with a count of 50.
                var history = _conversationRepo.GetConversationHistory(_currentConversationId, 50);
                foreach (var msg in history)
                {
                    // Only the role "assistant" is shown as the assistant; any other stored role
                    // is shown as the user.
                    bool isAI = msg.Role == "assistant";
                    AddMessage(isAI ? "Apricot" : "You", msg.Content, isAI);
                }
            }
            catch
            {
                // Silently fail if history can't be loaded
            }
        }

        /// <summary>
        /// This is an async void event handler, so SendMessage catches its own errors instead of
        /// letting them escape here.
        /// </summary>
        private async void SendButton_Click(object sender, RoutedEventArgs e)
        {
            await SendMessage();
        }

        private async void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Plain Enter sends. Shift+Enter is not handled, so the key passes through to the text
            // box.
            if (e.Key == Key.Enter && !Keyboard.Modifiers.HasFlag(ModifierKeys.Shift))
            {
                // Marked handled before the await, so the Enter key is not also processed by the
                // text box.
                e.Handled = true;
                await SendMessage();
            }
        }

        private async Task SendMessage()
        {
            var userMessage = InputTextBox.Text.Trim();
            if (string.IsNullOrEmpty(userMessage) && _pendingScreenshot == null)
                return;

            // A screenshot with no text still sends, using a default prompt in place of the
            // missing question.
            if (string.IsNullOrEmpty(userMessage) && _pendingScreenshot != null)
                userMessage = "What do you see in this screenshot?";

            // Check trial / subscription before sending
            var license = LicenseService.GetStoredLicense();
            // The check runs only for a stored trial license. With no stored license, or a
            // non-trial one, the question is sent unchecked.
            if (license != null && license.IsTrial)
            {
                var result = await LicenseService.UseTrialQuestionAsync(license.LicenseKey!);
                if (!result.Allowed)
                {
                    // On a refused question the local count is forced to zero and the method
                    // returns before anything is shown or saved. The typed text stays in the input
                    // box.
                    license.QuestionsRemaining = 0;
                    LicenseService.StoreLicense(license);
                    AddMessage("Apricot", "🍑 You've used all your free questions! Subscribe for $19/month to keep going — unlimited questions, cancel anytime.", true);
                    ChatScrollViewer.ScrollToEnd();
                    var paywall = new PaywallWindow();
                    paywall.ShowDialog();
                    if (paywall.Result == PaywallWindow.PaywallResult.EnteredLicenseKey)
                    {
                        var licenseWindow = new LicenseWindow();
                        licenseWindow.ShowDialog();
                    }
                    return;
                }
                license.QuestionsRemaining = result.QuestionsRemaining;
                LicenseService.StoreLicense(license);
                // Builds the window title with the right plural, for example "1 free question
                // left" or "3 free questions left".
                Title = $"Apricot AI — {result.QuestionsRemaining} free question{(result.QuestionsRemaining != 1 ? "s" : "")} left";
            }

            // Display user message
            var displayMessage = userMessage;
            // The camera mark is added to the displayed copy only; the saved and sent text is
            // userMessage without it.
            if (_pendingScreenshot != null)
                displayMessage += " 📸";

            // The user message is added and saved before the request, so it stays in history even
            // if the reply fails.
            var userModel = AddMessage("You", displayMessage, false);
            InputTextBox.Clear();

            // Save to database
            _conversationRepo.AddMessage(_currentConversationId, "user", userMessage);

            // Scroll to show user message
            ScrollToMessage(userModel);

            // Typing indicator with animated dots
            var typingMessage = AddMessage("Apricot", "Analyzing your computer.", true);
            // Turns on the placeholder's analyzing visibility, and lets the tick below rewrite its
            // text.
            typingMessage.IsAnalyzing = true;
            _analyzingMessage = typingMessage;
            _analyzingDotCount = 1;

            // Start dot animation; a reply still pending has its timer stopped first, so only
            // one timer drives the shared dot count.
            _analyzingTimer?.Stop();
            // The tick cycles the dot count through 1, 2, 3 with (n % 3) + 1. From 3 it gives 0 +
            // 1 = 1, and from 1 it gives 2.
            _analyzingTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _analyzingTimer.Tick += (s, e) =>
            {
                _analyzingDotCount = (_analyzingDotCount % 3) + 1;
                var dots = new string('.', _analyzingDotCount);
                if (_analyzingMessage != null && _analyzingMessage.IsAnalyzing)
                {
                    _analyzingMessage.Message = $"Analyzing your computer{dots}";
                }
            };
            _analyzingTimer.Start();

            ChatMessageViewModel? streamingMessage = null;
            // Collects every token. Throttled tokens are not lost, because the next update shows
            // the whole buffer so far.
            var streamBuffer = new System.Text.StringBuilder();

            try
            {
                // Throttle UI updates to once every 50ms to keep things smooth
                var lastUiUpdate = DateTime.MinValue;

                var response = await _llmService.GetResponseAsync(
                    userMessage,
                    _currentConversationId,
                    _pendingScreenshot,
                    onToken: token =>
                    {
                        // The callback only appends and decides whether to post. All UI work goes
                        // through Dispatcher.BeginInvoke.
                        streamBuffer.Append(token);

                        // Skip update if less than 50ms since last one
                        var now = DateTime.UtcNow;
                        // No throttling happens until the streaming message exists, so early
                        // tokens each post an update. After that, a token arriving within 50 ms of
                        // the last post is kept only in the buffer.
                        if (streamingMessage != null && (now - lastUiUpdate).TotalMilliseconds < 50)
                            return;

                        lastUiUpdate = now;

                        // Snapshot buffer content for thread safety
                        var snapshot = streamBuffer.ToString();

                        Dispatcher.BeginInvoke(() =>
                        {
                            // The first update to run swaps the analyzing placeholder for an empty
                            // assistant message that later updates fill in.
                            if (streamingMessage == null)
                            {
                                _analyzingTimer?.Stop();
                                _analyzingTimer = null;
                                _analyzingMessage = null;
                                typingMessage.IsAnalyzing = false;
                                _messages.Remove(typingMessage);
                                streamingMessage = AddMessage("Apricot", "", true);
                                ScrollToMessage(streamingMessage);
                            }

                            streamingMessage.Message = snapshot;

                            // The RichTextBox document is not bound to Message, so the item's
                            // container is looked up and its text box filled directly. A container
                            // that is not generated yet returns null and that update is skipped.
                            var container = ChatMessages.ItemContainerGenerator.ContainerFromItem(streamingMessage)
                                as ContentPresenter;
                            if (container != null)
                            {
                                container.ApplyTemplate();
                                var rtb = FindVisualChild<RichTextBox>(container);
                                if (rtb != null)
                                    PopulateRichTextBox(rtb, snapshot);
                            }

                            ChatScrollViewer.ScrollToEnd();
                        });
                    });

                // Clear screenshot after sending
                _pendingScreenshot = null;

                // If nothing was streamed (non-streaming response), set it now
                if (streamingMessage == null)
                {
                    // Handles a reply that produced no token updates by swapping the placeholder
                    // for the complete message at once.
                    _analyzingTimer?.Stop();
                    _analyzingTimer = null;
                    _analyzingMessage = null;
                    _messages.Remove(typingMessage);
                    streamingMessage = AddMessage("Apricot", response.Message, true);
                }
                else
                {
                    // Set final complete message
                    streamingMessage.Message = response.Message;
                }

                var aiMessage = streamingMessage;

                // Fills the rich text again from the final response after layout, since throttling
                // may have left the last tokens unshown.
                Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                {
                    var container = ChatMessages.ItemContainerGenerator.ContainerFromItem(aiMessage) as ContentPresenter;
                    if (container != null)
                    {
                        container.ApplyTemplate();
                        var rtb = FindVisualChild<RichTextBox>(container);
                        if (rtb != null)
                            PopulateRichTextBox(rtb, response.Message);
                    }
                });

                ScrollToMessage(aiMessage);

                // Show steps if enabled AND if they exist
                if (ConfigService.GetShowSteps() && response.Steps != null && response.Steps.Count > 0)
                {
                    // Steps are attached only when the settings flag is on and the response has at
                    // least one step.
                    aiMessage.Steps = new ObservableCollection<string>(response.Steps);
                }

                // Save to database
                _conversationRepo.AddMessage(_currentConversationId, "assistant", response.Message);
            }
            catch (Exception ex)
            {
                // Stops the dot animation and removes whichever message, placeholder or partial
                // stream, is currently showing before the error text. The error text is not saved
                // to the repository.
                _analyzingTimer?.Stop();
                _analyzingTimer = null;
                _analyzingMessage = null;

                // Remove the "..." message
                if (streamingMessage != null)
                    _messages.Remove(streamingMessage);
                else
                    _messages.Remove(typingMessage);

                AddMessage("Apricot", "❌ Sorry, I encountered an error: " + ex.Message, true);
            }
        }

        private ChatMessageViewModel AddMessage(string sender, string message, bool isAI)
        {
            // The assistant's messages get a tinted background and left alignment; the user's get
            // white and right alignment.
            var viewModel = new ChatMessageViewModel
            {
                Sender = sender,
                Message = message,
                Background = isAI ? "#E8F4F8" : "#FFFFFF",
                Alignment = isAI ? HorizontalAlignment.Left : HorizontalAlignment.Right,
                Steps = new ObservableCollection<string>()
            };

            _messages.Add(viewModel);

            // Try to populate the RichTextBox after the container is generated
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                var container = ChatMessages.ItemContainerGenerator.ContainerFromItem(viewModel) as ContentPresenter;
                if (container != null)
                {
                    container.ApplyTemplate();
                    var rtb = FindVisualChild<RichTextBox>(container);
                    if (rtb != null)
                        PopulateRichTextBox(rtb, message);
                }
            });

            return viewModel;
        }

        private void ScrollToMessage(ChatMessageViewModel msg)
        {
            // Runs at Loaded priority so the container exists and has a position; a missing
            // container is skipped.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
            {
                var container = ChatMessages.ItemContainerGenerator.ContainerFromItem(msg) as FrameworkElement;
                container?.BringIntoView();
            });
        }

        /// <summary>
        /// Depth-first, pre-order search that returns the first descendant of type T, or null when
        /// none exists.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = System.Windows.Media.VisualTreeHelper.GetChild(parent, i);
                if (child is T result)
                    return result;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                    return descendant;
            }
            return null;
        }

        private void PopulateRichTextBox(RichTextBox rtb, string message)
        {
            var doc = new FlowDocument();
            doc.PagePadding = new Thickness(0);

            // Splitting on '\n' and then using TrimEnd also removes a trailing '\r', so CRLF text
            // renders the same as LF text.
            var lines = message.Split('\n');
            foreach (var line in lines)
            {
                var trimmed = line.TrimEnd();
                var para = new System.Windows.Documents.Paragraph();
                para.FontSize = 13.5;
                para.Foreground = System.Windows.Media.Brushes.Black;

                // A blank line becomes an empty paragraph with small margins, which gives a
                // visible gap between blocks.
                if (string.IsNullOrWhiteSpace(trimmed))
                {
                    para.Margin = new Thickness(0, 2, 0, 2);
                    doc.Blocks.Add(para);
                    continue;
                }

                // Either header form is drawn as the same bold orange "STEPS:".
                if (trimmed.Trim() == "STEPS:" || trimmed.Trim() == "━━ STEPS: ━━")
                {
                    para.Margin = new Thickness(0, 10, 0, 4);
                    var r = new System.Windows.Documents.Run("STEPS:");
                    r.FontWeight = FontWeights.Bold;
                    r.FontSize = 15;
                    r.Foreground = new SolidColorBrush(Color.FromRgb(0xFF, 0x99, 0x00));
                    para.Inlines.Add(r);
                    doc.Blocks.Add(para);
                    continue;
                }

                // Matches numbered lines with an optional leading "▸". For "▸ 2. Restart the
                // router", group 1 is "2. " and group 2 is "Restart the router", and the marker is
                // dropped.
                var stepMatch = System.Text.RegularExpressions.Regex.Match(trimmed, @"^▸?\s*(\d+\.\s*)(.*)$",
                    System.Text.RegularExpressions.RegexOptions.Singleline);
                if (stepMatch.Success)
                {
                    para.Margin = new Thickness(0, 6, 0, 0);
                    var num = new System.Windows.Documents.Run(stepMatch.Groups[1].Value);
                    num.FontWeight = FontWeights.Bold;
                    num.FontSize = 14;
                    para.Inlines.Add(num);
                    ParseMarkdownInlines(para, stepMatch.Groups[2].Value);
                    doc.Blocks.Add(para);
                    continue;
                }

                // Regular line — parse markdown
                para.Margin = new Thickness(0, 1, 0, 1);
                ParseMarkdownInlines(para, trimmed);
                doc.Blocks.Add(para);
            }

            rtb.Document = doc;
        }

        private void ParseMarkdownInlines(System.Windows.Documents.Paragraph para, string text)
        {
            // Bold is tried first in the alternation, so "**x**" is not read as italic. Text that
            // has no closing marker stays literal.
            var pattern = @"(\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`)";
            var matches = System.Text.RegularExpressions.Regex.Matches(text, pattern);

            int lastEnd = 0;
            foreach (System.Text.RegularExpressions.Match m in matches)
            {
                // Text between matches is added as plain runs. For "Press `Ctrl` and **Enter**"
                // the runs are "Press ", code "Ctrl", " and ", and bold "Enter".
                if (m.Index > lastEnd)
                {
                    var plain = new System.Windows.Documents.Run(text.Substring(lastEnd, m.Index - lastEnd));
                    para.Inlines.Add(plain);
                }
                if (m.Value.StartsWith("**"))
                {
                    var bold = new System.Windows.Documents.Run(m.Groups[2].Value);
                    bold.FontWeight = FontWeights.Bold;
                    para.Inlines.Add(bold);
                }
                else if (m.Value.StartsWith("*"))
                {
                    var italic = new System.Windows.Documents.Run(m.Groups[3].Value);
                    italic.FontStyle = FontStyles.Italic;
                    para.Inlines.Add(italic);
                }
                else
                {
                    var code = new System.Windows.Documents.Run(m.Groups[4].Value);
                    code.FontFamily = new FontFamily("Consolas");
                    code.Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));
                    para.Inlines.Add(code);
                }
                lastEnd = m.Index + m.Length;
            }

            if (lastEnd < text.Length)
            {
                para.Inlines.Add(new System.Windows.Documents.Run(text.Substring(lastEnd)));
            }
        }

        private void StepCheckBox_Loaded(object sender, RoutedEventArgs e)
        {
            // Takes the step text from the checkbox Tag. A missing or empty Tag leaves the
            // checkbox content unchanged.
            if (sender is not CheckBox cb) return;
            var text = cb.Tag as string;
            if (string.IsNullOrEmpty(text)) return;

            // Uses the same inline pattern as ParseMarkdownInlines, but builds a wrapping
            // TextBlock capped at 350 wide that replaces the checkbox content.
            var block = new TextBlock { TextWrapping = TextWrapping.Wrap, MaxWidth = 350 };
            var lastEnd = 0;
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(text, @"(\*\*(.+?)\*\*|\*(.+?)\*|`(.+?)`)"))
            {
                if (m.Index > lastEnd)
                    block.Inlines.Add(new System.Windows.Documents.Run(text.Substring(lastEnd, m.Index - lastEnd)));

                if (m.Value.StartsWith("**"))
                {
                    var bold = new System.Windows.Documents.Run(m.Groups[2].Value);
                    bold.FontWeight = FontWeights.Bold;
                    block.Inlines.Add(bold);
                }
                else if (m.Value.StartsWith("*"))
                {
                    var italic = new System.Windows.Documents.Run(m.Groups[3].Value);
                    italic.FontStyle = FontStyles.Italic;
                    block.Inlines.Add(italic);
                }
                else
                {
                    var code = new System.Windows.Documents.Run(m.Groups[4].Value);
                    code.FontFamily = new FontFamily("Consolas");
                    code.Background = new SolidColorBrush(Color.FromRgb(0xF0, 0xF0, 0xF0));
                    block.Inlines.Add(code);
                }
                lastEnd = m.Index + m.Length;
            }

            if (lastEnd < text.Length)
                block.Inlines.Add(new System.Windows.Documents.Run(text.Substring(lastEnd)));

            cb.Content = block;
        }

        private async void ScreenshotButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Hide the window
                Hide();
                // Waits so the hidden window is not part of the capture.
                await Task.Delay(300); // Give time for window to hide

                // Capture screenshot
                _pendingScreenshot = ScreenshotService.CaptureScreenAsBytes();

                // Show window again
                Show();
                Activate();

                // Add a message to the input
                InputTextBox.Text = "I took a screenshot. ";
                InputTextBox.Focus();
                // Puts the caret after the prefilled text so the user can keep typing.
                InputTextBox.CaretIndex = InputTextBox.Text.Length;

                // This notice is shown but not saved to the repository.
                AddMessage("Apricot", "📸 Screenshot captured! You can describe what you're seeing or just hit Send.", true);
            }
            catch (Exception ex)
            {
                // Shows the window again, because the failure may happen while it is hidden. Any
                // earlier pending screenshot is kept.
                Show(); // Make sure window shows again
                MessageBox.Show($"Failed to capture screenshot: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void SettingsButton_Click(object sender, RoutedEventArgs e)
        {
            // Owned by this window and shown modally, so the chat is blocked until settings close.
            var settingsWindow = new SettingsWindow
            {
                Owner = this
            };
            settingsWindow.ShowDialog();
        }
    }

    // ViewModel for chat messages
    public class ChatMessageViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        private void Notify(string name) =>
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Sender, Background and Alignment raise no change notices, so they take effect only when
        /// set at creation, before binding.
        /// </summary>
        public string Sender { get; set; } = "";

        private string _message = "";
        public string Message
        {
            get => _message;
            // Raises a change notice so the bound text follows each streaming update.
            set { _message = value; Notify(nameof(Message)); }
        }

        public string Background { get; set; } = "";
        public HorizontalAlignment Alignment { get; set; }

        private ObservableCollection<string> _steps = new ObservableCollection<string>();
        public ObservableCollection<string> Steps
        {
            get => _steps;
            set { _steps = value; Notify(nameof(Steps)); }
        }

        private bool _isAnalyzing = false;
        public bool IsAnalyzing
        {
            get => _isAnalyzing;
            set
            {
                _isAnalyzing = value;
                Notify(nameof(IsAnalyzing));
                // Raises notices for both derived properties as well, because they have no setters
                // of their own to do it.
                Notify(nameof(IsAnalyzingVisibility));
                Notify(nameof(IsNotAnalyzingVisibility));
            }
        }

        public Visibility IsAnalyzingVisibility =>
            _isAnalyzing ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// Always the opposite of IsAnalyzingVisibility, so exactly one of the two bound parts is
        /// visible.
        /// </summary>
        public Visibility IsNotAnalyzingVisibility =>
            _isAnalyzing ? Visibility.Collapsed : Visibility.Visible;
    }
}
