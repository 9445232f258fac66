/*
 * Appends text lines to a log file and can log an exception's source, message and help link, plus
 * those of its direct inner exception. Writes happen only when the two-argument constructor set
 * the active flag; otherwise each write call returns at once.
 */
using System;
using System.IO;

namespace Logger
{
    public class Logger
    {
        string filename;
        FileInfo file;
        /// <summary>
        /// Stays false unless the two-argument constructor sets it, and gates every write.
        /// </summary>
        bool active;
        public Logger()
        {

        }
        /// <summary>
        /// Creates the file if it is missing, but active stays false, so later writes do nothing.
        /// </summary>
        public Logger(string Filename)
        {
            filename = Filename;
            file = new FileInfo(filename);
            if (file.Exists == false)
            {
                file.CreateText().Close();
            }
        }
        public Logger(string Filename, Boolean Active)
        {
            filename = Filename;
            file = new FileInfo(filename);
            active = Active;
            // With Active false, a missing file is not created.
            if ((file.Exists == false) & Active)
            {
                file.CreateText().Close();
            }
        }
        public void ExceptionWrite(Exception ex)
        {
            if (active == false) { return; }

            Write("Exception logged");
            Write("ex.source:");
            Write(ex.Source);
            Write("ex.message");
            Write(ex.Message);
            Write("ex.helplink");
            Write(ex.HelpLink);
            // Only one level of inner exception is logged.
            if (ex.InnerException == null) { return; }
            Write("ex.innerexception.source");
            Write(ex.InnerException.Source);
            Write("ex.innerexception.message");
            Write(ex.InnerException.Message);
            Write("ex.innerexception.helplink");
            Write(ex.InnerException.HelpLink);
        }
        public void Write(string text)
        {
            if (active == false) { return; }
            // Each call reopens the file and appends one line; AppendAllText creates the file if
            // it is absent.
            File.AppendAllText(filename, text + Environment.NewLine);
        }




    }
}
