/*
 * Shows the direction of a sync task. Setting TypeOfTask picks a caption and an icon name, writes
 * the caption to statusLabel and loads the matching icon from the application's packed assets into
 * imgStatus. The property has only a setter, so the control keeps no task type that can be read
 * back.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using TALRORO.FileStreamCore.Monitor;
using TALRORO.Common.Util;

namespace TALRORO.LiveFileStream.Control
{
    /// <summary>
    /// Interaction logic for TaskType.xaml
    /// </summary>
    public partial class SyncTaskType : UserControl
    {
        public SyncTaskType()
        {
            InitializeComponent();
        }

        public TaskType TypeOfTask
        {
            set
            {
                string text = "";
                string imgPath = "";
                // Any TaskType other than DOWNLOADING or UPLOADING leaves both strings empty, so
                // the label is cleared and the icon URI ends in "/Icons/.png".
                switch (value) {
                    case TaskType.DOWNLOADING: 
                        text = "Download WellaNo cloud files to local folder.";
                        imgPath = "down";
                        break;
                    case TaskType.UPLOADING:
                        text = "Upload local files to WellaNo Cloud.";
                        imgPath = "up";
                        break;
                }
                this.statusLabel.Text = text;
                BitmapImage image = new BitmapImage(new Uri("pack://application:,,,/LiveFileStream;component/Assets/Icons/" + imgPath + ".png"));
                this.imgStatus.Source = image;
            }
        }
    }
}
