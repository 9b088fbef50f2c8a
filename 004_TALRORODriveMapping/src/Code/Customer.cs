/*
 * Holds the signed-in customer's profile as one shared object. It derives from
 * Singleton<Customer>, so Customer.Instance creates it once through reflection and then calls
 * Initilize, which sets Username and Password to "Test". Each property setter stores its value and
 * then raises PropertyChanged with the property's name, even when the value is unchanged, so WPF
 * bindings refresh. FirstName, LastName and HomeNumber read back "N/A" for null or empty values.
 * UserTypeFullDescription turns the one-letter UserType code into display text.
 */
using System.ComponentModel;
using System;

namespace TALRORO.DriveMapping.Code
{
    public class Customer : TALRORO.DriveMapping.Code.Singleton<Customer>, System.ComponentModel.INotifyPropertyChanged
    {
        #region fields

        /// <summary>
        /// Backing fields for the notifying properties. Writing them directly instead of through
        /// the properties raises no PropertyChanged, so bound views would not refresh.
        /// </summary>
        private string username;
        private string firstname;
        private string lastname;
        private string homenumber;
        /// <summary>
        /// Password, CustomerID and the group fields are plain public fields, so changing them
        /// raises no PropertyChanged.
        /// </summary>
        public string Password;
        private string emailAddr;

        public long CustomerID;
        public long GroupID, SubGroupID;
        public string GroupNameBelongsTo, SubGroupNameBelongsTo;
        private string userType;
        #endregion fields

        #region properties

        public String Username
        {
            get { return username; }
            set
            {
                username = value;
                NotifyPropertyChange("Username");
            }
        }

        public String FirstName
        {
            get
            {
                // The stored value is kept exactly as set, and only the getter substitutes.
                // Setting "" and reading it back gives "N/A", not the empty string.
                if (string.IsNullOrEmpty(firstname))
                    return "N/A";
                else
                    return firstname;
            }
            set
            {
                firstname = value;
                NotifyPropertyChange("FirstName");
            }
        }

        public String LastName
        {
            get
            {
                if (string.IsNullOrEmpty(lastname))
                    return "N/A";
                else
                    return lastname;
            }
            set
            {
                lastname = value;
                NotifyPropertyChange("LastName");
            }
        }

        public String HomeNumber
        {
            get
            {
                if (string.IsNullOrEmpty(homenumber))
                    return "N/A";
                else
                    return homenumber;
            }
            set
            {
                homenumber = value;
                NotifyPropertyChange("HomeNumber");
            }
        }

        public String EmailAddr
        {
            get { return emailAddr; }
            set
            {
                emailAddr = value;
                NotifyPropertyChange("EmailAddr");
            }
        }

        public String UserType
        {
            get
            {
                return userType;
            }
            set
            {
                userType = value;
                NotifyPropertyChange("UserType");
            }
        }

        /// <summary>
        /// Matches the code exactly and case-sensitively. Null or empty gives "", each listed
        /// letter gives its text, and any other value, such as "f" or "X", falls through to
        /// "Error".
        /// </summary>
        public String UserTypeFullDescription
        {
            get
            {
                string typeFullDescription = "Error";
                if (string.IsNullOrEmpty(userType))
                {
                    typeFullDescription = "";
                }
                else if (userType.Equals("F"))
                {
                    typeFullDescription = "Free User";
                }
                else if (UserType.Equals("P"))
                {
                    typeFullDescription = "Paid User";
                }
                else if (userType.Equals("T"))
                {
                    typeFullDescription = "True User";
                }
                else if (userType.Equals("G"))
                {
                    typeFullDescription = "Free Group Administrator";
                }
                else if (userType.Equals("H"))
                {
                    typeFullDescription = "True Group Administrator";
                }
                else if (userType.Equals("I"))
                {
                    typeFullDescription = "Paid Group Administrator";
                }
                else if (userType.Equals("J"))
                {
                    typeFullDescription = "Free Sub Group Administrator";
                }
                else if (userType.Equals("K"))
                {
                    typeFullDescription = "True Sub Group Administrator";
                }
                else if (userType.Equals("L"))
                {
                    typeFullDescription = "Paid Sub Group Administrator";
                }
                else if (userType.Equals("V"))
                {
                    typeFullDescription = "Vendor User";
                }
                return typeFullDescription;
            }
        }

        #endregion properties

        #region constructors
        /// <summary>
        /// Singleton&lt;T&gt;.Instance calls this through reflection right after construction,
        /// before the instance is stored and handed out. The Username setter still raises
        /// PropertyChanged here, but only if a handler is already attached.
        /// </summary>
        protected override void Initilize()
        {
            Username = "Test";
            Password = "Test";
        }
        #endregion constructors

        #region INotifyPropertyChanged 成員

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// Notify the change of the property
        /// </summary>
        /// <param name="propertyName"></param>
        private void NotifyPropertyChange(string propertyName)
        {
            // The null check keeps setters from throwing when nothing is subscribed.
            if (PropertyChanged != null)
                PropertyChanged(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        #endregion INotifyPropertyChanged 成員
    }
}
