/*
 * Writes time-stamped entries to a text file that is opened on the first write, either appended to
 * or recreated. In append mode, a file already longer than MaxSize is trimmed from the front at
 * open time. The newest entries are kept, starting at an entry boundary.
 */
using System;
using System.IO;


namespace VirtualV1
{
    public class Log
    {
        StreamWriter logStream = null;
        string fileName = null;
        private bool append = true;
        private bool initialized = false;
        private long maxSize = 128*1024; //128K

        public Log(string fileName, bool append)
        {
            this.fileName = fileName;
            this.append = append;
        }

        public string FileName
        {
            get { return fileName; }
        }

        public long MaxSize
        {
            get { return maxSize; }
            set { maxSize = value; }
        }

        public void Initialize()
        {
            try
            {                
                if (append)
                {
                    FileInfo fileInfo = new FileInfo(fileName);

                    if (fileInfo.Exists && fileInfo.Length > maxSize)
                    {
                        Random random = new Random();
                        // The old file is moved to a randomly numbered temp name, and its first
                        // Length minus maxSize characters are skipped. With a length of 140000 and
                        // the 131072 default, temp holds 8929 chars, of which 8928 are read.
                        string tmpFileName = fileName + ".tmp" + random.Next(99999999);
                        File.Delete(tmpFileName);
                        fileInfo.MoveTo(tmpFileName);
                        StreamReader origReader = File.OpenText(tmpFileName);
                        char[] temp = new char[fileInfo.Length - maxSize + 1];
                        origReader.Read(temp, 0, temp.Length - 1);
                        // Skipping through the next blank line lands on an entry start. Each entry
                        // opens with a newline and WriteLine ends with one, so entries are
                        // separated by an empty line.
                        while (!string.IsNullOrEmpty(origReader.ReadLine())) {; }
                        logStream = File.CreateText(fileName);
                        logStream.Write(origReader.ReadToEnd());
                        origReader.Close();
                        // After MoveTo, fileInfo names the temp file, so this removes the temp
                        // copy once the rest has been copied.
                        fileInfo.Delete();
                    }
                    else
                    {
                        logStream = File.AppendText(fileName);
                    }
                }
                else
                {
                    logStream = File.CreateText(fileName);
                }
                logStream.AutoFlush = true;
            }
            catch (Exception)
            {
                logStream = null;
            }
            // This is set even when opening failed, so the open is not retried and later writes
            // are dropped.
            initialized = true;
        }

        public void Write(Object message)
        {
            if(!initialized)
                Initialize();
            
            if(logStream != null)
                logStream.Write(DateString +  message.ToString());
        }

        public void WriteLine(Object message)
        {
            Write(message.ToString() + "\n");
        }

        /// <summary>
        /// After Close the stream is null while initialized stays true, so any later Write is
        /// ignored rather than reopening the file.
        /// </summary>
        public void Close()
        {
            try
            {
                if (logStream != null)
                {
                    this.WriteLine("Closing Log");
                    logStream.Close();
                    logStream = null;
                }
            }
            catch (Exception)
            {
            }
        }
        
        public virtual string DateString
        {
            get
            {
                return "\n" + DateTime.Now.ToString("MM/dd/yy HH:mm:ss.ff") + ":\n";
            }
        }


    }
}
