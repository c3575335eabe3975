/*
 * Appends one line of text to a named file in the working directory, returning true on success, or
 * printing any exception to the console and returning false.
 */
using System;
using System.IO;

namespace VALVIVO2._0;

public static class WriteLogFile
{
    public static bool WriteLog(string strFileName, string strMessage)
    {
        try
        {
            // FileMode.Append creates the file if it is missing and writes at its end, so each
            // call adds one new line.
            FileStream ObjFilestream = new FileStream(string.Format("{0}\\{1}", ".", strFileName), FileMode.Append, FileAccess.Write);
            StreamWriter ObjStreamWriter = new StreamWriter(ObjFilestream);
            ObjStreamWriter.WriteLine(strMessage);
            ObjStreamWriter.Close();
            ObjFilestream.Close();
            return true;
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex.ToString());
            return false;
        }
    }
}
