using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Windows;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class ClassBase: IDisposable
    {
        protected bool isDisposed = false;

        // Use C# destructor syntax for finalization code.
        ~ClassBase()
        {
            // Finalizer path: disposing is false, so only unmanaged cleanup belongs there.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Take yourself off the Finalization queue 
            // to prevent finalization code for this object
            // from executing a second time.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Determines whether disposed the specified object.
        /// </summary>
        public bool IsDisposed 
        {
            get { return isDisposed; }
            set { isDisposed = value;  }
        }

        /// <summary>
        /// Overrides should call base so that IsDisposed becomes true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
           isDisposed = true;
        }

        /// <summary>
        /// Gets the value of the specified property on this instance.
        /// </summary>
        /// <param name="propertyname">The name of the property.</param>
        public object GetProperty(string propertyname)
        {
            try
            {
                // A public property of that name is read first, else a public field. A missing
                // name makes fi null; the exception is caught and null is returned. So null can
                // mean either "no such member" or "it holds null".
                PropertyInfo pi = this.GetType().GetProperty(propertyname);
                if (pi != null)
                    return pi.GetValue(this, null);
                FieldInfo fi = this.GetType().GetField(propertyname);
                return fi.GetValue(this);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Sets the value of the specified property on this instance.
        /// </summary>
        /// <param name="propertyname">The name of the property.</param>
        public void SetProperty(string propertyname, object value)
        {
            try
            {
                // A public property of that name is set first, else a public field. A missing
                // member or a value of the wrong type throws to the caller.
                PropertyInfo pi = this.GetType().GetProperty(propertyname);
                if (pi != null)
                {
                    pi.SetValue(this, value, null);
                    return;
                }
                FieldInfo fi = this.GetType().GetField(propertyname);
                fi.SetValue(this, value);
            }
            catch
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the array of the property names of this class within a string.
        /// </summary>
        /// <param name="withquotes">Whether the property name is quoted or not</param>
        public string GetProertyNamesString(bool withquotes = true)
        {
            try
            {
                FieldInfo[] flds1 = this.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public);
                
                // DeclaredOnly limits the list to public instance properties declared on the
                // runtime type itself. Inherited ones are left out.
                PropertyInfo[] flds = this.GetType().GetProperties(BindingFlags.Instance | 
                    BindingFlags.Public | BindingFlags.DeclaredOnly | BindingFlags.InvokeMethod);
                StringBuilder sb = new StringBuilder();
                foreach (PropertyInfo fi in flds)
                {
                    if (withquotes)
                        sb.Append("\"" + fi.Name + "\",");
                    else
                        sb.Append(fi.Name + ",");
                }

                // Drops the trailing comma: "Name,Size," becomes "Name,Size". With no properties
                // the length is 0, so Remove throws and string.Empty is returned.
                sb.Remove(sb.Length - 1, 1);

                return sb.ToString();
            }
            catch
            {
                return string.Empty;
            }
        }
    }
}
