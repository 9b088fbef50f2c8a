/*
 * A bindable set of connection settings: an FTP host, a port, and stream and thumbnail API
 * strings. Each of these four properties passes its update through the inherited SetProperty,
 * giving its own name explicitly.
 */
namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class UrlSettings : BindableBase
    {
        private string ftpHosting;
        private string portNum;
        private string streamAPI;
        private string thumbAPI;

        /// <summary>
        /// Unlike the four string properties, this auto-property bypasses SetProperty, so changing
        /// it gets no base-class handling.
        /// </summary>
        public bool AutoDetectCamera { get; set; }

        public string FTPHosting
        {
            get
            {
                return this.ftpHosting;
            }
            set
            {
                // The name strings are literals, so they must be kept in step by hand if a
                // property is renamed.
                base.SetProperty<string>(ref this.ftpHosting, value, "FTPHosting");
            }
        }

        /// <summary>
        /// The port is kept as a string, so no numeric range is checked here.
        /// </summary>
        public string PortNum
        {
            get
            {
                return this.portNum;
            }
            set
            {
                base.SetProperty<string>(ref this.portNum, value, "PortNum");
            }
        }

        public string StreamAPI
        {
            get
            {
                return this.streamAPI;
            }
            set
            {
                base.SetProperty<string>(ref this.streamAPI, value, "StreamAPI");
            }
        }

        public string ThumbAPI
        {
            get
            {
                return this.thumbAPI;
            }
            set
            {
                base.SetProperty<string>(ref this.thumbAPI, value, "ThumbAPI");
            }
        }
    }
}
