/*
 * Shows whether a task is running. Setting Status chooses a caption and a colour suffix, puts the
 * caption in statusLabel and loads the matching dot icon into imgStatus. The setter stores
 * nothing, so the status cannot be read back from the control.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using TALRORO.FileStreamCore.Monitor;
using TALRORO.Common.Util;

namespace TALRORO.LiveFileStream.Control
{
    /// <summary>
    /// Interaction logic for TaskStatus.xaml
    /// </summary>
    public partial class TaskStatus : UserControl
    {
        public TaskStatus()
        {
            InitializeComponent();
        }

        public RunningStatus Status
        {
            set
            {
                string text = "";
                string imgPath = "";
                switch (value) {
                    case RunningStatus.RUNNING:
                        text = "The task is running";
                        imgPath = "green";
                        break;
                    case RunningStatus.STOPPED:
                        text = "The task stopped";
                        imgPath = "red";
                        break;
                }
                this.statusLabel.Text = text;
                // RUNNING gives "dot_green.png" and STOPPED gives "dot_red.png". Any other status
                // leaves imgPath empty, which gives "dot_.png" and an empty label.
                BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/LiveFileStream;component/Assets/Icons/dot_" + imgPath + ".png"));
                this.imgStatus.Source = image;
            }
        }
    }
}
