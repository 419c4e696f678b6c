using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using CommonLogic.Components;

namespace App.RemoteDisks
{
    public sealed partial class LinkPromptWindow : Window
    {
        public enum LinkAction
        {
            OpenLink = 0,
            CloseOnly = 1
        }

        public string Message = StringLookup.vrc(1400830724);
        public string Caption = StringLookup.vrc(1400670719);
        public string Details = StringLookup.vrc(1400830742);
        public string LinkUrl = string.Empty;
        private LinkAction action = LinkAction.CloseOnly;
        /// <summary>
        /// The constructor sets the texts once, but Message can still be changed afterwards, so the
        /// action is applied again in ContentRendered.
        /// </summary>
        public LinkPromptWindow(LinkAction linkAction = LinkAction.CloseOnly)
        {
            this.InitializeComponent();
            this.ApplyAction(linkAction);
        }

        private void ApplyAction(LinkAction linkAction)
        {
            this.action = linkAction;
            switch (linkAction){
                case LinkAction.OpenLink:
                    this.CancelButton.Content = Translator.GetTrad(StringLookup.vrc(1400709099));
                    this.OpenButton.Content = Translator.GetTrad(StringLookup.vrc(1400830755));
                    this.MessageText.Text = Message;
                    this.PromptWindow.Title = StringLookup.vrc(1400830769);
                    break;
                case LinkAction.CloseOnly:
                    break;
            }
        }
        private void PromptWindow_ContentRendered(object sender, EventArgs e)
        {
            // Runs after the caller has had the chance to set Message, so it is copied into the
            // view here.
            ApplyAction(this.action);
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
        private void OpenButton_Click(object sender, RoutedEventArgs e)
        {
            switch (this.action)
            {
                case LinkAction.OpenLink:
                    // Starts LinkUrl with the shell; it stays empty unless the caller sets it
                    // before clicking.
                    Process.Start(LinkUrl);
                    break;
                case LinkAction.CloseOnly:
                    break;
            }
            // The window always closes, whatever the action.
            Close();
        }
    }
}
