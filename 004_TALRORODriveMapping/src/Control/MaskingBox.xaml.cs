using System.Threading;
using System.Windows;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// The overlay a window shows while it waits: a message, and a Cancel button when the work
    /// can be cancelled through TokenOfCancellation.
    /// </summary>
    public partial class MaskingBox : Window
    {
        private CancellationTokenSource tokenOfCancellation;

        public MaskingBox()
        {
            InitializeComponent();
        }

        public string Message
        {
            get { return tbMessage.Text; }
            set { tbMessage.Text = value; }
        }

        public CancellationTokenSource TokenOfCancellation
        {
            get { return tokenOfCancellation; }
            set
            {
                tokenOfCancellation = value;
                btnCancel.Visibility = value == null ? Visibility.Collapsed : Visibility.Visible;
            }
        }

        /// <summary>
        /// Shows the overlay centred on its owner.
        /// </summary>
        public void ShowWindow()
        {
            if (Owner != null)
            {
                Left = Owner.Left + (Owner.ActualWidth - Width) / 2;
                Top = Owner.Top + (Owner.ActualHeight - Height) / 2;
            }
            else
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            Show();
        }

        public void HideWindow()
        {
            Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (tokenOfCancellation != null)
                tokenOfCancellation.Cancel();
            btnCancel.IsEnabled = false;
        }
    }
}
