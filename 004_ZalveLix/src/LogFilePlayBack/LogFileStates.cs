/*
 * Playback states numbered from zero in declared order, so None is the default.
 */
using System.Xml.Serialization;

namespace LogFilePlayBack
{
    public enum LogFileStates
    {
        None,
        Playing,
        Paused,
        Stopped,
        Done,
        Starting
    }
}
