/*
 * Code-behind for the main window: shows a logo decoded from an embedded resource and guards
 * window closing. When the view model reports an update in progress, the user must confirm before
 * the window closes. The camera connection is closed only when the close actually goes ahead.
 */
using System.IO;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DsCamUpdater.Models;

namespace DsCamUpdater
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Set Logo Image
            SetLogoImage();
        }

        /// <summary>
        /// Logo Imageの設定
        /// </summary>
        private void SetLogoImage()
        {
            // Manifest resource names are the default namespace plus folder and file, joined by
            // dots. The name must match exactly, or the stream is null.
            string imagePath = "DsCamUpdater.Resource.bellerio_logo.png";
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            Assembly assembly = Assembly.GetExecutingAssembly();
            Stream resource = assembly.GetManifestResourceStream(imagePath);
            bitmap.StreamSource = resource;
            bitmap.EndInit();
            this.LogoImage.Source = bitmap;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (this.ViewModel.IsUpdating)
            {
                MessageBoxResult result = MessageBox.Show("Are you sure you want to cancel the update?\r\n" +
                                                          "The camera may not work properly.", "Warning",
                                                  MessageBoxButton.YesNo, MessageBoxImage.Warning);
                // Any answer other than Yes cancels the close and keeps the window open.
                if (result != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                }
            }
            if (!e.Cancel)
            {
                CamControl.Instance.MainWindowClosing();
            }
        }
    }
}
