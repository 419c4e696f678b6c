using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.ComponentModel;

namespace App.RemoteDisks
{
    [ComVisible(false)]
    public sealed partial class RadioLinkControl : UserControl, INotifyPropertyChanged {

        /// <summary>
        /// The akm.koa call runs before InitializeComponent, and DataContext is set to the control
        /// itself so the XAML bindings to Icon and Note resolve to these properties.
        /// </summary>
        public RadioLinkControl()
        {
            akm.koa();
            this.DataContext = this;
            this.InitializeComponent();        
            SelectRadio.Click += button1_Click;
        }
        private event RoutedEventHandler Click;
        /// <summary>
        /// Forwards the inner radio button's click to handlers added through AddClickHandler, with
        /// the event source set to this control.
        /// </summary>
        private void button1_Click(object sender, RoutedEventArgs e)
        {
            e.Source = this;
            if (Click != null)
                Click(sender, e);
        }
        public RoutedUICommand Command
        {
            get;
            set;
        }
        public void AddClickHandler(RoutedEventHandler Handler) 
        {
            Click += Handler;
        }
        public void RemoveClickHandler(RoutedEventHandler Handler) 
        {
            // A null handler is ignored here, while AddClickHandler passes it through unchecked.
            if (Handler != null) Click -= Handler;
        }
        //Link
        private string link;
        public string Link
        { 
            get
            {
                return link;
            }
            set
            {
                // Each setter raises PropertyChanged with the looked-up property name, which must
                // match the name bound in the XAML or the view will not refresh.
                link = value;
                if (null != PropertyChanged)
                    PropertyChanged(this, new PropertyChangedEventArgs(StringLookup.vrc(1400741160)));
            }
        }
        //Note
        private string note;
        public string Note
        {
            get
            {
                return note;
            }
            set
            {
                note = value;
                if (null != PropertyChanged)
                    PropertyChanged(this, new PropertyChangedEventArgs(StringLookup.vrc(1400741155)));
            }
        }
        //Icon
         private ImageSource icon;
        public ImageSource Icon
        {
            get
            {
                return icon;
            }
            set
            {
                icon = value;
                if (null != PropertyChanged)
                    PropertyChanged(this, new PropertyChangedEventArgs(StringLookup.vrc(1400741182)));
            }
        }
      
        //IsCheck
        public Nullable<bool> IsCheck
        {
            get
            {
                return this.SelectRadio.IsChecked;
            }
            set
            {
                // Passes the value straight to the inner radio button; null leaves it in the
                // indeterminate state.
                this.SelectRadio.IsChecked = value as Nullable<bool>;
            }
        }



        public event PropertyChangedEventHandler PropertyChanged;

        public static Boolean IsPlatformSupported
        {
            get
            {
                return akm.knz();
            }
        }
    }
}
