/*
 * Builds a right-to-left chat panel with a scrolling list of message cards, a row of reply
 * buttons, and a question box with a send button. A question typed and sent, entered with Enter,
 * or picked from a suggestion button goes through Ask. Ask shows the question, passes it trimmed
 * to the engine together with the single session the control keeps, and then shows the reply text.
 * InitializeSurface must run before any question, because the engine and every child control are
 * created there.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RalveDor.AppClasses.AI;
using RalveDor.AppForms.WpfNative;
using RalveDor.AppForms.WpfNative.Reports;

namespace RalveDor.AppForms.AI
{
    /// <summary>
    /// The chat surface FrmAiChat hosts: the conversation, a question box and the reply's
    /// suggestions and screen links. Every answer comes from <see cref="AiChatEngine.Process"/>
    /// with the surface's own <see cref="AiChatSession"/>.
    /// </summary>
    public class AiChatWpfSurface : UserControl
    {
        /// <summary>
        /// The same readonly session object goes to every Process call, so whatever the engine
        /// stores in it carries from one question to the next.
        /// </summary>
        private readonly AiChatSession _session = new AiChatSession();
        private AiChatEngine _engine;
        private StackPanel _messages;
        private ScrollViewer _scroll;
        private WrapPanel _suggestions;
        private TextBox _txtQuestion;

        public AiChatWpfSurface()
        {
            FlowDirection = FlowDirection.RightToLeft;
            FontFamily = FormKit.UiFont();
            Background = FormKit.SoftBackgroundBrush();
        }

        public void InitializeSurface()
        {
            _engine = new AiChatEngine();
            var root = new DockPanel { Margin = new Thickness(12) };

            var input = new DockPanel { Margin = new Thickness(0, 8, 0, 0) };
            var btnSend = FormKit.PrimaryButton("إرسال", 100);
            btnSend.Click += (s, e) => Ask(_txtQuestion.Text);
            DockPanel.SetDock(btnSend, Dock.Left);
            input.Children.Add(btnSend);
            _txtQuestion = new TextBox { VerticalContentAlignment = VerticalAlignment.Center, MinHeight = 32 };
            _txtQuestion.KeyDown += (s, e) => { if (e.Key == Key.Enter) Ask(_txtQuestion.Text); };
            input.Children.Add(_txtQuestion);
            // The input row is docked to the bottom first, the suggestions above it, and the
            // scroll viewer is added last so it fills the remaining space.
            DockPanel.SetDock(input, Dock.Bottom);
            root.Children.Add(input);

            _suggestions = new WrapPanel();
            DockPanel.SetDock(_suggestions, Dock.Bottom);
            root.Children.Add(_suggestions);

            _messages = new StackPanel();
            _scroll = new ScrollViewer { Content = _messages, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
            root.Children.Add(_scroll);
            Content = root;
            _txtQuestion.Focus();
        }

        private void Ask(string question)
        {
            // Blank or whitespace-only text is ignored, and the box is not cleared.
            if (string.IsNullOrWhiteSpace(question)) return;
            _txtQuestion.Text = string.Empty;
            AddMessage(question.Trim(), true);
            AiChatReply reply = _engine.Process(question.Trim(), _session);
            // A null reply still adds an empty reply card.
            AddMessage(reply?.Text ?? string.Empty, false);
            // Old buttons are removed before the null check, so they never outlive the question
            // that produced them.
            _suggestions.Children.Clear();
            if (reply == null) return;
            if (reply.Suggestions != null)
            {
                foreach (string suggestion in reply.Suggestions)
                {
                    var button = FormKit.PrimaryButton(suggestion);
                    button.Margin = new Thickness(2);
                    // Each foreach iteration has its own suggestion variable, so each button
                    // re-asks its own text.
                    button.Click += (s, e) => Ask(suggestion);
                    _suggestions.Children.Add(button);
                }
            }
            if (reply.Actions != null)
            {
                foreach (AiChatNavAction action in reply.Actions)
                {
                    var button = FormKit.PrimaryButton(action.Title);
                    button.Margin = new Thickness(2);
                    // An action button opens the screen named by NavName through DrillDownService,
                    // passing the action's permission key and title, with null as the second
                    // argument.
                    button.Click += (s, e) => DrillDownService.Open(new NavScreenDrill(action.NavName, action.PermissionKey, action.Title), null);
                    _suggestions.Children.Add(button);
                }
            }
        }

        private void AddMessage(string text, bool fromUser)
        {
            var block = new TextBlock
            {
                Text = text,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(fromUser ? 80 : 0, 4, fromUser ? 0 : 80, 4),
                Foreground = fromUser ? FormKit.PrimaryBrush() : FormKit.TextBrush()
            };
            _messages.Children.Add(FormKit.Card(new Thickness(10), 8, block));
            // The view scrolls after each card is added, so the newest message stays visible.
            _scroll.ScrollToEnd();
        }
    }
}
