/*
 * Serializable log entry that stamps its local creation time and formats itself as an indented
 * line with ID, millisecond timestamp, three-decimal seconds and message.
 */
using System;

namespace PRIRATIX.Modular.Log
{
    [Serializable]
    public class LogStep
    {
        public LogStep() { Time = DateTime.Now; }

        public LogStep(string message) { Time = DateTime.Now; Message = message; }

        public int ID { get; set; }
        public string Message { get; set; }
        public DateTime Time { get; private set; }
        public double Seconds { get; set; }

        public override string ToString()
        {
            // A leading CRLF and tab put each entry on its own line, so ID 3 and Seconds 1.5
            // render as "[3][...][1.500]".
            return string.Format("\r\n\t[{0}][{1:yyyy-MM-dd HH:mm:ss.fff}][{2:0.000}]\t{3}", ID, Time, Seconds, Message);
        }

    }
}
