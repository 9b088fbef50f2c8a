/*
 * Groups one WebRequest with a wait handle and with a success flag and description for that
 * request.
 */
using System.Net;
using System.Threading;

namespace TALRORO.APILibrary.MOD
{
    internal class AsyhObject
    {
        public WebRequest webRequest { get; set; }

        public EventWaitHandle wait { get; set; }

        public bool Result { get; set; }

        public string Description { get; set; }
    }
}
