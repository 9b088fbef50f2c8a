/*
 * Bundles a call's outcome: flag, typed value, stream, status code and description (empty by
 * default).
 */
using System.IO;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class FuncResult<T>
    {
        public bool Result;
        public T ObjValue;
        public Stream GotDataToServer;
        public int status;

        public string Description = string.Empty;
    }
}
