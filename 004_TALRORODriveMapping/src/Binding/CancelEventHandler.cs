/*
 * Signature of VMBase.BeforeLoad; handlers set e.Canceled to true to skip loading.
 */
namespace TALRORO.DriveMapping.Binding
{
    public delegate void CancelEventHandler(object sender, CancelEventArg e);
}
