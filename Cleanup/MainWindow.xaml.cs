/*
 * Provides the interactive cleanup dialog: the user confirms, optionally ticks the all-machines
 * option, and the window runs the cleanup on a worker thread. The window binds to its own
 * properties, and changes are announced through PropertyChanged. After startup a window hook
 * listens for the registered focus message that a duplicate instance posts, and brings this window
 * to the front. The wait cursor serves as the busy flag that blocks repeated OK and Cancel clicks.
 * Every successful path shows a completion message and then calls Environment.Exit.
 */
namespace Cleanup
{
    using System;
    using System.Security.Principal;
    using System.Threading;
    using System.Windows;
    using System.Windows.Automation;
    using System.Windows.Controls;
    using System.Windows.Input;    
    using System.Windows.Media;
    using System.Drawing;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    using Dazzle.Model;
    using Dazzle.DB;

    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// Backing fields for the bound properties; they should be changed only through the
        /// properties so the bindings get notified.
        /// </summary>
        Visibility _ShowAll;
        bool _DoAdmin;
        bool _EnableAdmin;

        /// <summary>
        /// Holds the cursor from before a cleanup started; it is put back only after a failed
        /// elevation.
        /// </summary>
        Cursor oldCursor = Cursors.Arrow;
        

        /// <summary>
        /// In high-contrast mode, replaces the styled colours of the named elements with the system
        /// window and text brushes.
        /// </summary>
        public void _508ColorSetting()
        {
            if (SystemParameters.HighContrast)
            {
                DialogBorder.Background = System.Windows.SystemColors.WindowBrush;
                Title.Foreground = System.Windows.SystemColors.WindowTextBrush;
                Description.Foreground = System.Windows.SystemColors.WindowTextBrush;
                Checkbox.Foreground = System.Windows.SystemColors.WindowTextBrush;
                AdminWarning.Foreground = System.Windows.SystemColors.WindowTextBrush;
                Warning.Foreground = System.Windows.SystemColors.WindowTextBrush;
                BottomBorder.Background = System.Windows.SystemColors.WindowBrush;
                OkButton.Foreground = System.Windows.SystemColors.WindowTextBrush;
                CancelButton.Foreground = System.Windows.SystemColors.WindowTextBrush;
            }         
        }

        public MainWindow()
        {
            InitializeComponent();
            _508ColorSetting();
            
            // Screen readers get a single accessible name made of the title, description and
            // warning text.
            string nameText = Resource.Title + " " + Resource.Description + " " + Resource.Warning;

            CleanupMainWindow.SetValue(AutomationProperties.NameProperty, nameText);


            // Bindings in the XAML resolve ShowAll, DoAdmin and EnableAdmin against this window.
            DataContext = this;

            // The all-machines option appears only when per-machine data exists and the config
            // allows it; the window grows to height 286 to make room for it.
            if (Control.HasPerMachineInstallOrSettings() && Dazzle.Config.AllowAllMachineReset)
            {
                ShowAll = Visibility.Visible;
                this.Height = 286;
            }
            else
            {
                ShowAll = Visibility.Collapsed;
            }
            EnableAdmin = true;
            OkButton.Focus();

            // Converts the system warning icon handle into a WPF image source for the Alert
            // element.
            System.Windows.Media.Imaging.BitmapSource imageSource = System.Windows.Interop.Imaging.CreateBitmapSourceFromHIcon(SystemIcons.Warning.Handle, System.Windows.Int32Rect.Empty, System.Windows.Media.Imaging.BitmapSizeOptions.FromEmptyOptions());
            Alert.Source = imageSource;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            // A window handle exists only from OnSourceInitialized onward, so the message hook is
            // attached here rather than in the constructor.
            var source = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            source.AddHook(this.WndProc);
        }


        public IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr iParam, ref bool handled)
        {
            // RegisterWindowMessage returns the same id for the same name across processes, so
            // this matches the id that App posts.
            int uMsg = (int)NativeMethods.RegisterWindowMessage("CleanupSetFocus");

            if (msg == uMsg)
            {
                Activate();
                handled = true;
            }
            else
            {
                handled = false;
            }
            // Returning zero with handled set to false leaves other messages to normal WPF
            // processing.
            return IntPtr.Zero;
        }

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged(string Property)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(Property));
            }
        }

        public Visibility ShowAll 
        { 
            get { return _ShowAll; }
            set { _ShowAll = value; OnPropertyChanged("ShowAll"); }
        }

        public bool DoAdmin
        {
            get { return _DoAdmin; }
            set { _DoAdmin = value; OnPropertyChanged("DoAdmin"); }
        }

        public bool EnableAdmin
        {
            get { return _EnableAdmin; }
            set { _EnableAdmin = value; OnPropertyChanged("EnableAdmin"); }
        }

        void HideWindow()
        {
            // Hide must run on the UI thread, so the call is marshalled through the dispatcher.
            Application.Current.Dispatcher.Invoke((Action)(() => { Hide(); }));          
        }

        // Pup up and error message
        void ShowMessage(bool hide, string msg, MessageBoxImage img)
        {
            // Invoke blocks the worker thread until the box closes and RestartSSP returns, so the
            // Environment.Exit that follows runs only after that.
            Application.Current.Dispatcher.Invoke((Action)(() =>
            {
                if (hide)
                {
                    Hide();
                }
               
                if (MessageBox.Show(this, msg, Resource.ObrotroReceiver, MessageBoxButton.OK, img) == MessageBoxResult.OK)
                {
                    Actions.RestartSSP();
                }
            }));
        }


        void DoCleanupUser()
        {
            // The cleanup runs off the UI thread so the window keeps repainting; a per-user
            // cleanup passes restart as false.
            Thread work = new Thread(new ThreadStart(() =>
                {
                    Control.Cleanup(false, false);
                    ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
                    Environment.Exit(0);
                })
            );
            work.Start();
        }

        void DoCleanupAll()
        {
            Thread work = new Thread(new ThreadStart(() =>
                {
                    if (Control.IsRunningAsAdmin)
                    {
                        // already admin, run process directly
                        Control.Cleanup(true, false);
                        ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
                        Environment.Exit(0);
                    }
                    else
                    {
                        // do the cleanup and exit this process
                        if (Control.SwitchToElevated("-asAdmin -cleanAll"))
                        {
                            ShowMessage(true, Resource.Complete, MessageBoxImage.Information);
                            Environment.Exit(0);
                        }
                        else
                        {
                            // Get out of waiting mode after a failed elevation
                            ShowMessage(false, Resource.ElevationFailed, MessageBoxImage.Error);
                            // Restoring the cursor clears the busy flag, so OK can be pressed
                            // again.
                            Application.Current.Dispatcher.Invoke((Action)(() => { this.Cursor = oldCursor; }));
                            return;
                        }
                    }
                })
            );
            
            work.Start();          
        }

        private void OkClick(object sender, RoutedEventArgs e)
        {
            // A wait cursor means a cleanup is already running, so the click is ignored.
            if (this.Cursor == Cursors.Wait)
            {
                return;
            }
            oldCursor = this.Cursor;
            this.Cursor = Cursors.Wait;

            if (DoAdmin)
            {
                DoCleanupAll();
            }
            else
            {
                DoCleanupUser();
            }
        }

        private void CancelClick(object sender, RoutedEventArgs e)
        {
            // Cancel is ignored while the cleanup runs; otherwise it ends the process.
            if (this.Cursor == Cursors.Wait)
            {
                return;
            }
            Environment.Exit(0);
        }

        /// <summary>
        /// A single converter is shared by both font properties.
        /// </summary>
        static System.Windows.Media.FontFamilyConverter _converter = new System.Windows.Media.FontFamilyConverter();

        public static System.Windows.Media.FontFamily TitleTextBoldFontFamily
        {
            get
            {
                // The resource string is parsed again on every read.
                return (System.Windows.Media.FontFamily)_converter.ConvertFromString(Resource.TitleTextBoldFontFace);
            }
        }

        public static System.Windows.Media.FontFamily TextFontFamily
        {
            get
            {
                return (System.Windows.Media.FontFamily)_converter.ConvertFromString(Resource.TextFontFace);
            }
        }
    }
}
