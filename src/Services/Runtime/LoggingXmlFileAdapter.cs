using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Drawing.Design;
using System.Text;
using System.Xml;
using System.Windows.Forms.Design;
using System.Timers;
using Agilent.TMDeveloper.ComponentModel;
using Agilent.TMDeveloper.ComponentModel.Services.Runtime;
using Agilent.TMDeveloper.ComponentModel.Services.Utility;
using Agilent.TMDeveloper.ComponentModel.Exceptions;
using Agilent.TMAdapters.Standard.Properties;

namespace Agilent.TMAdapters.Services.Runtime
{
    /// <summary>
    /// Results output adapter to an XML file
    /// </summary>
    public class LoggingXmlFileAdapter : ResultsAdapter
    {
        #region Editor C# Internal
        private class LoggingFilenameConverter : AdapterDirectoryNameConverter
        {
            protected override string GetSuffix()
            {
                // The converter appends this path; it matches the tail of c_defaultFilename.
                return "Results\\TmLogFile.xml";

            }
        }
        #endregion

        #region Constructor

        /// <summary>
        /// Default constructor
        /// </summary>
        public LoggingXmlFileAdapter()
        {
        }

        #endregion

        #region Public C# Methods
        /// <summary>
        /// Call by Meas Service when a trace must be written
        /// </summary>
        /// <param name="timeStamp">Time of trace operation</param>
        /// <param name="category">Category of tracing operation</param>
        /// <param name="subcategory">Subcategory of tracing operation</param>
        /// <param name="level">Trace level</param>
        /// <param name="message">Text to write into the trace</param>
        /// <param name="exception">Descriptor of an exception thrown by caller, or null</param>
        /// <param name="callerLocator">Locator string indicating caller of write function, or null</param>
        /// <param name="stackFrame">The StackFrame of the caller, or null</param>
        /// <param name="newLine">true if a new-line should be written into the trace after the trace record</param>
        public override void WriteTrace(
            DateTime timeStamp,
            string category,
            string subcategory,
            TmTraceLevel level,
            string message,
            Exception exception,
            String callerLocator,
            StackFrame stackFrame,
            bool newLine)
        {
            // Get out of here right away if logging is disabled
            if (m_isLogging)
            {
                // Write the trace record
                lock (m_writeLock)
                try
                {
                    // Lazily allocate the results file
                    if (m_xmlWriter == null)
                    {
                        this.OpenLog();
                    }

                    CreateLogElement(
                        timeStamp,
                        category,
                        subcategory,
                        level,
                        message,
                        exception,
                        callerLocator,
                        stackFrame);

                    ++m_numberOfEntriesSinceLastFlush;

                    // In case the timer isn't firing, ensure that the file is flushed
                    if (m_numberOfEntriesSinceLastFlush >= m_numberOfEntriesThreshold)
                    {
                       // Reaching FlushThreshold forces a full WriteBuffer even if the timer never
                       // fires. A threshold of 0 or less makes every trace do so.
                       WriteBuffer();
                    }
                    else if (this.FlushOnEachTrace)
                    {
                        // This plain flush pushes the entry to disk, but the closing tag it
                        // overwrote is not rewritten until the next WriteBuffer.
                        m_xmlWriter.Flush();
                    }
                }
                catch (XmlException e)
                {
                    // Keeps the XML line and position in the message. Any other failure, including
                    // opening the file, is wrapped below.
                    throw new ResultsXmlSerializationException(String.Format(Resources.ResultsXmlSerialization, GetDecodedFilename(), e.LineNumber, e.LinePosition), e);
                }
                catch (Exception e)
                {
                    throw new ResultsSerializationException(String.Format(Resources.ResultsSerialization, GetDecodedFilename()), e);
                }

                // Restart the timer again (the time between this trace message and the next one should be the wait period)
                this.StartTimer();
            }
        }
        #endregion

        #region Private/Protected C# Internal

        /// <summary>
        /// Clean up any resources being used by the adapter
        /// </summary>
        /// <param name="disposing">true if called from IDisposable.Dispose. false if called from within destructor</param>
        protected override void Dispose(bool disposing)
        {
            // The log is closed before the timer is disposed, and both happen only when disposing.
            if(disposing)
            {
                // Close the log file
                CloseLog();

                if (m_timer != null)
                {
                    // Tear down the timer
                    m_timer.Stop();
                    m_timer.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Writes the last 'clean' string in the buffer, and resets the stream to the previous clean string before writing the next string.
        /// This method has the side effect of repositioning the stream to wherever the file was prior to the method being called.
        /// </summary>
        private void WriteBuffer()
        {
            if (m_xmlWriter == null)
            {
                return;
            }

            try
            {
                // The timer is stopped for the write and restarted afterwards, so the next timed
                // flush comes a full interval later. If an exception is thrown it stays stopped
                // until a later WriteTrace succeeds.
                StopTimer();

                // Each flush writes the closing tag, flushes, then seeks back over its 13 bytes
                // (ASCII, so chars equal bytes in UTF-8). The file on disk then ends with
                // </LogSession>, and the next entry overwrites that tag. The lock is re-entrant,
                // so callers that already hold it do not block here.
                lock(m_writeLock)
                {
                    // The next string that will be written into the file
                    this.m_xmlWriter.WriteRaw(c_EndTags);

                    // Output the end of the file
                    m_xmlWriter.Flush();

                    // Move the stream back, to begin overwriting with the next element.
                    m_xmlWriter.BaseStream.Seek(-c_EndTags.Length, System.IO.SeekOrigin.End);

                    // Clear the counters
                    this.m_numberOfEntriesSinceLastFlush = 0;
                    this.m_lastFlushTime = DateTime.Now;

                    // Length includes the closing tag just flushed. The check runs only on a
                    // flush, so a file can pass SplitFileSize by up to one flush's worth of
                    // entries.
                    if ((CanSplitFile == true) &&
                        (m_xmlWriter.BaseStream.Length >= m_splitFileSize))
                    {
                        // This closes the writer, so the next WriteTrace finds m_xmlWriter null
                        // and opens a fresh file under the original name.
                        BackupAndResetStream();
                    }
                }

                StartTimer();
            }
            catch (XmlException e)
            {
                throw new ResultsXmlSerializationException(String.Format(Resources.ResultsXmlSerialization, GetDecodedFilename(), e.LineNumber, e.LinePosition), e);
            }
            catch (Exception e)
            {
                throw new ResultsSerializationException(String.Format(Resources.ResultsSerialization, GetDecodedFilename()), e);
            }
        }

        private void BackupAndResetStream()
        {
            // Close the existing file
            CloseLog();

            // Move the existing file to a new filename (with index) to indicate this limit-of-filesize event
            int index = 0;
            // Take the lowest unused index, so an existing split file is never overwritten.
            while (System.IO.File.Exists(GetBackupFileName(index)))
                ++index;
            System.IO.File.Move(GetDecodedFilename(), GetBackupFileName(index));
        }

        private string GetBackupFileName(Int32 index)
        {
            String baseFilename = GetDecodedFilename();

            String dirname = System.IO.Path.GetDirectoryName(baseFilename);
            String filename = System.IO.Path.GetFileNameWithoutExtension(baseFilename);
            String extension = System.IO.Path.GetExtension(baseFilename);

            String indexFormatter = "D3";

            StringBuilder newFilename = new StringBuilder();
            String stem = filename + "_split_";

            if (extension.Length > 0)
                newFilename.AppendFormat("{0}{1}{2}", stem, index.ToString(indexFormatter), extension);
            else
                newFilename.AppendFormat("{0}{1}", stem, index.ToString(indexFormatter));

            return System.IO.Path.Combine(dirname, newFilename.ToString());
        }

        private void CreateLogElement(DateTime timeStamp, string category, string subCategory, TmTraceLevel level, string message, Exception exception, String callerLocator, StackFrame stackFrame)
        {
            if (m_xmlWriter == null)
            {
                return;
            }

            m_xmlWriter.WriteStartElement("LogEntry");

            // Only milliseconds are zero-padded: 3:05:07.042 is written as "3:5:7.042", after the
            // short date in the current culture.
            String timestampText = String.Format("{0} {1}:{2}:{3}.{4:D3}", timeStamp.ToShortDateString(), timeStamp.Hour, timeStamp.Minute, timeStamp.Second, timeStamp.Millisecond);
            m_xmlWriter.WriteElementString(c_TimeStamp, timestampText);
            m_xmlWriter.WriteElementString(c_Level, level.ToString());
            // With escaping on, message must not be null, because Escape calls IndexOfAny on it.
            m_xmlWriter.WriteElementString(c_Message, EscapeSpecialCharacters ? Escape(message) : message);

            // Get the trace caller
            m_xmlWriter.WriteElementString(c_Caller, callerLocator);

            // Get the trace category
            m_xmlWriter.WriteElementString(c_Category, category);
            m_xmlWriter.WriteElementString(c_SubCategory, subCategory);

            if (exception != null)
            {
                m_xmlWriter.WriteStartElement(c_Exception);

                if (exception.TargetSite != null)
                {
                    m_xmlWriter.WriteElementString(c_ExceptionTargetSite, exception.TargetSite.ToString());
                }
                m_xmlWriter.WriteElementString(c_ExceptionSource, exception.Source);
                m_xmlWriter.WriteElementString(c_ExceptionStackTrace, exception.StackTrace);
                m_xmlWriter.WriteElementString(c_ExceptionMessage, exception.Message);

                // Only the inner exception's message is recorded, one level deep.
                if (exception.InnerException != null)
                {
                    m_xmlWriter.WriteElementString(c_ExceptionInnerException, exception.InnerException.Message);
                }
                m_xmlWriter.WriteEndElement();
            }

            if (stackFrame != null)
            {
                m_xmlWriter.WriteStartElement(c_StackFrame);

                // GetFileName is null and the line and column are 0 when no debug symbols are
                // available.
                m_xmlWriter.WriteElementString(c_StackFrameMethod, stackFrame.GetMethod().Name);
                m_xmlWriter.WriteElementString(c_StackFrameFileName, stackFrame.GetFileName());
                m_xmlWriter.WriteElementString(c_StackFrameFileNumber, stackFrame.GetFileLineNumber().ToString());
                m_xmlWriter.WriteElementString(c_StackFrameColumnNumber, stackFrame.GetFileColumnNumber().ToString());

                m_xmlWriter.WriteEndElement();
            }

            m_xmlWriter.WriteEndElement();
        }

        /// <summary>
        /// Turns CR, LF and tab into the two-character sequences \r, \n and \t. Backslashes already
        /// in the text are left as they are. A message of a, CR, LF, b (four characters) becomes
        /// the six characters a\r\nb.
        /// </summary>
        private string Escape(string message)
        {
            // We only need to do anything if the string contains special characters
            if (message.IndexOfAny(new char[] { '\r', '\n', '\t' }) == -1)
            {
                return message;
            }

            StringBuilder result = new StringBuilder();
            for (int i = 0; i < message.Length; ++i)
            {
                char c = message[i];
                if (c == '\r')
                {
                    result.Append("\\r");
                }
                else if (c == '\n')
                {
                    result.Append("\\n");
                }
                else if (c == '\t')
                {
                    result.Append("\\t");
                }
                else
                {
                    result.Append(c);
                }
            }

            return result.ToString();
        }

        private void CloseLog()
        {
            StopTimer();

            // Taking the lock waits for any write in progress before the writer is closed.
            lock (m_writeLock)
            {
                if (m_xmlWriter == null)
                {
                    return;
                }

                m_xmlWriter.Flush();
                m_xmlWriter.Close();
                // A null writer is what makes the next WriteTrace reopen the file.
                m_xmlWriter = null;
            }
        }

        private void OpenLog()
        {
            // The folder is created on first use.
            if (!Directory.Exists(Path.GetDirectoryName(GetDecodedFilename())))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(GetDecodedFilename()));
            }

            // OpenOrCreate keeps an existing log, so a new session continues it instead of
            // replacing it.
            FileStream fileStream = new FileStream(GetDecodedFilename(), FileMode.OpenOrCreate, FileAccess.ReadWrite);
            fileStream.Seek(0, SeekOrigin.End);
            m_xmlWriter = new XmlTextWriter(fileStream, Encoding.UTF8);
            m_xmlWriter.Formatting = Formatting.Indented;
            m_xmlWriter.Indentation = 4;

            // A position of 0 after seeking to the end means the file is new or empty.
            long fileEnd = m_xmlWriter.BaseStream.Position;
            if (fileEnd == 0)
            {
                // For a new empty file, write the declaration and open LogSession. WriteBuffer
                // then adds the closing tag at once, so the file is well-formed before any entry.
                m_xmlWriter.WriteStartDocument();
                m_xmlWriter.WriteStartElement("LogSession");
                this.WriteBuffer();
            }
            else
            {
                // For an existing file, step back over the closing tag plus one byte, 14 bytes in
                // all. The header written next only puts the writer into element state so LogEntry
                // elements are accepted. SetLength then cuts everything after fileEnd, including
                // that header.
                fileEnd = m_xmlWriter.BaseStream.Seek(-(c_EndTags.Length + 1), System.IO.SeekOrigin.End);
                m_xmlWriter.WriteStartDocument();
                m_xmlWriter.WriteStartElement("LogSession");
                m_xmlWriter.Flush();
                m_xmlWriter.BaseStream.Seek(fileEnd, System.IO.SeekOrigin.End);
                m_xmlWriter.BaseStream.SetLength(fileEnd);
                this.WriteBuffer();
            }
        }

        private void StartTimer()
        {
            if (m_timer == null)
            {
                // If the timer manages itself, we cannot guarantee that a specific environment will consistently receive the timer event.
                // (MDAbort will not call Dispose in a timer event (expected), but will call Dispose when the packet next calls TmLog, even
                // if this is called from a different thread).
                m_timer = new System.Timers.Timer(m_flushInterval);
                m_timer.Elapsed += new ElapsedEventHandler(m_timer_Elapsed);
                // The timer is one-shot, firing once per Start. Elapsed runs on a thread-pool
                // thread, hence the lock in m_timer_Elapsed.
                m_timer.AutoReset = false;
            }
            m_timer.Start();
        }

        private void StopTimer()
        {
            if (m_timer != null)
            {
                m_timer.Stop();
            }
        }

        /// <summary>
        /// Flushes pending entries once FlushInterval has passed. If the log was closed,
        /// WriteBuffer returns at once on the null writer.
        /// </summary>
        void m_timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            lock (m_writeLock)
            {
                this.WriteBuffer();
            }
        }
        #endregion

        #region Configuration Properties

        /// <summary>
        /// The name of the file containing results data; must be a valid
        /// file name. The filename should include the XML extension.
        /// </summary>
        [Editor(typeof(FileNameEditor), typeof(UITypeEditor))]
        [TypeConverter(typeof(LoggingFilenameConverter))]
        [System.ComponentModel.DefaultValue(c_defaultFilename)]
        public string Filename
        {
            set
            {
                String checkedName = CommonDirectories.CheckPath(value, false);

                // Only a real path change closes the log; the new file is opened on the next
                // trace.
                if (checkedName != m_filename)
                {
                    CloseLog();
                    m_filename = checkedName;
                }
            }

            get { return m_filename; }
        }

        /// <summary>
        /// True if results should be logged at Trace Packet execution.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public Boolean IsLogging
        {
            set
            {
                m_isLogging = value;
                // Turning logging off closes the file; turning it on opens nothing until the first
                // trace.
                if (!m_isLogging)
                {
                    CloseLog();
                }
            }
            get { return m_isLogging; }
        }

        /// <summary>
        /// Duration in milliseconds between explicit Flushes of the log.
        /// </summary>
        [System.ComponentModel.DefaultValue(30000L)]
        public long FlushInterval
        {
            set
            {
                m_flushInterval = value;
                // A timer that already exists picks up the new interval too.
                if (m_timer != null)
                {
                    m_timer.Interval = m_flushInterval;
                }
            }
            get { return m_flushInterval; }
        }

        /// <summary>
        /// Number of writes before Flushing to a file.
        /// </summary>
        [System.ComponentModel.DefaultValue(1000)]
        public int FlushThreshold
        {
            set { m_numberOfEntriesThreshold = value; }
            get { return m_numberOfEntriesThreshold; }
        }

        /// <summary>
        /// Ceiling on size before TmLogFile.xml will be split off to *_split_00X.xml.
        /// </summary>
        [System.ComponentModel.DefaultValue(500*1024L)]
        public Int64 SplitFileSize
        {
            set
            {
                // Zero or negative sizes are rejected. The default is 500*1024 = 512000 bytes.
                if (value <= 0)
                    throw new ArgumentOutOfRangeException("Invalid maximum file size");

                m_splitFileSize = value;
            }
            get { return m_splitFileSize; }
        }

        /// <summary>
        /// True to split the file when the split file threshold is reached.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public Boolean CanSplitFile { set; get; }

        /// <summary>
        /// True to flush the results file to disk immediately after a trace line has been output
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public Boolean FlushOnEachTrace { set; get; }
		
        /// <summary>
        /// True to convert carriage returns, new lines, and tab line endings to their 
        /// appropriate escape characters.
        /// </summary>
        [System.ComponentModel.DefaultValue(false)]
        public Boolean EscapeSpecialCharacters { set; get; }
        #endregion

        #region Private/Protected Members

        private String GetDecodedFilename()
        {
            // The stored name may hold a token such as {TmDeveloperData}, as the default does;
            // file operations use the decoded path.
            return CommonDirectories.DecodeDirectoryName(m_filename);
        }

        private String m_filename = c_defaultFilename;
        private Boolean m_isLogging;
        private Int64 m_flushInterval = 30000;
        private Int32 m_numberOfEntriesThreshold = 1000;
        private Int64 m_splitFileSize = 500*1024;
        
        private Int32 m_numberOfEntriesSinceLastFlush;
        private System.DateTime m_lastFlushTime;
        
        private Timer m_timer = null;

        // Write lock gets the xml file lock
        private readonly object m_writeLock = new object();
        private XmlTextWriter m_xmlWriter = null;

        private const string c_defaultFilename = "{TmDeveloperData}\\Results\\TmLogFile.xml";
        private const string c_EndTags = "</LogSession>";

        private const string c_TimeStamp = "TimeStamp";
        private const string c_Level = "Level";
        private const string c_Message = "Message";
        private const string c_Caller = "Caller";
        private const string c_Category = "Category";
        private const string c_SubCategory = "Subcategory";
        private const string c_Exception = "Exception";
        private const string c_ExceptionTargetSite = "TargetSite";
        private const string c_ExceptionSource = "Source";
        private const string c_ExceptionStackTrace = "StackTrace";
        private const string c_ExceptionMessage = "Message";
        private const string c_ExceptionInnerException = "InnerException";
        private const string c_StackFrame = "StackFrame";
        private const string c_StackFrameMethod = "Method";
        private const string c_StackFrameFileName = "FileName";
        private const string c_StackFrameFileNumber = "FileNumber";
        private const string c_StackFrameColumnNumber = "ColumnNumber";

        #endregion
    }
}
