/*
 * Supplies the account balance for display: the VMBase load hook fetches it synchronously through
 * the APIUtil singleton, and Balance exposes the last value fetched.
 */
using System;
using System.Windows;
using TALRORO.APILibrary.API;
using TALRORO.WindowsPhoneDataEntities.MOD;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Binding;
using TALRORO.DriveMapping.Control;

namespace TALRORO.DriveMapping.ViewModel
{
    public class VMBasicInfo : VMBase
    {
        private AccountBalance balance = null;

        public VMBasicInfo() :
            base()
        {
        }

        public VMBasicInfo(EventHandler eventLoad=null):
            base(eventLoad)
        {
        }

        /// <summary>
        /// Runs as the VMBase load step and blocks until APIGetAccountBalanceSync returns.
        /// </summary>
        protected override void DoLoadData()
        {
            this.balance = Singleton<APIUtil>.Instance.APIGetAccountBalanceSync(true);
            return;
        }

        /// <summary>
        /// Stays null until the first load has completed.
        /// </summary>
        public AccountBalance Balance
        {
            get { return this.balance; }
        }
    }
}
