/*
 * Debug log object that Scale hands to each of its senders; Write checks its private StreamWriter
 * for null.
 */
namespace PelbeTec
{
    using System;
    using System.IO;

    public class LogDEBUG
    {
        private System.IO.StreamWriter Log;

        public LogDEBUG()
        {
        }

        ~LogDEBUG()
        {
        }

        public void Write(String stBuffer)
        {
            if (null != Log) {
            }
        }
    }
}
