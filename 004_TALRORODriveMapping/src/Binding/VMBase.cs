using System;
using System.Threading;
using System.Management;
using TALRORO.FileStreamCore;
using TALRORO.Common;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.Binding
{
    public class VMBase : BindableBase 
    {
        public EventHandler Loaded;
        public EventHandler Saved;
        public CancelEventHandler BeforeLoad;

        bool _isCanceled = false;
        public bool IsCanceled
        {
            get { return _isCanceled; }
            set { _isCanceled = value; }
        }

        bool _isLoaded = false;
        public bool IsLoaded
        {
            get { return _isLoaded; }
        }

        public VMBase():base()
        {
        }

        /// <summary>
        /// A call to new VMBase() binds to the parameterless constructor, not to this one.
        /// </summary>
        public VMBase(EventHandler eventLoaded = null):base()
        {
            if (eventLoaded != null)
                this.Loaded += eventLoaded;
        }

        public void Refresh()
        {
            // LoadData, and so the BeforeLoad and Loaded handlers, runs on a thread-pool thread.
            // Handlers must marshal to the UI thread themselves.
            ThreadPool.QueueUserWorkItem(delegate
            {
                LoadData();
            });
        }

        /// <summary>
        /// Loads the data.
        /// </summary>
        public void LoadData()
        {
            try
            {
                 // A canceled load leaves IsLoaded and the loaded data unchanged.
                 if (!DoBeforeLoadData())
                    return;

                // IsLoaded stays false while DoLoadData runs. It becomes true only if DoLoadData
                // returns normally. A throw is logged, and Loaded is not raised.
                _isLoaded = false;
                DoLoadData();
                _isLoaded = true;

                DoAfterLoadData();
            }
            catch (Exception ex)
            {
                TALRORO.Common.Util.LogUtil.LogError(ex);
            }
        }

        /// <summary>
        /// Does the before load data.
        /// </summary>
        protected virtual bool DoBeforeLoadData()
        {
            if (BeforeLoad != null)
            {
                // All handlers share one args object, so Canceled holds the last value any of them
                // set.
                CancelEventArg args = new CancelEventArg();
                BeforeLoad(this, args);

                if (args.Canceled)
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Does the load data.
        /// </summary>
        protected virtual void DoLoadData()
        {
        }

        /// <summary>
        /// Does the after load data.
        /// </summary>
        protected virtual void DoAfterLoadData()
        {
            if (Loaded != null)
            {
                Loaded(this, new EventArgs());

            }
        }

        /// <summary>
        /// Saves the data.
        /// </summary>
        public virtual void SaveData()
        {
            if (Saved != null)
            {
                Saved(this, new EventArgs());
            }
        }
    }
}
