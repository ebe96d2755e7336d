/*
 * Loads a scaffold source file as a list of its lines, exposed through FileTxt. Any failure while
 * reading is printed to the console and leaves FileTxt null instead of throwing, so callers must
 * check for null.
 */
using System;
using System.Collections.Generic;

using System.IO;


namespace BELRETIX.Belrifen.Belrifen
{
    class Scaffold
    {
        List<String> cFileTxt;

        public System.Collections.Generic.List<string> FileTxt
        {
            get { return cFileTxt; }
        }

        public Scaffold(String filename)
        {
            try
            {
                cFileTxt = readScaffold(filename);
            }
            catch (Exception)
            {
                Console.WriteLine("Scaffold read failed.");
                cFileTxt = null;
            }
        }

        private List<String> readScaffold(String filename)
        {
            List<String> lines = new List<string>();

            try
            {
                // A missing file is turned into an exception so it goes through the same
                // report-and-rethrow path as an open or read error.
                if (!File.Exists(filename))
                    throw new Exception();

                StreamReader sr = new StreamReader(filename);

                while (!sr.EndOfStream)
                {
                    String line = sr.ReadLine();

                    lines.Add(line);
                }
                sr.Close();
                return lines;
            }
            catch (Exception e)
            {
                Console.WriteLine("Cannot open file: " + filename + ". You may not have permission to read the file, or it may be corrupt.\n\nReported error: " + e.Message);
                // Rethrown so that the constructor's catch prints its own message and sets the
                // text to null.
                throw e;
            }
        }
    }
}
