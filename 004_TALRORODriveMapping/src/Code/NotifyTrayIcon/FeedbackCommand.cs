using TALRORO.Common;
using System.Diagnostics;

namespace TALRORO.DriveMapping.Code.NotifyTrayIcon
{
    public class FeedbackCommand : CommandBase<FeedbackCommand>
    {
        public override void Execute(object parameter)
        {
            // Host and SessionID are read from WellaNoSystem.Instance each time the command runs.
            string url =string.Format( "Https://{0}/mobileapp/feedback/feedback.aspx?sesID={1}&Client=DMT", WellaNoSystem.Instance.Host, WellaNoSystem.Instance.SessionID);
            Process.Start(url);
        }
    }
}
