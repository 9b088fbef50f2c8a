/*
 * Keeps a two-way bindable IsTurnOn in step with an inner toggle. Setting the property checks or
 * unchecks the toggle through the property callback. A click on the toggle writes its state back
 * and relabels it ON or OFF.
 */
using System.Windows;
using System.Windows.Controls;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// An on/off switch; IsTurnOn is its state.
    /// </summary>
    public partial class ToggleSwitchButton : UserControl
    {
        public static readonly DependencyProperty IsTurnOnProperty = DependencyProperty.Register("IsTurnOn", typeof(bool), typeof(ToggleSwitchButton),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ToggleSwitchButton)d).toggle.IsChecked = (bool)e.NewValue));

        public ToggleSwitchButton()
        {
            InitializeComponent();
        }

        public bool IsTurnOn
        {
            get { return (bool)GetValue(IsTurnOnProperty); }
            set { SetValue(IsTurnOnProperty, value); }
        }

        private void toggle_Changed(object sender, RoutedEventArgs e)
        {
            // A null IsChecked counts as off.
            IsTurnOn = toggle.IsChecked == true;
            toggle.Content = IsTurnOn ? "ON" : "OFF";
        }
    }
}
