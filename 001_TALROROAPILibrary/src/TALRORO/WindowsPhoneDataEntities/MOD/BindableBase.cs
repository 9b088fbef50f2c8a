using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class BindableBase : ClassBase, INotifyPropertyChanged
    {
        #region Events
        public event PropertyChangedEventHandler PropertyChanged;
        #endregion

        #region Helpers
        /// <summary>
        /// Sets the property.
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="storage">The property set.</param>
        /// <param name="value">The property value.</param>
        /// <param name="propertyName">Name of the property.</param>
        /// <returns>true if property has changed</returns>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName= null)
        {
            // object.Equals also handles null on either side. When the values are equal, no event
            // fires and false is returned.
            if (object.Equals(storage, value)) return false;
            
            storage = value;
            // Raised after storage is updated, so handlers read the new value. A null name tells
            // WPF that every property changed.
            NotifyPropertyChange(propertyName);

            return true;
        }
        #endregion

        protected void NotifyPropertyChange(string propertyName = null)
        {
            // The local copy stops an unsubscribe between the null check and the call from causing
            // a NullReferenceException.
            PropertyChangedEventHandler handler =  PropertyChanged;
            if (handler!= null)
            {
                try
                {
                    handler(this, new PropertyChangedEventArgs(propertyName));
                }
                catch
                {
                    // This happens when the control has passed garbage collection or calling PropertyChange from a non-main thread.
                }
            }
        }
    }
}
