/*
 * Collects trace output in memory and appends it to a file in batches. Write and WriteLine only
 * add strings to a pending list under one lock. Flush, and Close through it, take that list out
 * and write it while holding a second lock only around the file access, so callers of Write never
 * wait on disk I/O.
 */
namespace DataLayer
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;

    class BufferedTextWriterTraceListener : TraceListener
    {
        private string _targetFile;
        private List<string> _pendingMessages = new List<string>();
        private readonly object _bufferLock = new object();
        private readonly object _fileLock = new object();

        public BufferedTextWriterTraceListener(string targetFile)
        {
            _targetFile = targetFile;
        }

        public override void Write(string message)
        {
            lock(_bufferLock)
            {
                _pendingMessages.Add(message);
            }
        }

        public override void WriteLine(string message)
        {
            this.Write(message + "\r\n");
        }

        /// <summary>
        /// The list is copied and cleared under _bufferLock, so anything written during the file
        /// write lands in the emptied list for the next flush; the status argument is not read.
        /// </summary>
        private void WriteBufferedMessages(object status)
        {
            List<string> copy;
            lock (_bufferLock)
            {
                if (_pendingMessages.Count == 0)
                {
                    return;
                }
                copy = new List<string>(_pendingMessages);
                _pendingMessages.Clear();
            }
            int tries = 0;
            do
            {
                try
                {
                    lock (_fileLock)
                    {
                        using (FileStream fs = new FileStream(_targetFile, FileMode.Append, FileAccess.Write))
                        using (StreamWriter sw = new StreamWriter(fs))
                            foreach (string message in copy)
                                sw.Write(message);
                    }
                    break;
                }
                catch (IOException)
                {
                    // The new name keeps the directory and puts a fresh GUID in front of the file
                    // name, e.g. app.log becomes <guid>app.log. _targetFile keeps this name for
                    // every later flush, and the notice goes at the front of the batch.
                    tries++; 
                    string newFilename = Path.GetFileName(_targetFile);
                    string directory = Path.GetDirectoryName(_targetFile);
                    newFilename = Guid.NewGuid() + newFilename;
                    _targetFile = Path.Combine(directory, newFilename);
                    copy.Insert(0, "Log file locked. New file name: " + _targetFile + "\r\n");
                }
                catch 
                {
                    // Any other exception ends the loop and the batch is discarded, as it is after
                    // a third IOException.
                    break;
                }
            }
            while (tries < 3);
        }

        public override void Flush()
        {
            WriteBufferedMessages(null);
            base.Flush();
        }

        public override void Close()
        {
            Flush();
            base.Close();
        }
    }
}
