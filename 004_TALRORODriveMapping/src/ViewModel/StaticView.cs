/*
 * Keeps one static instance each of VMBasicInfo and VMSettings for the whole app. Callers register
 * a loaded handler through the Initial methods: a missing instance is built with the handler and
 * loaded, while an existing one gets the handler added and called at once. InitialAll clears both
 * first, so it always rebuilds them.
 */
using System;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.ViewModel
{
    public class StaticView
    {
        public static VMBasicInfo vmBasicInfo;
        public static VMSettings vmSettings;

        public static void InitialAll(EventHandler vmBasicInfoLoaded, EventHandler vmSettingsLoaded)
        {
            // Clearing both fields makes the calls below build and load fresh instances, even when
            // loaded ones already exist.
            vmBasicInfo = null;
            vmSettings = null;
            InitialvmBasicInfo(vmBasicInfoLoaded);
            InitialvmSettings(vmSettingsLoaded);
        }

        /// <summary>
        /// On reuse, the handler is added to Loaded and also called immediately, so it runs now and
        /// again on any later load of the same instance.
        /// </summary>
        public static void InitialvmBasicInfo(EventHandler loaded)
        {
            if (vmBasicInfo == null)
            {
                vmBasicInfo = new VMBasicInfo(loaded);
                vmBasicInfo.Refresh();
            }
            else
            {
                vmBasicInfo.Loaded += loaded;
                loaded(vmBasicInfo, new EventArgs());
            }
        }

        /// <summary>
        /// Works the same way as InitialvmBasicInfo, but loads through LoadData instead of Refresh.
        /// </summary>
        public static void InitialvmSettings(EventHandler loaded)
        {
            if (vmSettings == null)
            {
                vmSettings = new VMSettings(loaded);
                vmSettings.LoadData();
            }
            else
            {
                vmSettings.Loaded += loaded;
                loaded(vmSettings, new EventArgs());
            }
        }
    }
}
