/*
 * Three parsing stages, numbered zero to two in declared order.
 */
using System.IO.Pipes;
using System.Runtime.Serialization.Json;
using System.Windows;

namespace TALRORO.DriveMapping.Code
{
    internal enum ParsingStage
    {
        NotSarted,
        Parsing,
        Ended
    }
}
