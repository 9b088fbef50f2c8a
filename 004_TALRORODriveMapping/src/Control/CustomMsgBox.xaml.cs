using System.Windows;
using TALRORO.DriveMapping.Code;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// The app's message box, in the frame of its windows: a message with OK, or with Yes and No.
    /// </summary>
    public partial class CustomMsgBox : WindowBase
    {
        /// <summary>
        /// Tags a window carries, e.g. the settings window.
        /// </summary>
        public enum TagValue
        {
            Setting = 1
        }

        private CustomMsgBox(string message, bool isYesOrNo, string yesText, string noText, int defaultButton)
        {
            _enableMin = false;
            InitializeComponent();
            tbMessage.Text = message;
            Loaded += (sender, e) =>
            {
                YesButton.Visibility = Visibility.Visible;
                YesButton.Content = string.IsNullOrEmpty(yesText) ? (isYesOrNo ? "Yes" : "OK") : yesText;
                YesButton.Click += (s, a) => DialogResult = true;
                if (isYesOrNo)
                {
                    NoButton.Visibility = Visibility.Visible;
                    NoButton.Content = string.IsNullOrEmpty(noText) ? "No" : noText;
                    NoButton.Click += (s, a) => DialogResult = false;
                }
                (defaultButton == 1 && isYesOrNo ? NoButton : YesButton).Focus();
            };
        }

        private static bool? ShowBox(CustomMsgBox box, Window owner)
        {
            if (owner != null && owner.IsVisible)
            {
                box.Owner = owner;
                box.WindowStartupLocation = WindowStartupLocation.CenterOwner;
            }
            else
                box.WindowStartupLocation = WindowStartupLocation.CenterScreen;
            return box.ShowDialog();
        }

        public static bool? Show(string message)
        {
            return Show(message, null);
        }

        public static bool? Show(string message, Window owner)
        {
            return ShowBox(new CustomMsgBox(message, false, "", "", 0), owner);
        }

        /// <summary>
        /// True for Yes. Empty button texts keep "Yes" and "No"; defaultButton 1 focuses No.
        /// </summary>
        public static bool? ShowYesOrNo(string message, Window owner, string yesText = "", string noText = "", int defaultButton = 0)
        {
            return ShowBox(new CustomMsgBox(message, true, yesText, noText, defaultButton), owner);
        }
    }
}
