using System;
using System.IO;

namespace PowerPhone.Helper
{
    /// <summary>
    /// Writes a log to a file.
    /// </summary>
    public class LogPayload
    {
        /// <summary>
        /// Writes the text to the file
        /// </summary>
        /// <returns>true when written, false when the file could not be written</returns>
        public bool WriteLog(string text, string fileName)
        {
            try
            {
                File.WriteAllText(fileName, text);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
