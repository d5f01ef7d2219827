/*
 * Keeps one lazily created logger that writes each message to the console and, once a writer has
 * been assigned through OutputLogFile, to that writer as well; Shutdown flushes and closes the
 * writer.
 */
using System;
using System.IO;

namespace CheckOSAN
{
    class Logger
    {
        private TextWriter _outputLogFile;

        private static Logger _instance;
        public static Logger Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new Logger();
                }
                return _instance;
            }
        }

        public TextWriter OutputLogFile
        {
            set { _outputLogFile = value; }
        }

        public void Shutdown()
        {
            if (_outputLogFile != null)
            {
                _outputLogFile.Flush();
                _outputLogFile.Close();
            }
        }

        public void Print(string text, params object[] args)
        {
            Console.WriteLine(text, args);
            if (_outputLogFile != null)
            {
                // Messages printed before a writer is assigned reach only the console, so the log
                // file holds just the lines from that point on.
                _outputLogFile.WriteLine(text, args);
            }
        }
    }
}
