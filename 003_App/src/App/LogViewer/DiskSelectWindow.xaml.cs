/*
 * A WPF dialog that connects to a remote backup service, lists that machine's disks with their
 * free and total space, and lets the user choose a target path. A scan starts from the scan button
 * or from Return in the host or port box, and each runs initList. initList starts a background
 * thread that disables input, calls connect (bind, get a UID, subscribe, with retries), fills
 * disklist through the dispatcher, closes the client and records ConnectedHost and ConnectedPort.
 * Service callbacks are posted to the SynchronizationContext captured in the constructor. After
 * the window closes, callers read dialogAccepted, SelectedPath, ConnectedHost and ConnectedPort.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;

using System.ServiceProcess;
using System.Threading;
using System.Net.Sockets;
using System.Data;

using Alphaleonis.Win32.Filesystem;

using System.ServiceModel;
using System.ServiceModel.Description;

using Virtualization.HyperV;
using CommonLogic.Const;
using CommonLogic.Components;
using CommonLogic.Objects;

namespace App.LogViewer
{
	public sealed partial class DiskSelectWindow : Window, UraniumServiceClientCallback
	{

		/// <summary>
		/// backupSize is shown as a friendly size, or as the translated error text when it is zero
		/// or negative.
		/// </summary>
		public DiskSelectWindow( long backupSize = 0 )
		{

			InitializeComponent();

			this.DataContext = this;

			// Captured so the Notify* callbacks can post back to the thread that built the window,
			// which is expected to be the UI thread.
			this._syncContext = SynchronizationContext.Current;

			fileSize = backupSize;


			syncProgressInfo.Visibility = Visibility.Collapsed;
			syncProgressBar.IsIndeterminate = false;


			rootWindow.Title = Translator.GetTrad( "NEW_SYNC_TITLE" );

			connectButton.Content = " " + Translator.GetTrad( "SCAN_BUTTON" ) + " ";

			labelColumn.Header = Translator.GetTrad( "FOLDER_NAME" );
			availablespace.Header = Translator.GetTrad( "AVAILABLE_SPACE" );
			totalspace.Header = Translator.GetTrad( "TOTAL_SPACE" );

			statusLabel.Content = Translator.GetTrad( "SYNCING" ) + "...";

			selectButton.Content = Translator.GetTrad( "BACKUP_BUTTON" );
			cancelButton.Content = Translator.GetTrad( "CANCEL_BUTTON" );


			hostLabel.Content = Translator.GetTrad( "ADDRESS_IP" ) + " :";
			portLabel.Content = Translator.GetTrad( "PORT" );

			filePathLabel.Content = Translator.GetTrad( "POURCENTAGE_SPACE_AVAILABLE" ) + " :";
			diskListLabel.Content = Translator.GetTrad( "DISK_LIST" );


			if ( fileSize < 1 )
			{
				sizeLabel.Content = Translator.GetTrad( "ERROR" );
			}
			else
			{
				sizeLabel.Content = FileDetails.GetFriendlySize( fileSize );
			}

		}




		/// <summary>
		/// Called from the scan thread, so each control change is marshalled synchronously with
		/// Dispatcher.Invoke; the port box is never disabled or re-enabled here.
		/// </summary>
		public void EnableInput()
		{
			this.hostTextBox.Dispatcher.Invoke( ( Action )( () => { this.hostTextBox.IsEnabled = true; } ), null );
			this.selectButton.Dispatcher.Invoke( ( Action )( () => { this.enableButtons(); } ), null );
			this.connectButton.Dispatcher.Invoke( ( Action )( () => { this.enableSearch(); } ), null );
		}

		public void DisableInput()
		{
			this.hostTextBox.Dispatcher.Invoke( ( Action )( () => { this.hostTextBox.IsEnabled = false; } ), null );
			this.selectButton.Dispatcher.Invoke( ( Action )( () => { this.selectButton.IsEnabled = false; } ), null );
			this.connectButton.Dispatcher.Invoke( ( Action )( () => { this.connectButton.IsEnabled = false; } ), null );
		}


		/// <summary>
		/// Collapses the progress panel and stops the bar's animation; the scan thread calls it
		/// when the scan finishes.
		/// </summary>
		public void ShowProgress()
		{
			this.syncProgressInfo.Dispatcher.Invoke( ( Action )( () => { this.syncProgressInfo.Visibility = Visibility.Collapsed; } ), null );
			this.syncProgressBar.Dispatcher.Invoke( ( Action )( () => { this.syncProgressBar.IsIndeterminate = false; } ), null );
		}

		/// <summary>
		/// Makes the progress panel visible with an indeterminate bar; initList calls it just
		/// before the scan thread starts.
		/// </summary>
		public void HideProgress()
		{
			this.syncProgressInfo.Dispatcher.Invoke( ( Action )( () => { this.syncProgressInfo.Visibility = Visibility.Visible; } ), null );
			this.syncProgressBar.Dispatcher.Invoke( ( Action )( () => { this.syncProgressBar.IsIndeterminate = true; } ), null );
		}




		/// <summary>
		/// Runs on the UI thread. It starts at most one scan at a time.
		/// </summary>
		private void initList()
		{
			// A second Return or click while a scan is still running is ignored.
			if ( processListThread != null && processListThread.IsAlive )
			{
				return;
			}

			_ip = hostTextBox.Text;
			try
			{
				// An empty, non-numeric or overflowing entry such as "abc" falls back to 47500,
				// and 47500 is written back into the box.
				_port = Convert.ToInt32( portTextBox.Text );
			}
			catch
			{
				_port = 47500;
				portTextBox.Text = ( "47500" );
			}

			// Reset first, so a failed scan leaves "" and -1 for the caller.
			ConnectedHost = string.Empty;
			ConnectedPort = -1;

			HideProgress();

			disklist.Items.Clear();

			processListThread = new Thread( ( ThreadStart )( () =>
			{
				try
				{

					DisableInput();

					if ( connect() )
					{
						disks = client.GetDiskList();

						foreach ( DiskInfo info in disks )
						{
							try
							{
								// A disk with a label is shown as its letter followed by the label
								// in brackets; one without a label is shown as the letter alone.
								if ( info.label.Length > 0 )
								{
									disklist.Dispatcher.Invoke( ( Action )( () => { disklist.Items.Add( new DiskInfoDisplay( info.diskLetter, info.diskLetter + " [" + info.label + "]", FileDetails.GetFriendlySize( info.diskFreeSpace ), FileDetails.GetFriendlySize( info.diskTotalSpace ) ) ); } ), null );
								}
								else
								{
									disklist.Dispatcher.Invoke( ( Action )( () => { disklist.Items.Add( new DiskInfoDisplay( info.diskLetter, info.diskLetter, FileDetails.GetFriendlySize( info.diskFreeSpace ), FileDetails.GetFriendlySize( info.diskTotalSpace ) ) ); } ), null );
								}
							}
							catch ( Exception error )
							{
								Logger.alert( "Error List : " + error.Message );
							}
						}

						// The disk list is already collected, so a failure to close is ignored.
						try
						{
							client.Close();
						}
						catch
						{

						}

						ConnectedHost = _ip_done;
						ConnectedPort = _port;

					}

					// Also reached when connect returns false, so input is re-enabled after a
					// refused local address.
					EnableInput();

				}
				catch ( Exception error )
				{
					releaseLink();
					EnableInput();
					Logger.error( "List Thread Error: " + error.Message );
				}

				ShowProgress();


			} ) );

			// STA is needed because connect can show a MessageBox from this thread. IsBackground
			// keeps the thread from holding the process open.
			processListThread.SetApartmentState( ApartmentState.STA );
			processListThread.IsBackground = true;
			processListThread.Start();

		}


		/// <summary>
		/// Runs on the scan thread. It returns true only when the proxy reports a connection, and
		/// then stores the host in _ip_done and the port the proxy actually used in _port.
		/// </summary>
		private bool connect()
		{

			string client_ip = string.Empty;

			// The text box may only be read on its own thread.
			this.hostTextBox.Dispatcher.Invoke( ( Action ) ( () => { client_ip = hostTextBox.Text; } ), null );

			if ( NetworkHelper.IsLocalIpAddress( client_ip ) )
			{
				MessageBox.Show( string.Format( Translator.GetTrad( "We cannot connect on {0} : Try veeam !" ), client_ip ) + "\n\n" + Translator.GetTrad( "Attention : Uranium veut seulement des adresse r‚seaux et non des adresses locales." ), Translator.GetTrad( "ERROR" ), MessageBoxButton.OK, MessageBoxImage.Stop );
				return false;
			}


			// A new proxy is made for each scan. The status handler attached here is detached only
			// in releaseLink.
			_link = new BackupServiceProxy();

			_link.UraniumStatus += Link_UraniumStatus;

			client = _link.Bind( _ip, new InstanceContext( this ), _port, false );




			// Trace of the retries: the first failure drops the count to 2, logs, closes the
			// client, sleeps one second and reconnects. The second failure drops it to 1. The
			// third failure drops it to 0 and rethrows. The loop is skipped entirely while the
			// proxy reports IsConnecting.
			int try_count = 3;
			string uid;

			if ( !_link.IsConnecting )
			{

				while ( !_link.IsConnected && try_count > 0 )
				{
					try
					{

						uid = client.GetUID( "NewSyncWindow" );
						client.Subscribe( uid );

						lock ( _port_current )
						{
							// The subscription id is kept so NotifyEvent can match incoming events
							// to this window.
							_port_current = uid;
						}

					}
					catch
					{

						try_count--;
						if ( try_count == 0 )
						{
							throw;
						}

						Logger.alert( "ERROR : Client No Answer ( tries : " + try_count.ToString() );

						try
						{
							client.Close();
						}
						catch
						{
						}

						Thread.Sleep( 1000 );

						client = _link.Connect( _ip, _port.ToString(), new InstanceContext( this ), 1 );
					}
				}

			}

			if ( !_link.IsConnected )
			{
				releaseLink();
				ShowProgress();
				EnableInput();

				return false;
			}

			_ip_done = _ip;
			// The proxy's current port can differ from the one typed in.
			_port = Convert.ToInt32( _link.CurrentPort );

			return true;
		}


		/// <summary>
		/// The event may arrive off the UI thread, so the label update is marshalled.
		/// </summary>
		private void Link_UraniumStatus( object sender, BackupServiceProxy.BackupStatusArgs e )
		{
			statusLabel.Dispatcher.Invoke( ( Action )( () => { statusLabel.Content = e.GetMessage(); } ), null );
		}

		/// <summary>
		/// Detaches the status handler and closes the client, ignoring close errors.
		/// </summary>
		private void releaseLink()
		{
			_link.UraniumStatus -= Link_UraniumStatus;

			try
			{
				client.Close();
			}
			catch
			{
			}
		}



		/// <summary>
		/// The cancel path closes the window with dialogAccepted false.
		/// </summary>
		private void createWButton( object sender, RoutedEventArgs e )
		{
			dialogAccepted = false;
			this.Close();
		}


		private void hostTextBox_KeyUp( object sender, KeyEventArgs e )
		{
			if ( e.Key == Key.Return )
			{
				initList();
			}
		}


		private void connectButton_Click( object sender, RoutedEventArgs e )
		{
			initList();
		}



		#region UraniumStatus Impl



		/// <summary>
		/// Each Notify* method posts a logging callback to the captured context; the state argument
		/// passed to Post is not read by any of these callbacks.
		/// </summary>
		public void NotifyStatus( string message )
		{
			SendOrPostCallback callback = (object status) =>
			{
				Logger.message( "NewSyncW : Status... : " + message, ServiceEvent.Info );
			};

			_syncContext.Post( callback, _port_current );
		}

		public void NotifyAlert( string message )
		{
			SendOrPostCallback callback = (object status) =>
			{
				Logger.alert( "NewSyncW : Alert... : " + message, ServiceEvent.Info );
			};

			_syncContext.Post( callback, _port_current );
		}

		public void NotifyError( string message )
		{
			SendOrPostCallback callback = (object status) =>
			{
				Logger.error( "NewSyncW : Error... : " + message, ServiceEvent.Info );
			};

			_syncContext.Post( callback, _port_current );
		}

		public void NotifyEvent( CommonLogic.Const.ServiceEvent sevent, string ident = "", string a = "", float final = 0 )
		{

			// Only events whose ident equals this window's subscription id are posted.
			if ( ident == _port_current )
			{
				SendOrPostCallback callback = (object status) =>
				{
				};

				_syncContext.Post( callback, _port_current );
			}

		}

		#endregion



		private void enableButtons()
		{
			selectButton.IsEnabled = true;
		}

		private void enableSearch()
		{
			connectButton.IsEnabled = true;
		}



		/// <summary>
		/// Accepts the path only if it matches RegexExpNetPath; otherwise it shows an error and the
		/// window stays open.
		/// </summary>
		private void SetChoosedIP( object sender, RoutedEventArgs e )
		{
			if ( isIPaddresse( txtInputPath.Text ) )
			{
				SelectedPath = txtInputPath.Text;
			}
			else
			{
				MessageBox.Show( Translator.GetTrad( "NEW_SYNC_INVALID_FOLDER" ), Translator.GetTrad( "ERROR" ), MessageBoxButton.OK, MessageBoxImage.Stop );
				return;
			}


			dialogAccepted = true;
			this.Close();

		}

		private void diskSelectChanged( object sender, SelectionChangedEventArgs e )
		{
			if ( disklist.SelectedItem == null )
			{
				return;
			}

			// If the path already matches, only its first three characters are replaced with the
			// selected drive letter and the rest is kept; otherwise the path is reset to the drive
			// letter plus a backslash.
			if ( isIPaddresse( txtInputPath.Text ) )
			{
				txtInputPath.Text = ( ( DiskInfoDisplay )disklist.SelectedItem ).GetDriveLetter() + txtInputPath.Text.Substring( 3 );
			}
			else
			{
				txtInputPath.Text = ( ( DiskInfoDisplay )disklist.SelectedItem ).GetDriveLetter() + "\\";
			}
		}

		/// <summary>
		/// Repeats the drive-letter rewrite on every edit while a disk is selected and the text
		/// matches.
		/// </summary>
		void txtInputPath_TextChanged( object sender, TextChangedEventArgs e )
		{
			if ( disklist.SelectedItem != null )
			{
				if ( isIPaddresse( txtInputPath.Text ) )
				{
					txtInputPath.Text = ( ( DiskInfoDisplay )disklist.SelectedItem ).GetDriveLetter() + txtInputPath.Text.Substring( 3 );
				}
			}
		}

		/// <summary>
		/// Regex.IsMatch succeeds on a match anywhere in the string unless the pattern itself
		/// anchors it.
		/// </summary>
		private bool isIPaddresse( string path )
		{
			string match = RegexExpNetPath;
			if ( Regex.IsMatch( path, match ) )
			{
				return true;
			}

			return false;
		}



		private void txtPort_PreviewKeyDown( object sender, KeyEventArgs e )
		{
			// While the box holds JOKER_KEY (any case), Backspace or Delete clears the whole
			// entry.
			if ( portTextBox.Text.ToUpperInvariant() == "JOKER_KEY" )
			{
				if ( e.Key == Key.Back || e.Key == Key.Delete )
				{
					portTextBox.Text = String.Empty;
				}
			}

			if ( e.Key == Key.Return )
			{
				initList();
				return;
			}
		}

		/// <summary>
		/// Pasting is cancelled unless the clipboard holds a string that IsTextAllowedPort accepts.
		/// </summary>
		private void txtPort_DataObjectPasting( object sender, DataObjectPastingEventArgs e )
		{
			if ( e.DataObject.GetDataPresent( typeof( String ) ) )
			{
				string text = (String)e.DataObject.GetData( typeof( String ) );
				if ( !IsTextAllowedPort( text ) )
				{
					e.CancelCommand();
				}
			}
			else
			{
				e.CancelCommand();
			}
		}

		private void txtPort_PreviewTextInput( object sender, TextCompositionEventArgs e )
		{
			// In the JOKER_KEY state, typed text that IsTextAllowedPort rejects replaces the whole
			// box and the caret moves to the end. The keystroke itself is always swallowed.
			if ( portTextBox.Text.ToUpperInvariant() == "JOKER_KEY" )
			{
				if ( !IsTextAllowedPort( e.Text ) )
				{
					portTextBox.Text = ( e.Text );
					if ( portTextBox.Text.Length > 0 )
					{
						portTextBox.SelectionStart = portTextBox.Text.Length;
					}
				}

				e.Handled = true;
				return;
			}

			// Setting Handled to true blocks the input, so text that IsTextAllowedPort accepts
			// never reaches the box.
			e.Handled = IsTextAllowedPort( e.Text );
		}

		/// <summary>
		/// Returns true for a RegexExpNetPort match or for JOKER_KEY in any case. The Regex is
		/// rebuilt on every call.
		/// </summary>
		private static bool IsTextAllowedPort( string text )
		{
			Regex regex = new Regex( RegexExpNetPort );
			bool match = regex.IsMatch( text );

			if ( match || text.ToUpperInvariant() == "JOKER_KEY" )
			{
				return true;
			}

			return false;
		}


		/// <summary>
		/// An empty box or the literal "EMPTY" is restored to 47500 when the box loses focus.
		/// </summary>
		private void txtPort_LostFocus( object sender, RoutedEventArgs e )
		{
			if ( portTextBox.Text.Length == 0 || portTextBox.Text == "EMPTY" )
			{
				portTextBox.Text = ( "47500" );
			}
		}


		/// <summary>
		/// Set to true only by SetChoosedIP.
		/// </summary>
		public bool dialogAccepted;
		public long fileSize;
		public string SelectedPath = String.Empty;
		/// <summary>
		/// Hold "" and -1 until a scan completes without an exception.
		/// </summary>
		public string ConnectedHost = String.Empty;
		public int ConnectedPort = -1;

		private Thread processListThread;
		private UraniumServiceClientClient client;
		private SynchronizationContext _syncContext;
		private DiskInfo[] disks;
		/// <summary>
		/// Replaced by a new proxy on each connect.
		/// </summary>
		private BackupServiceProxy _link = new BackupServiceProxy();

		private string _ip = String.Empty;
		private string _ip_done = String.Empty;
		/// <summary>
		/// Holds the UID returned by GetUID, not a port.
		/// </summary>
		private string _port_current = String.Empty;
		private int _port;

	}
}
