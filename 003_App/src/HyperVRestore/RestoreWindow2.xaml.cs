/*
 * Restores a Hyper-V virtual machine from a backup folder described by a serialized
 * HyperVBackupInformation file. LoadBackup_Click reads that file into VMinfo, records its folder
 * in path and lists the disk elements in loadedVMs so the user can deselect some. Path_Click and
 * the key handler fill txtPath and enable the start button. StartRestore_Click then runs
 * ImageBackup on a new background thread, which copies the files, rewrites their paths in the
 * configuration XML and passes it to HyperVClass.RestoreFromBackup. Logger status events carrying
 * componentID drive the status label and the count/countMax progress, and every UI access from the
 * worker goes through Dispatcher.Invoke.
 */
using CommonLogic.Components;
using CommonLogic.Const;
using CommonLogic.Objects;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using Microsoft.Win32;
using System.Xml;
using System.Xml.Serialization;
using System.IO;
using Virtualization.HyperV;

namespace HyperVRestore
{
    /// <summary>
    /// Logique d'interaction pour RestoreWindow2.xaml
    /// </summary>
    public sealed partial class RestoreWindow2 : Window, INotifyPropertyChanged
    {
        /// <summary>
        /// Unique ID obtained from Logger at construction. It is given to HyperVClass so that its
        /// status events can be told apart from other jobs, and it is released in Window_Closing.
        /// </summary>
        public string componentID = String.Empty;

        /// <summary>
        /// Backing store for both _loadedVMs and loadedVMs; the drives grid is bound to this
        /// collection.
        /// </summary>
        private ObservableCollection<SelectableDrive> loadedDrives;
        /// <summary>
        /// Loaded backup description. ImageBackup changes this same instance: it overwrites name,
        /// snapshotPath and settingsPath from the text boxes and removes deselected drives from
        /// fileList. Only a new load through LoadBackup_Click replaces it.
        /// </summary>
        private HyperVBackupInformation VMinfo = new HyperVBackupInformation();
        /// <summary>
        /// Folder that holds the loaded backup file, with no trailing backslash. Source files and
        /// the configuration XML are located relative to it.
        /// </summary>
        private string path = String.Empty;

        /// <summary>
        /// Worker thread for ImageBackup. CreateWorker replaces it on each start, because a Thread
        /// object can be started only once.
        /// </summary>
        private Thread th;
        /// <summary>
        /// Set by JobError events or by a failed RestoreFromBackup, and cleared in
        /// StartRestore_Click. It decides whether the run ends with an error box or with a success
        /// box and window close.
        /// </summary>
        private Boolean hadErrors;
        /// <summary>
        /// Collects the text of JobError events for the final error message. A new instance is made
        /// in StartRestore_Click.
        /// </summary>
        private StringBuilder errorLog;

        public RestoreWindow2()
        {
            // Assigning DataContext before InitializeComponent lets the XAML bindings resolve
            // against this window as soon as they are created.
            DataContext = this;
            InitializeComponent();
            titleLabel.Content = Translator.GetTrad("Exporter");
            sourceLabel.Content = Translator.GetTrad(String.Format("Dossier des configurations de la machine virtuelle {0}", ResourceStrings.xzs(-1037816814)));
            browseBackupButton.Content = Translator.GetTrad("Charger");
            lblVMName.Content = Translator.GetTrad("Nom de la machine virtuelle");
            lblsettingsPath.Content = Translator.GetTrad("Chemin des configurations");
            snapshotPathLabel.Content = Translator.GetTrad("Chemin de l'instantané");
            driveColumn.Header = Translator.GetTrad("Fichier des disques");
            destinationLabel.Content = Translator.GetTrad("Déplacer l'export vers le dossier ");
            btnSelect.Content = Translator.GetTrad("Charger");
            restoreSettingsCheckBox.Content = Translator.GetTrad("Restaurer la machine virtuelle");

            // If Hyper-V is missing, the user is told and Environment.Exit ends the whole process.
            // The collection is never created and the Logger subscription is never made.
            if (!HyperVClass.IsHyperVInstalled())
            {
                MessageBox.Show(Translator.GetTrad("Erreur : Le module Hyper-V n'est pas installé").Replace(ResourceStrings.xzs(-1037815344), ResourceStrings.xzs(-1037815322)) + ResourceStrings.xzs(-1037659125) + Translator.GetTrad("Arret du travail"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                Environment.Exit(0);
                return;
            }
            // Goes through the loadedVMs setter, so bound views receive PropertyChanged.
            loadedVMs = new ObservableCollection<SelectableDrive>();


            // The grid shows the collection itself, so the Clear and Add calls in LoadBackup_Click
            // appear there without rebinding.
            drives.ItemsSource = loadedVMs;

            componentID = Logger.getUniqueID("Job HyperV.");


            // Logger.StatusEvent is raised through the type, not an instance. This subscription
            // keeps the window referenced until Window_Closing removes it.
            Logger.StatusEvent += Logger_StatusEvent;
        }

        /// <summary>
        /// Logger raises this event for every job. Only events whose IdString equals componentID
        /// reach temp_LoggerCallback.
        /// </summary>
        private void Logger_StatusEvent(object s, Logger.StatusEventArgs e)
        {
            if (e.IdString == componentID)
                temp_LoggerCallback(e);
        }

        #region Implémentation de INotifyPropertyChanged

        // Cet évènement est déclenché lorsqu'une propriété est modifiée.
        public event PropertyChangedEventHandler PropertyChanged;


        // Afin de faciliter l'appel de l'évènement PropertyChanged, on crée la méthode suivante
        // qui se charge d'appeler l'évènement avec les bon paramètres.
        public void OnPropertyChanged(string propertyName)
        {
            // With no subscribers the event is null, and raising it would throw.
            if (this.PropertyChanged != null)
                this.PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        #endregion //Implémentation de INotifyPropertyChanged

        #region loadedvms  Propriété
        /// <summary>
        /// Plain accessor over loadedDrives that raises no notification. Only the loadedVMs setter
        /// notifies bindings.
        /// </summary>
        public ObservableCollection<SelectableDrive> _loadedVMs
        {
            get
            {
                return loadedDrives;
            }
            set
            {
                loadedDrives = value;
            }
        }
        /// <summary>
        /// Bound property. Replacing the collection raises PropertyChanged, while adding or
        /// removing items is reported by the ObservableCollection itself.
        /// </summary>
        public ObservableCollection<SelectableDrive> loadedVMs
        {
            get
            {
                return _loadedVMs;
            }

            set
            {
                _loadedVMs = value;
                OnPropertyChanged("loadedVMs");
            }
        }

        #endregion // loadedvms Propriété


        /// <summary>
        /// Runs on whichever thread raised the Logger event, so each UI change goes through a
        /// synchronous Dispatcher.Invoke. JobDone shows the event text, JobError records it, and
        /// JobProgress advances the bar. Any other status is logged as an alert, and no exception
        /// escapes to the code that raised the event.
        /// </summary>
        private void temp_LoggerCallback(Logger.StatusEventArgs a)
        {
            try
            {
                switch (a.Status)
                {
                    case ServiceEvent.JobDone:
                        this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = a.ErrorText;
                            })
                        );
                        break;
                    case ServiceEvent.JobError:
                        hadErrors = true;
                        // Entries pile up in the StringBuilder created for the current run and are
                        // shown in one message box at the end of ImageBackup.
                        errorLog.AppendLine(a.ErrorText);
                        break;
                    case ServiceEvent.JobProgress:
                        // count is reset to 0 and countMax is set in ImageBackup just before
                        // RestoreFromBackup, which is the call expected to raise these progress
                        // events.
                        count++;
                        this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Travail en cours") + " : " + a.ErrorText;
                            })
                        );
                        this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                // Integer division in Int32. With countMax 12 and count 5 the bar
                                // gets 500 / 12 = 41. If countMax is still 0 the division throws,
                                // and the catch below logs it.
                                progressBar.Value = 100 * count / countMax;
                            })
                        );
                        break;
                    default:
                        Logger.alert("! Statut " + a.Status.ToString() + " non traité pour uniqueID :" + a.IdString, ServiceEvent.Information, String.Empty);
                        break;
                }

            }
            catch (Exception e2)
            {
                // Exceptions are logged here and not rethrown, so they never propagate back into
                // Logger's event dispatch.
                Logger.error("@NewPackageWindow.temp_LoggerCallback : " + e2.Message, ServiceEvent.Information, String.Empty);
            }

        }


        public void CreateWorker()
        {
            th = new Thread(ImageBackup);
        }

        /// <summary>
        /// Unsubscribes from the static event and releases componentID, so this window gets no more
        /// status events and can be collected.
        /// </summary>
        private void Window_Closing(object sender, CancelEventArgs e)
        {
            Logger.StatusEvent -= Logger_StatusEvent;
            Logger.killUniqueID(componentID);
        }

        /// <summary>
        /// Lets the user choose one backup description file and deserializes it into VMinfo. path
        /// becomes the file's folder, the name and path boxes are filled, and one SelectableDrive
        /// is listed per element that has a drive type. If the file cannot be read or deserialized,
        /// the failure is logged, a message is shown, and the boxes and list keep their earlier
        /// content.
        /// </summary>
        private void LoadBackup_Click(object sender, RoutedEventArgs e)
        {
            OpenFileDialog fileDialog = new OpenFileDialog();
            fileDialog.Multiselect = false;
            fileDialog.DefaultExt = ResourceStrings.xzs(-1037819705);
            Nullable<bool> result = fileDialog.ShowDialog();
            if (result == true)
            {
                // Multiselect is off, so FileNames holds exactly the one chosen file.
                string fileName = fileDialog.FileNames[0];
                try
                {
                    using (Stream stream = File.Open(fileName, FileMode.Open))
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(HyperVBackupInformation));
                        VMinfo = (HyperVBackupInformation)serializer.Deserialize(stream);
                    }
                    // Keeps everything before the last backslash. For "D:\Backups\info.xml", path
                    // becomes "D:\Backups".
                    path = fileName.Substring(0, fileName.LastIndexOf('\\'));
                    backupFileBox.Text = fileName;
                }
                catch (Exception ex)
                {
                    Logger.alert(ResourceStrings.xzs(-1037819699) + ex.Message, ServiceEvent.Information, String.Empty);
                    MessageBox.Show(ResourceStrings.xzs(-1037805431));
                    return;
                }

                // These boxes stay editable, and ImageBackup copies their text back into VMinfo
                // before restoring, so user edits take effect.
                txtName.Text = VMinfo.name + ResourceStrings.xzs(-1037819863);
                settingsPathBox.Text = VMinfo.settingsPath;
                txtSnapPath.Text = VMinfo.snapshotPath;
                // Cleared first so that loading another file replaces the list instead of adding
                // to it.
                loadedVMs.Clear();
                foreach (HyperVElement el in VMinfo.fileList)
                {
                    // Elements with an empty driveType are not offered for selection, so
                    // ImageBackup never removes them from fileList.
                    if (el.driveType.Length > 0)
                    {
                        // The display text is "type : folder\file". destPath and fileName are
                        // stored separately so that ImageBackup can match the row back to its
                        // HyperVElement.
                        SelectableDrive drive = new SelectableDrive(el.driveType + " : " + el.destPath + "\\" + el.fileName, el.destPath, el.fileName);
                        loadedVMs.Add(drive);
                    }
                }
                // Editing and choosing a destination are allowed only once a backup has been
                // loaded.
                txtName.IsEnabled = true;
                settingsPathBox.IsEnabled = true;
                txtSnapPath.IsEnabled = true;
                btnSelect.IsEnabled = true;
                txtPath.IsEnabled = true;
            }
        }

        /// <summary>
        /// Requires a destination folder. On systems older than Windows 8, it refuses to start when
        /// any listed drive file, selected or not, ends with a suffix taken from the resource
        /// strings. Otherwise it sends feedback, starts ImageBackup on a fresh worker thread,
        /// disables the start button and resets the error state.
        /// </summary>
        private void StartRestore_Click(object sender, RoutedEventArgs e)
        {
            if (txtPath.Text.Length == 0)
            {
                MessageBox.Show(Translator.GetTrad("Erreur"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            if (!MachineInfo.IsWindows8OrGreater(false))
            {
                foreach (SelectableDrive drive in loadedVMs)
                {
                    // Upper-casing the file name makes the suffix test case-insensitive, provided
                    // the resource suffix is itself in upper case.
                    if (drive.fileName.ToUpperInvariant().EndsWith(ResourceStrings.xzs(-1037818943)))
                    {
                        MessageBox.Show(Translator.GetTrad(ResourceStrings.xzs(-1037818923)), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                        return;
                    }
                }
            }
            Feedback.sendFeedback(ResourceStrings.xzs(-1037823212), ResourceStrings.xzs(-1037805360));
            CreateWorker();
            // The worker runs in a single-threaded apartment. As a background thread it does not
            // keep the process alive once the foreground threads have ended.
            th.SetApartmentState(ApartmentState.STA);
            th.IsBackground = true;
            th.Start();
            startRestoreButton.IsEnabled = false;
            hadErrors = false;
            errorLog = new StringBuilder();
        }

        /// <summary>
        /// All events related to the service backup process
        /// </summary>
        private Int32 count = 0;
        /// <summary>
        /// Denominator for JobProgress. ImageBackup sets it from the number of files before calling
        /// RestoreFromBackup.
        /// </summary>
        private Int32 countMax = 0;
        /// <summary>
        /// Last whole percent shown for the current file copy. ImageBackup resets it to 0 at the
        /// start of each run.
        /// </summary>
        private Double percentComplete = 0;

        /// <summary>
        /// Raised by ProgressStream while CopyTo runs on the worker thread. The percent is computed
        /// in long integer arithmetic and truncated: 300 of 1200 bytes gives 25. If the length is
        /// zero, the division throws, the empty catch swallows it, and the percent stays 0. The log
        /// and the bar are updated only when the percent changes, so one file causes at most about
        /// a hundred updates.
        /// </summary>
        private void backup_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Deal with the second thread UI element issue
            ProgressStream sendingStream = (ProgressStream)sender;
            Double actualPercent = 0;
            try { actualPercent = sendingStream.Position * 100 / sendingStream.Length; } catch { }

            
            if (percentComplete != actualPercent)
            {
                Logger.message("Traitement fichier de " + sendingStream.Length + " octets (" + actualPercent.ToString() + "%)", ServiceEvent.Information, String.Empty);
                percentComplete = actualPercent;
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = percentComplete;
                            })
                        );
            }
            
        }

        /// <summary>
        /// Asks for the destination folder with FolderPicker. If creating or showing that picker
        /// throws, the WinForms FolderBrowserDialog is used instead. Cancelling either dialog
        /// leaves txtPath unchanged. A chosen folder fills txtPath and enables the start button.
        /// </summary>
        private void Path_Click(object sender, RoutedEventArgs e)
        {
            String temp = String.Empty;
            try
            {
                FolderPicker fileDialog = new FolderPicker();
                fileDialog.IsFolderPicker = true;
                fileDialog.Title = "Select what you need";

                if (fileDialog.ShowDialog() != PickerResult.Ok)
                    return;
                temp = fileDialog.FileName;
            }
            catch (Exception)
            {
                Logger.alert(ResourceStrings.xzs(-1037827266), ServiceEvent.Information, String.Empty);
                System.Windows.Forms.FolderBrowserDialog fileDialog = new System.Windows.Forms.FolderBrowserDialog();
                fileDialog.Description = "Select what you need";
                // The dialog's return value is ignored. An empty SelectedPath is treated as a
                // cancel instead.
                fileDialog.ShowDialog();

                if (fileDialog.SelectedPath == String.Empty)
                    return;
                temp = fileDialog.SelectedPath;
            }

            if (temp == String.Empty)
                return;

            txtPath.Text = temp;
            startRestoreButton.IsEnabled = true;
        }

        /// <summary>
        /// Keeps the start button in step with whether txtPath has text. StartRestore_Click checks
        /// the same condition.
        /// </summary>
        private void UIElement_OnKeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (txtPath.Text.Length > 0)
            {
                startRestoreButton.IsEnabled = true;
            }
            else
            {
                startRestoreButton.IsEnabled = false;
            }

        }

        /// <summary>
        /// Worker body, run in order. It prepares the destination root and copies the edited names
        /// into VMinfo. Deselected drives are dropped, and the backup's configuration XML is
        /// loaded. A first pass checks that no target file exists, and a second pass copies each
        /// file while rewriting its old path in the XML. Then the XML is saved, RestoreFromBackup
        /// is called and the outcome is reported. Every early failure re-enables start, zeroes the
        /// bar and shows an error before returning.
        /// </summary>
        private void ImageBackup()
        {
            String anotherPath = String.Empty;

            HyperVClass HVClass = new HyperVClass();
            HVClass.uniqueID = componentID;
            percentComplete = 0;

            // txtPath belongs to the UI thread, so it is read through a synchronous Invoke before
            // the worker goes on.
            this.txtPath.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                anotherPath = txtPath.Text;
                            })
                        );
            // Adds a trailing separator so names can be appended directly: "E:\Restore" becomes
            // "E:\Restore\". An empty value means each file goes back under its element's
            // originalPath.
            if (anotherPath.Length > 0 && !anotherPath.EndsWith("\\"))
                anotherPath += "\\";

            try
            {
                if (anotherPath.Length != 0 && !Directory.Exists(anotherPath))
                {
                    try
                    {
                        // If the root folder cannot be created, the run stops here with the UI
                        // reset, before any file is touched.
                        Directory.CreateDirectory(anotherPath);
                    }
                    catch (Exception e)
                    {
                        Logger.alert(ResourceStrings.xzs(-1037819192) + anotherPath + ResourceStrings.xzs(-1037819168) + e.Message, ServiceEvent.Information, String.Empty);
                        MessageBox.Show(Translator.GetTrad("Erreur") + " : " + Translator.GetTrad("Arret du travail"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                        this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                        this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                        this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur");
                            })
                        );
                        return;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.alert(ResourceStrings.xzs(-1037819152) + anotherPath + ResourceStrings.xzs(-1037819168) + e.Message, ServiceEvent.Information, String.Empty);
                MessageBox.Show(Translator.GetTrad("Erreur") + " : " + Translator.GetTrad("Arret du travail"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur");
                            })
                        );
                return;
            }

            String sourceFilePath = String.Empty;
            String originalFilePath = String.Empty;
            String driveParent = String.Empty;
            String xmlPath = String.Empty;

            // The three boxes may have been edited after loading, so their current text replaces
            // the loaded values before any path is built.
            this.txtName.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                VMinfo.name = txtName.Text;
                            })
                        );
            this.txtSnapPath.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                VMinfo.snapshotPath = txtSnapPath.Text;
                            })
                        );
            this.settingsPathBox.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                VMinfo.settingsPath = settingsPathBox.Text;
                            })
                        );

            // Matching elements are collected first and removed afterwards, because removing from
            // fileList inside its own foreach would throw.
            List<HyperVElement> elementsToRemove = new List<HyperVElement>();
            foreach (HyperVElement el in VMinfo.fileList)
            {
                if(el.driveType.Length > 0)
                {
                    bool find = false;
                    foreach (SelectableDrive drive in loadedVMs)
                    {
                        // An element is dropped only when a listed drive has the same fileName and
                        // destPath and is not selected. Elements that match no row are kept.
                        if (drive.fileName == el.fileName && drive.filePath == el.destPath && (!drive.selectedForBackup))
                        {
                            find = true;
                        }
                    }
                    if (find)
                    {
                        elementsToRemove.Add(el);
                    }
                }
            }
            foreach (HyperVElement el in elementsToRemove)
            {
                VMinfo.fileList.Remove(el);
            }
            elementsToRemove.Clear();


            System.Xml.XmlDocument doc = new XmlDocument();
            // A null resolver means external resources such as DTDs are not resolved when the
            // document loads.
            doc.XmlResolver = null;
            // Joins the backup folder, the original VM name and the last segment of the recorded
            // configuration path, backslash included. With path "D:\B", Originalname "VM1" and
            // xmlPath "C:\VMs\cfg.xml", this gives "D:\B\VM1\cfg.xml".
            xmlPath = path + "\\" + VMinfo.Originalname + VMinfo.xmlPath.Substring(VMinfo.xmlPath.LastIndexOf('\\'));

            try
            {
            if (!File.Exists(xmlPath))
            {
                Logger.error("Erreur: Le fichier de configuration sélectionnée : " + xmlPath + " n'a pas été trouvé dans le dossier source pour la machine virtuelle " + VMinfo.name + ".", ServiceEvent.Information, String.Empty);
                MessageBox.Show(Translator.GetTrad("Erreur") + " : Le fichier de configuration \"" + VMinfo.xmlPath.Substring(VMinfo.xmlPath.LastIndexOf('\\')) + "\" n'a pas été trouvé. " + Translator.GetTrad("Arret du travail"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur") + " : Le fichier de configuration \"" + VMinfo.xmlPath.Substring(VMinfo.xmlPath.LastIndexOf('\\')) + "\" n'a pas été trouvé.";
                            })
                        );
                return;
            }
            else
            {
               
                doc.Load(xmlPath);
            }

            // First pass: it only builds target paths and creates their folders. It stops the run
            // before any copy if one target file already exists.
            foreach (HyperVElement element in VMinfo.fileList)
            {
                // XML files go straight into the VM-name folder. Every other file goes into a
                // subfolder named after the last segment of its destPath: a destPath of
                // "C:\VMs\Disks" gives "Disks\".
                if (element.fileName.ToUpperInvariant().EndsWith(".xml".ToUpperInvariant())){
                    driveParent = String.Empty;
                }else
                {
                    driveParent = element.destPath.Substring(element.destPath.LastIndexOf("\\") + 1) + "\\";
                }

                // With no destination, the target is originalPath\name\subfolder\file. Otherwise
                // it is destination\name\subfolder\file, where name is the possibly edited VM
                // name.
                if (anotherPath.Length == 0)
                {
                    originalFilePath = element.originalPath + "\\" + VMinfo.name + "\\" + driveParent + element.fileName;

                    // Create the directory
                    if (!Directory.Exists(element.originalPath + "\\" + VMinfo.name + "\\" + driveParent))
                        Directory.CreateDirectory(element.originalPath + "\\" + VMinfo.name + "\\" + driveParent);
                }
                else
                {
                    originalFilePath = anotherPath + VMinfo.name + "\\" + driveParent + element.fileName;
                    if (!Directory.Exists(anotherPath + VMinfo.name + "\\" + driveParent))
                        Directory.CreateDirectory(anotherPath + VMinfo.name + "\\" + driveParent);
                }

                // File already exist
                if (File.Exists(originalFilePath))
                {
                    Logger.alert("Le répertoire sélectionnée contient déjà l'élément.", ServiceEvent.Information, String.Empty);
                    MessageBox.Show(Translator.GetTrad("Erreur") + " : " + Translator.GetTrad("Arret du travail"), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                    
                    this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                    this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                    this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur");
                            })
                        );

                    return;
                }
            }
            }
            catch (Exception e)
            {
                Logger.error("Erreur durant la restauration de la machine virtuelle" + VMinfo.name + " : " + e.Message, ServiceEvent.Information, String.Empty);
                this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur") + " : " + e.Message;
                            })
                        );
                return;
            }

            // Working copy of the configuration text. The second pass rewrites file paths in this
            // string, and it is parsed back into doc afterwards.
            String xmlApdated = doc.InnerXml;
            String restoredXmlPath = String.Empty;

            // Second pass: copies every non-XML element from the backup folder to the target path
            // computed the same way as in the first pass. It also notes where the XML should be
            // written.
            foreach (HyperVElement element in VMinfo.fileList)
            {
                bool isXml = false;
                if (element.fileName.ToUpperInvariant().EndsWith(".xml".ToUpperInvariant())){
                    driveParent = String.Empty;
                    isXml = true;
                }else
                {
                    driveParent = element.destPath.Substring(element.destPath.LastIndexOf("\\") + 1) + "\\";
                }

                // Files with a drive type sit in the backup under path\Originalname\driveType\,
                // and all other files sit directly under path\Originalname\.
                if (element.driveType.Length > 0)
                    sourceFilePath = path + "\\" + VMinfo.Originalname + "\\" + element.driveType + "\\" + element.fileName;
                else
                    sourceFilePath = path + "\\" + VMinfo.Originalname + "\\" + element.fileName;

                try
                {
                    if (anotherPath.Length == 0)
                    {
                        originalFilePath = element.originalPath + "\\" + VMinfo.name + "\\" + driveParent + element.fileName;

                        // Create the directory
                        if (!Directory.Exists(element.originalPath + "\\" + VMinfo.name + "\\" + driveParent))
                            Directory.CreateDirectory(element.originalPath + "\\" + VMinfo.name + "\\" + driveParent);
                    }
                    else
                    {
                        originalFilePath = anotherPath + VMinfo.name + "\\" + driveParent + element.fileName;
                        if (!Directory.Exists(anotherPath + VMinfo.name + "\\" + driveParent))
                            Directory.CreateDirectory(anotherPath + VMinfo.name + "\\" + driveParent);
                    }

                    // The XML element is not copied. Its target path is kept so the rewritten
                    // document can be saved there afterwards.
                    if (!isXml)
                    {
                        Logger.message("Sauvegarde du fichier " + element.fileName , ServiceEvent.Information, String.Empty);

                        // The source is opened read-only through Alphaleonis.Win32.Filesystem and
                        // wrapped in ProgressStream, whose ProgressChanged event drives
                        // backup_ProgressChanged.
                        ProgressStream sourceStream = new ProgressStream(Alphaleonis.Win32.Filesystem.File.Open(sourceFilePath, System.IO.FileMode.Open, System.IO.FileAccess.Read));

                        FileStream destinationFile;
                        try
                        {
                            // Any existing target is deleted before it is recreated.
                            if (File.Exists(originalFilePath))
                                File.Delete(originalFilePath);
                            destinationFile = File.Create(originalFilePath);
                        }
                        catch
                        {
                            // If the destination cannot be created, the source stream is closed
                            // before the exception is rethrown to the per-element catch, which
                            // resets the UI and ends the run.
                            sourceStream.Close();
                            throw;
                        }
                        try
                        {
                            sourceStream.setMsToWait(1000);
                            sourceStream.ProgressChanged += new EventHandler<ProgressChangedEventArgs>(backup_ProgressChanged);
                            sourceStream.Seek(0, SeekOrigin.Begin);
                            this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = "Fichier " + element.fileName;
                            })
                            );

                            sourceStream.CopyTo(destinationFile);
                        }
                        finally
                        {
                            // Both streams are closed whether CopyTo completes or throws.
                            destinationFile.Close();
                            sourceStream.Close();
                        }
                    }
                    else
                    {
                        restoredXmlPath = originalFilePath;
                    }

                    // A plain, case-sensitive text replacement of originalPath\fileName with the
                    // new target throughout the XML. For originalPath "C:\VMs" and fileName
                    // "a.vhdx", every "C:\VMs\a.vhdx" becomes the new path. Paths written
                    // differently in the XML are left unchanged.
                    xmlApdated = xmlApdated.Replace(element.originalPath + "\\" + element.fileName, originalFilePath);
                }
                catch (Exception e)
                {
                    Logger.alert("Erreur durant la restauration de la machine virtuelle" + VMinfo.name + " : " + e.Message, ServiceEvent.Information, String.Empty);

                    this.startRestoreButton.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            startRestoreButton.IsEnabled = true;
                        })
                    );
                    this.progressBar.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            progressBar.Value = 0;
                        })
                    );
                    this.statusLabel.Dispatcher.Invoke(
                        (Action)(() =>
                        {
                            statusLabel.Content = Translator.GetTrad("Erreur") + " : " + e.Message;
                        })
                    );

                    return;
                }
            }
            // Important! Need to update the xml file with the new path

            try
            {
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = "Ecriture du fichier de configuration";
                            })
                        );

                // Reparsing checks that the rewritten text is still XML, and doc then holds the
                // updated content passed to RestoreFromBackup. If fileList had no XML element,
                // restoredXmlPath is still empty, Save throws, and the catch reports it.
                doc.LoadXml(xmlApdated);
                doc.Save(restoredXmlPath);

            }
            catch (Exception e)
            {
                Logger.error("Erreur durant l'écriture du fichier XML pour :" + VMinfo.name + " : " + e.Message, ServiceEvent.Information, String.Empty);
                this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur") + " : " + e.Message;
                            })
                        );

                return;
            }

            this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
            Logger.message("Fin de la sauvegarde.", ServiceEvent.Information, String.Empty);
            this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Travail en cours");
                            })
                        );


            // Progress budget for RestoreFromBackup: 7 fixed steps plus (n - 1) * 2 + 1 for n
            // files. With 4 files that is 7 + 6 + 1 = 14 JobProgress events for a full bar.
            this.countMax = 7;
            this.count = 0;
            this.countMax += (VMinfo.fileList.Count -1 ) * 2 + 1;

            Boolean doRestore = false;
            this.restoreSettingsCheckBox.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                Nullable<bool> tp = restoreSettingsCheckBox.IsChecked;
                                // IsChecked is nullable, so only an explicit true requests the
                                // settings restore. Both null and false count as not checked.
                                if ((tp.GetValueOrDefault()) && (tp.HasValue))
                                    doRestore = true;
                            })
                        );

            // Receives the rewritten document, the edited VMinfo, the destination root (empty for
            // original locations) and the checkbox choice. A false result is logged and marks the
            // run as failed.
            if (!HVClass.RestoreFromBackup(doc, VMinfo, anotherPath, doRestore))
            {
                Logger.error("The Restore Process Fail for " + VMinfo.name + ResourceStrings.xzs(-1037818716), ServiceEvent.Information, String.Empty);
                hadErrors = true;
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Erreur");
                            })
                        );
            }
            else
            {
                this.statusLabel.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                statusLabel.Content = Translator.GetTrad("Restauration terminée avec succès");
                            })
                        );
                Logger.message("Restauration terminée avec succès", ServiceEvent.Information, String.Empty);
            }

            // hadErrors covers both a failed RestoreFromBackup and any JobError event received
            // during the run, whose texts are in errorLog.
            if (hadErrors)
            {
                this.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                MessageBox.Show(this, Translator.GetTrad("Erreur") + " : " + errorLog.ToString(), Translator.GetTrad("Erreur"), MessageBoxButton.OK, MessageBoxImage.Error);
                            })
                        );
            }
            else
            {
                this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 100;
                            })
                        );
                this.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                MessageBox.Show(this, Translator.GetTrad("Restauration terminée avec succès"), Translator.GetTrad("Restauration terminée avec succès"), MessageBoxButton.OK, MessageBoxImage.Information);
                            })
                        );
                // Invoke is synchronous, so the success box has been dismissed before Close runs.
                // Closing raises Window_Closing, which unsubscribes from Logger.
                this.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                Close();
                            })
                        );
            }

            // Runs after either outcome and leaves the bar at zero with the start button enabled
            // for another run.
            this.progressBar.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                progressBar.Value = 0;
                            })
                        );
            Logger.message("Fin du job", ServiceEvent.Information, String.Empty);
            this.startRestoreButton.Dispatcher.Invoke(
                            (Action)(() =>
                            {
                                startRestoreButton.IsEnabled = true;
                            })
                        );
        }

        
    }
}
