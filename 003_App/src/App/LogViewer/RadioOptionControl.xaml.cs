/*
 * A WPF user control around a radio button named rb. It exposes Link, Note and Icon as bindable
 * properties that raise PropertyChanged, IsCheck forwarded to rb.IsChecked, and a stored Command.
 * Click handlers are registered through AddClickHandler and RemoveClickHandler, and rb's clicks
 * are forwarded to them with the control as the event source. Both handler lists are updated
 * without locks by compare-and-swap loops.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace App.LogViewer
{
	[System.Runtime.InteropServices.ComVisible( false )]
	public sealed partial class RadioOptionControl : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		/// <summary>
		/// Combined delegate of the handlers registered through AddClickHandler.
		/// </summary>
		private RoutedEventHandler _Click;

		private string _Link;

		private string _Note;

		private ImageSource _Icon;

		private System.ComponentModel.PropertyChangedEventHandler PropertyChangedEvent;

		/// <summary>
		/// Lets callers check the OS before construction, since the constructor calls
		/// RequireVistaOrLater.
		/// </summary>
		public static bool IsPlatformSupported
		{
			get
			{
				return NetworkGuard.IsVistaOrLater();
			}
		}

		public RadioOptionControl()
		{
			NetworkGuard.RequireVistaOrLater();

			// Set before InitializeComponent so the XAML bindings resolve against this control's
			// properties.
			this.DataContext = this;

			this.InitializeComponent();
			rb.Click += new RoutedEventHandler( rb_Click );
		}

		void rb_Click( object sender, RoutedEventArgs e )
		{
			// Handlers see the control as Source, while sender stays the inner radio button.
			e.Source = this;
			if ( _Click != null )
			{
				_Click( sender, e );
			}
		}

		/// <summary>
		/// The loop reads the current list, combines the new handler into it, and stores the result
		/// only if the field is still unchanged. If another thread changed the field first, it
		/// retries, so concurrent updates are not lost.
		/// </summary>
		public void AddClickHandler( RoutedEventHandler eventHandler )
		{
			RoutedEventHandler _temp;
			RoutedEventHandler _comp;
			do
			{
				_temp = _Click;
				RoutedEventHandler _newcomp = (RoutedEventHandler)Delegate.Combine( _temp, eventHandler );
				_comp = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>( ref _Click, _newcomp, _temp );
			}
			while ( (object)_comp != (object)_temp );
		}

		/// <summary>
		/// Same loop as AddClickHandler. Removing a handler that was never added leaves the list as
		/// it was.
		/// </summary>
		public void RemoveClickHandler( RoutedEventHandler eventHandler )
		{
			RoutedEventHandler _temp;
			RoutedEventHandler _comp;
			do
			{
				_temp = _Click;
				RoutedEventHandler _newcomp = (RoutedEventHandler)Delegate.Remove( _temp, eventHandler );
				_comp = System.Threading.Interlocked.CompareExchange<RoutedEventHandler>( ref _Click, _newcomp, _temp );
			}
			while ( (object)_comp != (object)_temp );
		}



		/// <summary>
		/// Uses the same compare-and-swap loops as the click handlers.
		/// </summary>
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged
		{
			add
			{
				System.ComponentModel.PropertyChangedEventHandler _temp;
				System.ComponentModel.PropertyChangedEventHandler _comp;
				do
				{
					_temp = PropertyChangedEvent;
					System.ComponentModel.PropertyChangedEventHandler _newcomp = (System.ComponentModel.PropertyChangedEventHandler)Delegate.Combine( _temp, value );
					_comp = System.Threading.Interlocked.CompareExchange<System.ComponentModel.PropertyChangedEventHandler>( ref PropertyChangedEvent, _newcomp, _temp );
				}
				while ( (object)_comp != (object)_temp );

			}
			remove
			{
				System.ComponentModel.PropertyChangedEventHandler _temp;
				System.ComponentModel.PropertyChangedEventHandler _comp;
				do
				{
					_temp = PropertyChangedEvent;
					System.ComponentModel.PropertyChangedEventHandler _newcomp = (System.ComponentModel.PropertyChangedEventHandler)Delegate.Remove( _temp, value );
					_comp = System.Threading.Interlocked.CompareExchange<System.ComponentModel.PropertyChangedEventHandler>( ref PropertyChangedEvent, _newcomp, _temp );
				}
				while ( (object)_comp != (object)_temp );
			}
		}



		private RoutedUICommand _Command;
		/// <summary>
		/// Plain storage with no change notification.
		/// </summary>
		public RoutedUICommand Command
		{
			get
			{
				return _Command;
			}
			set
			{
				this._Command = value;
			}
		}



		public string Link
		{
			get
			{
				return this._Link;
			}
			set
			{
				// PropertyChanged is raised on every set, even when the value is unchanged; Note
				// and Icon behave the same way.
				this._Link = value;
				if ( PropertyChangedEvent != null )
					PropertyChangedEvent( this, new System.ComponentModel.PropertyChangedEventArgs( "Link" ) );
			}
		}



		public string Note
		{
			get
			{
				return this._Note;
			}
			set
			{
				this._Note = value;

				if ( PropertyChangedEvent != null )
					PropertyChangedEvent( this, new System.ComponentModel.PropertyChangedEventArgs( "Note" ) );
			}
		}



		public ImageSource Icon
		{
			get
			{
				return this._Icon;
			}
			set
			{
				this._Icon = value;

				if ( PropertyChangedEvent != null )
					PropertyChangedEvent( this, new System.ComponentModel.PropertyChangedEventArgs( "Icon" ) );
			}
		}
		


		/// <summary>
		/// Has no backing field: it reads and writes rb.IsChecked directly, where null means
		/// indeterminate.
		/// </summary>
		public bool? IsCheck
		{
			get
			{
				return rb.IsChecked;
			}
			set
			{
				rb.IsChecked = value;
			}
		}
         
	}
}
