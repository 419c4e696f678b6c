using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace App.Ui
{
    /// <summary>
    /// Lógica de interacción para LinkPromptWindow.xaml
    /// </summary>
    public sealed partial class LinkPromptWindow : Window
    {
        public string LinkMessage = StringLookup.yss(-883987448);
        public string AcceptText = StringLookup.yss(-884094534);
        public string AlternativeText = StringLookup.yss(-883987398);
        public string LinkUrl = "";

        public LinkPromptWindow(ExitAction action = ExitAction.None)
        {
            InitializeComponent();
            SetupAction(action);
        }

        private void SetupAction(ExitAction action)
        {
            exitAction = action;
            switch (action)
            {
                case ExitAction.OpenLink:
                    CloseButton.Content = CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884002206));
                    ActionButton.Content = CommonLogic.Components.Translator.GetTrad(StringLookup.yss(-884002283));
                    BodyText.Text = LinkMessage;
                    MainWindow.Title = StringLookup.yss(-883987409);
                    break;
                default:
                    break;
            }
        }

        private void ActionButton_Click(object sender, RoutedEventArgs e)
        {
            switch (exitAction)
            {
                case ExitAction.OpenLink:
                    System.Diagnostics.Process.Start(LinkUrl);
                    break;
                case ExitAction.None:
                    break;
                default:
                    break;
            }
            Close();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            SetupAction(exitAction);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private ExitAction exitAction = ExitAction.None;
    }
}
