/*
 * A user control whose Link, Note and Icon properties raise PropertyChanged on every set, and
 * which acts as its own DataContext so its XAML can bind to them. Clicks on its radio button go to
 * handlers added through AddLinkClicked, with the event's Source set to this control. The
 * constructor calls NetworkGuard.RequireVistaOrLater before building the visual tree, and
 * IsPlatformSupported answers the same check.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;
using System.Runtime.InteropServices;

namespace HyperVRestore
{
    /// <summary>
    /// Logique d'interaction pour LinkItemControl.xaml
    /// </summary>
    [ComVisible(false)]
    public sealed partial class LinkItemControl : UserControl, INotifyPropertyChanged
    {
        #region RoutedEvent

        /// <summary>
        /// Multicast delegate built by AddLinkClicked and RemoveLinkClicked; it is null when no
        /// handler is registered, which radioButton_Click checks before invoking.
        /// </summary>
        private RoutedEventHandler _localhandler;

        public void AddLinkClicked(RoutedEventHandler handler)
        {
            _localhandler = (RoutedEventHandler)System.Delegate.Combine(_localhandler, handler);
        }

        public void RemoveLinkClicked(RoutedEventHandler handler)
        {
            _localhandler = (RoutedEventHandler)System.Delegate.Remove(_localhandler, handler);
        }

        #endregion

        #region private var

        string _link;
        string _Note;
        ImageSource _icon;

        #endregion

        #region Public accessor

        public string Link
        {
            get { return _link; }
            set
            {
                _link = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Link"));
            }
        }

        public string Note
        {
            get { return _Note; }
            set
            {
                _Note = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Note"));
            }
        }

        public ImageSource Icon
        {
            get { return _icon;}
            set 
            {
                _icon = value;
                if (PropertyChanged != null)
                    PropertyChanged(this, new PropertyChangedEventArgs("Icon"));
            }
        }

        /// <summary>
        /// Reads and writes the radio button's IsChecked directly and raises no PropertyChanged,
        /// unlike the properties above.
        /// </summary>
        public Nullable<bool> IsCheck
        {
            get
            {
                return radioButton.IsChecked;
            }
            set
            {
                radioButton.IsChecked = value;
            }
        }

        private void radioButton_Click(object sender, RoutedEventArgs e)
        {
            // Handlers see this control as the Source, while sender is still the radio button that
            // was clicked.
            e.Source = this;
            if (_localhandler != null)
                _localhandler(sender, e);
        }


        RoutedUICommand command;
        public RoutedUICommand Command
        {
            get { return command; }
            set { command = value; }
        }

        #endregion

        #region constructor

        public LinkItemControl()
        {
            NetworkGuard.RequireVistaOrLater();
            // Setting DataContext to itself before InitializeComponent lets the XAML bindings
            // resolve against Link, Note and Icon.
            this.DataContext = this;
            InitializeComponent();
            radioButton.Click += radioButton_Click;
        }

        #endregion

        #region INotifyPropertyChanged Members

        public event PropertyChangedEventHandler PropertyChanged;

        #endregion
        
        public static bool IsPlatformSupported
        {
            get
            {
                return NetworkGuard.IsVistaOrLater();
            }
        }
    }
}
