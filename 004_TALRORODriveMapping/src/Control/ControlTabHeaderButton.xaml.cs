/*
 * A tab-header user control that shows a text label and styles itself by hover and selection
 * state. The IsSelected dependency property drives SetSelectState, which keeps the private
 * _isSelected flag in step and, on selection, clears IsSelected on every sibling header in the
 * same parent Panel, so one header in a row stays selected. A left click sets IsSelected, the
 * hover handlers change colours only while unselected, and SelectedEvent is raised after a header
 * becomes selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace TALRORO.DriveMapping.Control
{
    /// <summary>
    /// Interaction logic for ControlTabHeaderButton.xaml
    /// </summary>
    public partial class ControlTabHeaderButton : UserControl
    {
        public ControlTabHeaderButton()
        {
            InitializeComponent();
            // Starts with an opaque light-grey border brush; the hover and selected states later
            // replace it with bluish brushes.
            BorderBrush = new SolidColorBrush(new Color() { A = 255, R = 0xcc, G = 0xcc, B = 0xcc });
        }

        private string title;

        public string Title
        {
            get { return title; }
            set { title = value; }
        }

        #region Text Property

        public string Text
        {
            get { return GetValue(TextProperty).ToString(); }
            set { SetValue(TextProperty, value); }
        }

        public static readonly DependencyProperty TextProperty = DependencyProperty.Register("Text", typeof(string), typeof(ControlTabHeaderButton), new PropertyMetadata("", TextProperty_Changed));

        /// <summary>
        /// Copies each new Text value into the txt element; if the new value is null its ToString
        /// throws and the empty catch leaves txt unchanged.
        /// </summary>
        private static void TextProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var o = d as ControlTabHeaderButton;
            if (o != null)
            {
                try
                {
                    o.txt.Text = e.NewValue.ToString();
                }
                catch
                { }
            }
        }
        #endregion

        #region Margin Property

        public Thickness TextMargin
        {
            get { return (Thickness)GetValue(TextMarginProperty); }
            set { SetValue(TextMarginProperty, value); }
        }

        public static readonly DependencyProperty TextMarginProperty = DependencyProperty.Register("TextMargin", typeof(Thickness), typeof(ControlTabHeaderButton), new PropertyMetadata(new Thickness(0), TextMargin_Changed));

        private static void TextMargin_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var o = d as ControlTabHeaderButton;
            if (o != null)
            {
                try
                {
                    o.txt.Margin = (Thickness)e.NewValue;
                }
                catch
                { }
            }
        }
        #endregion

        #region IsSelected 属性

        public bool IsSelected
        {
            get { return (bool)GetValue(IsSelectedProperty); }
            set { SetValue(IsSelectedProperty, value); }
        }

        public static readonly DependencyProperty IsSelectedProperty = DependencyProperty.Register("IsSelected", typeof(bool), typeof(ControlTabHeaderButton), new PropertyMetadata(false, IsSelectedProperty_Changed));

        /// <summary>
        /// WPF calls this only when the value actually changes, so setting IsSelected to its
        /// current value neither restyles the header nor raises SelectedEvent.
        /// </summary>
        private static void IsSelectedProperty_Changed(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var o = d as ControlTabHeaderButton;
            if (o != null)
            {
                o.SetSelectState((bool)e.NewValue);
            }
        }
        #endregion


        /// <summary>
        /// Mirror of IsSelected, set only in SetSelectState and read by the mouse handlers so
        /// hovering leaves a selected header's look alone.
        /// </summary>
        private bool _isSelected;

        protected override void OnMouseEnter(MouseEventArgs e)
        {
            if (!_isSelected)
            {
                this.Background = new SolidColorBrush(Colors.White);
                this.BorderBrush = new SolidColorBrush(new Color() { A = 255, R = 163, G = 184, B = 204 });
                BorderThickness = new Thickness(1, 1, 1, 1);
            }
            base.OnMouseEnter(e);
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            if (!_isSelected)
            {
                this.Background = new SolidColorBrush(Colors.Transparent);
                BorderThickness = new Thickness(0);
            }
            base.OnMouseLeave(e);
        }

        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // Setting IsSelected runs IsSelectedProperty_Changed, which does the selection work;
            // clicking an already selected header adds nothing.
            if (!_isSelected)
            {
                IsSelected = true;
            }
            base.OnMouseLeftButtonDown(e);
        }

        public event EventHandler SelectedEvent;

        private void SetSelectState(bool value)
        {
            _isSelected = value;

            try
            {
                if (_isSelected)
                {
                    // Each sibling set to false runs its own SetSelectState(false), clearing its
                    // backgrounds and border. If Parent is not a Panel, the as-cast gives null,
                    // the loop throws, and the catch skips this header's styling and
                    // SelectedEvent.
                    foreach (UIElement c in (this.Parent as Panel).Children)
                    {
                        var o = c as ControlTabHeaderButton;
                        if (o != null && o != this)
                        {
                            o.IsSelected = false;
                        }
                    }
                    // Styled and announced once, after every sibling is cleared.
                    border.Background = new SolidColorBrush(new System.Windows.Media.Color() { A = 255, R = 224, G = 235, B = 255 });
                    BorderThickness = new Thickness(1, 1, 1, 1);
                    BorderBrush = new SolidColorBrush(new Color() { A = 255, R = 163, G = 177, B = 204 });
                    // Raised only on the change to selected; deselection raises no event.
                    if (SelectedEvent != null)
                    {
                        SelectedEvent(this, new EventArgs());
                    }
                }
                else
                {
                    // Deselection clears both the control's and the inner border's backgrounds and
                    // the border width, but leaves BorderBrush as last set, so a later hover
                    // applies its own brush again.
                    this.Background = new SolidColorBrush(Colors.Transparent);
                    border.Background = new SolidColorBrush(Colors.Transparent);
                    BorderThickness = new Thickness(0);
                }
            }
            catch
            { }
        }
    }
}
