/*
 * Appends one line to a named file in the current working directory, returning false instead of
 * throwing.
 */
using System;
using System.IO;

namespace MelmeDex
{
    public static class WriteLogFile
    {
        public static bool WriteLog(string strFileName, string strMessage)
        {
            try
            {
                // Append mode creates a missing file and writes after existing content.
                FileStream objFilestream = new FileStream(string.Format("{0}\\{1}", @".", strFileName), FileMode.Append, FileAccess.Write);

                StreamWriter objStreamWriter = new StreamWriter(objFilestream);

                objStreamWriter.WriteLine(strMessage);

                objStreamWriter.Close();

                objFilestream.Close();

                return true;
            }
            catch (Exception ex)
            {
                // Any failure, such as a locked file, is printed and becomes false.
                Console.WriteLine(ex.ToString());

                return false;
            }
        }
    }
}
