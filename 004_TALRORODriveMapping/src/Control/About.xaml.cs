using System.Reflection;
using System.Windows;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// The product's name, version and copyright.
    /// </summary>
    public partial class About : WindowBase
    {
        private About()
        {
            _enableMin = false;
            InitializeComponent();
            tbProduct.Text = GetResString("SysTitle");
            tbVersion.Text = "Version " + Assembly.GetEntryAssembly().GetName().Version.ToString(4);
            ResellerInfo reseller = WebDAVSystem.Instance.resellerInfo;
            tbCopyright.Text = reseller != null && !string.IsNullOrEmpty(reseller.CopyRight) ? reseller.CopyRight : GetResString("SysCopyright");
        }

        public static void Show(Window owner)
        {
            About about = new About();
            about.Owner = owner;
            about.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // Modal: returns once the box is closed.
            about.ShowDialog();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
