/*
 * Gives the main window a shared view model that holds two empty-at-start observable lists of
 * DirInfo, one for mapped drives and one for drives on the server.
 */
using System.Collections.ObjectModel;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV;

namespace TALRORO.DriveMapping.ViewModel
{
    public class MainWindowViewModel
    {
        private static MainWindowViewModel mainVM;

        /// <summary>
        /// Creates the instance on its first read. Because the constructor is public, other
        /// separate instances can also be created.
        /// </summary>
        public static MainWindowViewModel GetInstance
        {
            get
            {
                if (mainVM == null)
                {
                    lock (m_lock)
                    {
                        mainVM = new MainWindowViewModel();
                    }
                }
                return mainVM;
            }
        }

        public MainWindowViewModel()
        {
            // ObservableCollection raises change notifications, so bound WPF lists update as items
            // are added or removed.
            MappedDriveList = new ObservableCollection<DirInfo>();
            ServerDriveList = new ObservableCollection<DirInfo>();
        }

        public ObservableCollection<DirInfo> MappedDriveList { get; set; }

        public ObservableCollection<DirInfo> ServerDriveList { get; set; }

        private static object m_lock = new object();
    }
}
