namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// The camera plan of an account, as the server describes it.
    /// </summary>
    public class CameraAccountCameraSettings
    {
        public string UserName { get; set; }
        public string Email { get; set; }
        public string UserType { get; set; }
        public string MaximumCameraLicenses { get; set; }
        public string UsedCameraLicenses { get; set; }
        public string Resolution { get; set; }
        public string Frequency { get; set; }
        public string VideoUploadFrequency { get; set; }
        public string VideoClipDuration { get; set; }
        public string CashBalance { get; set; }
        public string Retention { get; set; }
        public string ExpirationDate { get; set; }
        public string IsFreePlan { get; set; }
    }
}
