/*
 * Carries a Canceled flag; when a BeforeLoad handler sets it true, VMBase.LoadData stops before
 * any loading.
 */
using System;

namespace TALRORO.DriveMapping.Binding
{
    public class CancelEventArg : EventArgs
    {
        public bool Canceled { get; set; }
    }
}
