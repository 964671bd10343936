using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics.Tracing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace LandaRia
{
	/// <summary>
	/// Summary description for Log.
	/// </summary>
	public class MELRADEXLog : IDisposable
  {
    internal Guid UniqueId = Guid.NewGuid();
    public bool AllowTaskSwitchHeaders { get; set; } = true; // Allow insert of task headers

    // Log File Values
    private static string s_DefaultLogFolder;
    private string m_LogFolder = ""; // use a local default rather than from m_cMELRADEX
    public bool UseTaskKey { get; set; } = true; // Allow messages to be included per Task
    public bool StartFileNameWithDate { get; set; } = true; // Just so it can be set true when creating file traces
    private readonly MELRADEXBase m_cMELRADEX;
    private string m_LogFileNamePrefix;
    private string m_LogFileNameExtension;
    private string m_LogFullPath;
    private LogWriter m_LogWriter;
    /// <summary>
    /// Created lazily under a lock on the owning MELRADEX object, so every thread gets the same
    /// mutex. Dispose sets _LogLock to null. Code that may run after disposal checks _LogLock,
    /// because reading this property would create a new mutex.
    /// </summary>
    private Mutex m_LogLock
    {
      get
      {
        lock (m_cMELRADEX)
        {
          if (_LogLock == null)
          {
            _LogLock = new Mutex(false);
          }
          return _LogLock;
        }
      }
    }
    /// <summary>
    /// Read directly only for null checks that mean "not disposed". Use m_LogLock to acquire it.
    /// </summary>
    private Mutex _LogLock; // lock to handle their being template parents logging from various child threads

    private bool m_IncludeTimeStamp = false;
    private bool m_IncludeDurations = false;
    private decimal m_LogFileSize = 0m;
    /// <summary>
    /// 100 MB, counted in characters written, including 2 for each line break.
    /// </summary>
    private static readonly decimal m_MaxLogFileSize = 100 * 1024 * 1024;
    private bool m_TraceMemory = false;
    private bool m_FlushingBuffers = false;

    // Wrap trace fields
    private string[] m_WrapTrace;
    private string m_WrapTraceStartLocation;
    private int m_WrapTraceStart;
    private DateTime m_LastDateDisplayed = MELRADEXBase.DBDateZero;
    private int m_NumWrapTraces = 0;

    // For thread options
    private Dictionary<string, TaskOptions> m_TaskOptionList = new Dictionary<string, TaskOptions>(StringComparer.Ordinal);
    private class SavedLine
    {
      public string LogTaskId { get; set; }
      public string SessionId { get; set; }
      public string TaskKey { get; set; }
      public string ThreadIdDisplay { get; set; }
      public string LogLine { get; set; }
    }
    private class TaskOptions
    {
      public Queue<SavedLine> TaskBufferedLines { get; set; }
      public int TaskBufferedLinesMax { get; set; }
      public string TaskKey { get; set; }
      public string ThreadIdDisplay { get; set; }
      public Stopwatch LastLineStopwatch { get; set; }
    }

    // Flush every X lines by default
    public static bool AllowBufferedLines { get; set; } = true;
    public static int DefaultBufferedLinesMax { get; } = 30;

    // handle the wrapped list trace
    private int m_WrapTraceNext = -1; // enabled after call to LogStart specifying a large trace
    private bool m_SplittingTrace = false;
    private bool m_GenerateInfoLines = true;

    // To control the tracking of what threads write to the log file they own
    private Dictionary<int, bool> m_ThreadLogging;
    private readonly object m_ThreadLoggingLock = new object();

    private string _Title;
    private bool m_Disposing;
    private Guid _ClassGuid = Guid.NewGuid();

    public static bool LogHandleCount { get; set; }

    public bool AllowInactiveClose { get; set; } = false; // False by default so that you can create the log earlier with a chosen path, prefix, extension


    public MELRADEXLog(MELRADEXBase cMELRADEX, string Folder = "", string FileNamePrefix = "AppLog", string FileNameExtension = ".MELRADEX_Log")
    {
      m_cMELRADEX = cMELRADEX;
      if (string.IsNullOrWhiteSpace(Folder))
        LogFolder = s_DefaultLogFolder; // Seems to cause problems in services - maybe because it is changed to \\ at dcom start
      else
        LogFolder = Folder;
      LogFileNamePrefix = FileNamePrefix;
      LogFileNameExtension = FileNameExtension;
    }

    /// <summary>Create an MELRADEXLog object.  Normally you would just create one in an MELRADEXBase class, and then use its LogStart method to open the text log file.</summary>
    /// <param name="p_cMELRADEX">The MELRADEX class we should be monitoring.</param>
    /// <param name="Folder">The Folder to hold the log file.</param>
    /// <param name="FileNamePrefix">The leading part of the log file name.  A date and time followed by the last 8 characters of the MELRADEX_ProgramName will be attached.</param>
    /// <param name="FileNameExtension">The extension to tag to the file name.  Defaults to .log which is typically associated with Wordpad.
    /// A common alternative is .txt that is associated with the Notepad editor.  Very large log files will cause Wordpad to crash.</param>
    /// <param name="StartFileNameWithDate">True to put date and time at first of file name instead of as requested with FileNamePrefix</param>
    public MELRADEXLog(MELRADEXBase cMELRADEX, string Folder, string FileNamePrefix, string FileNameExtension, bool StartFileNameWithDate)
    {
      m_cMELRADEX = cMELRADEX;
      LogFolder = Folder;
      LogFileNamePrefix = FileNamePrefix;
      LogFileNameExtension = FileNameExtension;
      this.StartFileNameWithDate = StartFileNameWithDate;
    }

    public string Title
    {
      get
      {
        return _Title;
      }
      set
      {
        // A null title and an empty title count as equal, so clearing an already empty title
        // writes nothing.
        if ((value ?? "") != (_Title ?? ""))
        {
          _Title = value;
          if (!string.IsNullOrWhiteSpace(_Title) && m_GenerateInfoLines)
            InsertMsg(Environment.NewLine + "Title=" + Title + Environment.NewLine, true, true);
        }
      }
    }

    internal Guid ClassGuid
    {
      get
      {
        return _ClassGuid;
      }
    }

    private string GetCurrentTaskKey()
    {
      if (UseTaskKey)
        return m_cMELRADEX.CurrentTaskKey();
      return "";
    }

    public int DetailLevel { get; set; }

    // LogFolder
    /// <summary>Set or Get the folder where MELRADEXProcess messages will be saved.</summary>
    public string LogFolder
    {
      get
      {
        // A folder set to a single backslash is reported as empty. OpenLogFile then picks a
        // default folder.
        if (m_LogFolder == "\\") // Need this since changed to \\ in dcom
          return "";
        else
          return m_LogFolder;
      }
      set
      {
        // Only values at least 2 characters long that start with a drive letter ("C:") or a UNC
        // prefix ("\\") are taken. Anything else, including null or empty, is ignored and leaves
        // the folder unchanged.
        value = (value ?? "").Trim(' ');
        if (value.Length >= 2)
        {
          if (value.Substring(1, 1) == ":" || value.StartsWith("\\\\"))
          {
            value = m_cMELRADEX.MELRADEX_BackslashAtEnd(value);
            // Do not set folder from background \\ service when running as SYSTEM
            if (value.StartsWith("\\\\") && Environment.UserName.ToUpperInvariant() == "SYSTEM")
            {
              return;
            }
            // Save default as into static memory shared by all classes loaded and was called before value has ever been set by mainline
            if (string.IsNullOrWhiteSpace(s_DefaultLogFolder))
              s_DefaultLogFolder = value;
            // The comparison ignores case, so changing only the case of the path never reopens the
            // file.
            if (value.ToUpperInvariant() != m_LogFolder.ToUpperInvariant()) // they may just be diffeent by case
            {
              // An open log is closed and restarted in the new folder, with a line written on each
              // side of the switch.
              if (LogIsOpen()) // Close and reopen in new location
              {
                InsertMsg("Closing trace to change to new trace folder: " + value, true, true);
                LogStop(); // Close file in prior location
                string priorFolder = m_LogFolder;
                m_LogFolder = value;
                LogStart(true);
                InsertMsg("Trace folder changed from: " + priorFolder, true, true);
              }
              else
                m_LogFolder = value; // Just switch if not open
            }
          }
        }
      }
    }

    // LogFileNamePrefix
    /// <summary>The file name we use is in the form "{LogFolder}{LogFileNamePrefix} {Today:yymmdd HHMMSS}{MELRADEX_LogFileNameExtension}".</summary>
    public string LogFileNamePrefix
    {
      get
      {
        return m_LogFileNamePrefix;
      }
      set
      {
        m_LogFileNamePrefix = m_cMELRADEX.ForceValidFileName(value);
      }
    }

    // LogFileNameExtension
    /// <summary>The file name we use is in the form "{LogFolder}{LogFileNamePrefix} {Today:yymmdd HHMMSS}{MELRADEX_LogFileNameExtension}".
    /// This defaults to .MELRADEX_Log when not specified, since that is typically what most apps log are seen in.  You can always open a trace file
    /// in Excel regardless and e.g. Notepad works too with HH:mm:ss.sss leading time stamp and size on the header line.</summary>
    public string LogFileNameExtension
    {
      get
      {
        return m_LogFileNameExtension;
      }
      set
      {
        m_LogFileNameExtension = m_cMELRADEX.ForceValidFileName(value);
        // The extension is made to start with a dot, so "txt" becomes ".txt".
        if (!m_LogFileNameExtension.StartsWith("."))
          m_LogFileNameExtension = "." + m_LogFileNameExtension;
      }
    }

    internal int BufferedLineCount { get; set; } = 0;

    public bool LogIsActive
    {
      get
      {
        // Active means a file is open or lines are going into the ring buffer.
        return m_LogWriter != null || m_WrapTraceNext >= 0;
      }
    }

    /// <summary>True to start the log file.  If the log file is already open, this clears the wrap trace queue.</summary>
    /// <param name="GenerateInfoLines">True for standard logging, and false to suppress most headers and creation of info display lines.</param>
    /// <param name="WrapTraceSize">Typically 0 to disable wrap traces (when 0 the log is opened and collects all entries until LogStop()).
    /// A non-zero also disables opening of the log until DumpWrapTrace is called to do so.</param>
    /// <returns>True if the wrap trace is Enabled and not opened.  False does not indicate failure</returns>
    /// <returns>True to indicate the process should continue operating (raising of errors that depend on logging should be suppressed if this returns False)</returns>
    public bool LogStart(bool GenerateInfoLines, int WrapTraceSize)
    {
      return LogStart(false, false, GenerateInfoLines, WrapTraceSize);
    }

    /// <summary>True to start the log file.  If the log file is already open, this clears the wrap trace queue.</summary>
    /// <param name="IncludeTimeStamp">True to include the current time and 'dur' duration for lines writen by MELRADEXLog.InsertMsg.</param>
    /// <param name="IncludeDurations">True to include the current time and 'dur' duration for lines writen by MELRADEXLog.InsertMsg.</param>
    /// <param name="WrapTraceSize">Typically 0 to disable wrap traces (when 0 the log is opened and collects all entries until LogStop()).
    /// A non-zero also disables opening of the log until DumpWrapTrace is called to do so.</param>
    /// <returns>True to indicate the process should continue operating (raising of errors that depend on logging should be suppressed if this returns False)</returns>
    public bool LogStart(bool IncludeTimeStamp = true, bool IncludeDurations = true, int WrapTraceSize = 0)
    {
      return LogStart(IncludeTimeStamp, IncludeDurations, true, WrapTraceSize);
    }

    /// <summary>True to start the log file.  If the log file is already open, this clears the wrap trace queue.</summary>
    /// <param name="IncludeTimeStamp">True to include the current time and 'dur' duration for lines writen by MELRADEXLog.InsertMsg.</param>
    /// <param name="IncludeDurations">True to include the current time and 'dur' duration for lines writen by MELRADEXLog.InsertMsg.</param>
    /// <param name="GenerateInfoLines">True for standard logging, and false to suppress most headers and creation of info display lines.</param>
    /// <param name="WrapTraceSize">Typically 0 to disable wrap traces (when 0 the log is opened and collects all entries until LogStop()).
    /// A non-zero also disables opening of the log until DumpWrapTrace is called to do so.</param>
    /// <returns>True to indicate the process should continue operating (raising of errors that depend on logging should be suppressed if this returns False)</returns>
    public bool LogStart(bool IncludeTimeStamp, bool IncludeDurations, bool GenerateInfoLines, int WrapTraceSize)
    {
      try
      {
        m_LogLock.WaitOne();
        if (m_LogWriter != null) // Nothing to do at this time
          return true;
        m_IncludeTimeStamp = IncludeTimeStamp;
        m_IncludeDurations = IncludeDurations;
        m_GenerateInfoLines = GenerateInfoLines;
        // With task headers off the task key is not used, so every thread shares the "" key and
        // TaskEnd and TaskStart match.
        if (!AllowTaskSwitchHeaders)
          UseTaskKey = false; // for called of TaskEnd and TaskStart to work they both need the same key
        if (WrapTraceSize > 0)
        {
          // A second call with a size keeps the existing ring buffer and its contents. The new
          // size is ignored.
          if (m_WrapTraceNext == -1) // Setup wrap trace if we are not already doing it
          {
            m_WrapTrace = new string[WrapTraceSize];
            m_WrapTraceStart = 0;
            m_WrapTraceNext = 0;
            m_WrapTraceStartLocation = MELRADEXBase.StackTrace(true, 1);
          }
          // Else left alone since we are just enabled
        }
        else if (LogIsActive) // Not a wrap trace in this case
        {
          // Suppress wrap trace and get log going
          DumpWrapTrace(true);
        }
        else // Not a wrap trace in this case
        {
          // Else open things
          OpenLogFile();
        }
        return true;
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.LogStart error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        LogStop();
        return false;
      }
      finally
      {
        m_LogLock.ReleaseMutex();
      }
    }
    private void OpenLogFile()
    {
      // Open the log file

      try
      {
        if (m_LogWriter != null)
          return;

        if (string.IsNullOrWhiteSpace(LogFolder))
        {
          if (m_cMELRADEX.NoUserInterface)
          {
            LogFolder = m_cMELRADEX.SharedDataFolderForProductVersion + "Traces\\";
          }
          else
          {
            // When no folder is set, a default is built. Without a UI it goes under the shared
            // data folder. Otherwise it goes under My Documents, or c:\Traces if that is empty,
            // and the product's major version is added unless it parses as 0.
            int iMajorVer;
            int.TryParse(m_cMELRADEX.ProductVersion.Split('.')[0], out iMajorVer);
            string fStartFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            if (string.IsNullOrWhiteSpace(fStartFolder))
              fStartFolder = @"c:\Traces";
            if (iMajorVer == 0)
              LogFolder = fStartFolder + m_cMELRADEX.BaseFolderForProduct + @"\Traces\";
            else
              LogFolder = fStartFolder + m_cMELRADEX.BaseFolderForProduct + iMajorVer.ToString() + @"\Traces\";
          }
        }

        BuildLogFullPath();

        m_LogWriter = new LogWriter(m_LogFullPath, this);

        WriteLogHeader();
      }
      catch (Exception ex)
      {
        // A failed open turns off the ring buffer and leaves the writer null. The error is
        // reported to the event log instead of thrown.
        m_WrapTraceNext = -1;
        m_LogFileSize = 0m;
        CloseLogFile();
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.OpenLogFile error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
      }
    }
    private void BuildLogFullPath()
    {
      // Fix folder if it does not exist
      if (!Directory.Exists(LogFolder))
      {
        try // Can fail when FW 4 installed under Visual Studio 8 for Edit and Continue 
        {
          Directory.CreateDirectory(LogFolder);
        }
        catch (Exception)
        {
          // If the folder cannot be created, My Documents is used instead (or c:\Traces). This
          // change to LogFolder lasts for later files too.
          string fStartFolder = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
          if (string.IsNullOrWhiteSpace(fStartFolder))
            fStartFolder = @"c:\Traces";
          LogFolder = fStartFolder + m_cMELRADEX.BaseFolderForProduct + @"\Traces\";
          if (!Directory.Exists(LogFolder))
            Directory.CreateDirectory(LogFolder);
        }
      }

      string fLogFileNamePrefix = m_LogFileNamePrefix;
      string fLocalClusterNameOrMachineName = MELRADEXBase.LocalMachineClusterName.ToUpperInvariant();
      if (string.IsNullOrEmpty(fLocalClusterNameOrMachineName))
        fLocalClusterNameOrMachineName = MELRADEXBase.LocalMachineName.ToUpperInvariant();
      // The upper-case cluster name, or machine name when there is no cluster, is added to the
      // prefix unless the prefix already ends with it.
      if (!fLogFileNamePrefix.EndsWith(fLocalClusterNameOrMachineName))
        fLogFileNamePrefix += " " + fLocalClusterNameOrMachineName;
      if (StartFileNameWithDate)
      {
        // Potential for collionsion when multipl processes trace at the same time
        string fLogPath = string.Format("{0}{1:yyMMdd HHmmss} {2}", LogFolder, DateTime.Now, fLogFileNamePrefix);
        m_LogFullPath = fLogPath + m_LogFileNameExtension;
        int iCount = 0;
        // An existing file gets "-1", "-2" and so on added before the extension until the name is
        // unused. The check and the create are separate steps, so another process can still take
        // the same name in between.
        while (File.Exists(m_LogFullPath))
        {
          iCount++;
          m_LogFullPath = fLogPath + "-" + iCount.ToString() + m_LogFileNameExtension;
        }
      }
      else
      {
        // Potential for collionsion when multipl processes trace at the same time
        string fLogPath = string.Format("{0}{1} {2:yyMMdd HHmmss}", LogFolder, fLogFileNamePrefix, DateTime.Now);
        m_LogFullPath = fLogPath + m_LogFileNameExtension;
        int iCount = 0;
        while (File.Exists(m_LogFullPath))
        {
          iCount++;
          m_LogFullPath = fLogPath + "-" + iCount.ToString() + m_LogFileNameExtension;
        }
      }
    }
    private void WriteLogHeader()
    {
      // The size counter restarts for each new file. Clearing the last date forces a date header
      // on the next line.
      m_LogFileSize = 0m;
      m_LastDateDisplayed = MELRADEXBase.DBDateZero;

      if (m_GenerateInfoLines)
      {
        m_LogWriter.WriteLine(Environment.NewLine + string.Format("TraceLog ProductName={0}, MELRADEX_ProgramName={1}, Product={2} {3}",
                 m_cMELRADEX.ProductName, m_cMELRADEX.MELRADEX_ProgramName, m_cMELRADEX.MELRADEX_ProductNameFromId(m_cMELRADEX.MELRADEX_ProductId), m_cMELRADEX.ProductVersion)
                  + ", AssemblyFileVersion=" + m_cMELRADEX.AssemblyVersion +
                  Environment.NewLine + "    Interactive=" + Environment.UserInteractive.ToString()
                  + ", Process ID=" + Process.GetCurrentProcess().Id.ToString()
                  + ", UserId=" + Environment.UserDomainName + @"\" + m_cMELRADEX.MELRADEX_GetLogonId()
                  + ", LocalMachineName=" + MELRADEXBase.LocalMachineName
                  + ", Cluster=" + MELRADEXBase.LocalMachineClusterName
                  + ", DebugMode=" + m_cMELRADEX.DebugMode.ToString() + Environment.NewLine +
                  "    TraceFile='" + m_LogFullPath + "'" + Environment.NewLine +
                  "    OS=" + MELRADEXBase.OSVersionString() + ", Processor Count=" + Environment.ProcessorCount.ToString()
                  + ", x64 mode=" + m_cMELRADEX.Is_x64Mode.ToString()
                  + ", .Net Ver=" + Environment.Version.ToString() + Environment.NewLine +
                  "    PlatForm=" + Environment.OSVersion.Platform.ToString()
                  + ", OSDescription=" + System.Runtime.InteropServices.RuntimeInformation.OSDescription
                  + ", FrameworkDescription=" + System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription
                  + ", OSArchitecture=" + System.Runtime.InteropServices.RuntimeInformation.OSArchitecture.ToString()
                  + ", ProcessArchitecture=" + System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString()
                  + Environment.NewLine + string.Format("    CurrentCulture={0}, CurrentUICulture={1}, CultureName={2}, UICultureName={3}",
                  Thread.CurrentThread.CurrentCulture.EnglishName, Thread.CurrentThread.CurrentUICulture.EnglishName, Thread.CurrentThread.CurrentCulture.Name, Thread.CurrentThread.CurrentUICulture.Name) +
                  Environment.NewLine + "CommandLine=" + Environment.CommandLine +
                  Environment.NewLine + "    Local times displayed. ");
        if (!string.IsNullOrWhiteSpace(Title))
          m_LogWriter.WriteLine(Environment.NewLine + "Title=" + Title);

        if (!m_SplittingTrace)
          m_LogWriter.WriteLine(Environment.NewLine + "LogStart from: " + Environment.NewLine + MELRADEXBase.StackTrace(true, 2));
      }
    }
    private void CloseLogFile()
    {
      try
      {
        if (m_LogWriter != null)
        {
          if (m_GenerateInfoLines)
            m_LogWriter.WriteLine(string.Format("{0:HH:mm:ss.fff} Log Closed. {0:yyyy-MM-dd} ", DateTime.Now) + new string(Convert.ToChar("="), 60));
          // Queued task lines are written before the writer is disposed.
          FlushBufferedLinesAllThreads();
          // Waits up to 60 seconds, checking every 100 ms, for the writer's queue to empty. After
          // that the writer is disposed anyway.
          DateTime dStopTime = DateTime.UtcNow.AddSeconds(60);
          while (DateTime.UtcNow < dStopTime)
          {
            if (m_LogWriter.MsgQueueIsEmpty)
              break;
            Thread.Sleep(100);  // wait for the queue to empty after last message above is queued
          }
          m_LogWriter.Dispose();
        }
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.CloseLogFile error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
      }
      finally
      {
        // The writer is dropped even if closing failed, so LogIsOpen reports false afterwards.
        m_LogWriter = null;
        m_LogFileSize = 0m;
      }
    }

    /// <summary>Closes the log and clears the wrap trace list</summary>
    public void LogStop()
    {
      try
      {
        // A max of 0 also makes later lines for this task skip the queue.
        BufferedLinesMax = 0;
        FlushBufferedLinesAllThreads();
        // During a split the task list is kept, so the buffer settings and registrations carry
        // over to the new file.
        if (!m_SplittingTrace) // we keep the same list of thread options in this case
        {
          lock (m_TaskOptionList)
          {
            foreach (string t in m_TaskOptionList.Keys)
              m_cMELRADEX.RemoveLogReference(t, this);
            m_TaskOptionList.Clear();
          }
        }
        // MELRADEXMutexWait is used here so the mutex is released when the using block ends.
        using (var fWaitForLogLock = new MELRADEXMutexWait(m_LogLock))
        {
          m_LogFileSize = 0m;
          if (m_WrapTraceNext != -1)
          {
            m_WrapTrace = new string[0];
            m_WrapTraceStart = 0;
            m_WrapTraceNext = -1;
          }
          if (m_LogWriter != null)
          {
            if (m_GenerateInfoLines)
            {
              if (!m_SplittingTrace)
                m_LogWriter.WriteLine(Environment.NewLine + "LogStop from: " + Environment.NewLine + MELRADEXBase.StackTrace(true, 2));
            }

            CloseLogFile();
          }
        }
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.LogStop error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        using (var fWaitForLogLock = new MELRADEXMutexWait(m_LogLock))
        {
          CloseLogFile();
          m_WrapTrace = new string[0];
          m_WrapTraceStart = 0;
          m_WrapTraceNext = -1;
        }
      }
      finally
      {
        m_LogFileSize = 0m;
      }
    }

    /// <summary>Insert a message with string parm and AutoIndent and AllowWrap defaulting to true</summary>
    /// <param name="Message">The message to log a time stamped message line for.  TraceInformation calls this function automatically AFAICT.</param>
    public void InsertMsgString(string Message)
    {
      InsertMsg(Message);
    }

    private StringBuilder InsertMsg_OutputLine = new StringBuilder(8192);
    private long InsertMsg_LastMemorySize = 0L;
    private long InsertMsg_LastWrkSetSize = 0L;
    private int InsertMsg_LastHandleCount = 0;
    /// <summary>Insert a message.  TraceInformation also calls this function.</summary>
    /// <param name="Message">The message to log a time stamped message line for.  TraceInformation calls this function automatically AFAICT.</param>
    /// <param name="AutoIndent">True to produce the leading date stamp after +4 * StackEntries characters.  False to start line with date stamp immediatly.</param>
    /// <param name="AllowWrap">True to include the message in only the current wrap trace</param>
    public void InsertMsg(string Message, bool AutoIndent = true, bool AllowWrap = true)
    {
      // Quits early when neither a file nor a ring buffer is active, and when the file is open but
      // this thread has logging turned off. A thread turned off still feeds the ring buffer while
      // no file is open.
      if (!LogIsActive)
        return;
      if (LogIsOpen() && !WriteLogForThread)
        return;
      try
      {
        if (m_cMELRADEX.Disposing)
          return;
        // Waits up to 5 seconds for the writer to accept more messages. It goes on after the
        // timeout, and disposal is checked again after waiting.
        LogWriter.s_MsgsCanBeQueued.WaitOne(5000);
        if (m_cMELRADEX.Disposing)
          return;

        using (new MELRADEXMutexWait(m_LogLock))
        {
          string TaskKey = GetCurrentTaskKey(); // we use this so that build tools can request a trace per task on a machine with multiple tasks and get back a trace for each task
          TaskOptions ThreadOptions;
          lock (m_TaskOptionList)
          {
            // The first message for a task key creates its options and registers this log with
            // that key. LogStop and Dispose remove these registrations.
            if (!m_TaskOptionList.TryGetValue(TaskKey, out ThreadOptions))
            {
              ThreadOptions = new TaskOptions();
              ThreadOptions.TaskKey = TaskKey;
              ThreadOptions.ThreadIdDisplay = m_cMELRADEX.ThreadIdDisplay();
              m_TaskOptionList.Add(TaskKey, ThreadOptions);
              m_cMELRADEX.AddLogReference(TaskKey, this);
            }
          }

          // Optional splitting to smaller logs if needed
          // Done here because we want to wait for the InsertMsg to be called for the log file
          if (m_LogFileSize > m_MaxLogFileSize && !m_FlushingBuffers)
          {
            FlushBufferedLinesAllThreads();
            BufferedLinesMax = 0;
            int iSaveBufferedLinesMax = ThreadOptions.TaskBufferedLinesMax;
            // While this is set, WriteLogHeader skips the "LogStart from" stack, and LogStop keeps
            // the task option list.
            m_SplittingTrace = true;
            m_LogWriter.WriteLine(string.Format("{0:HH:mm:ss.fff} {0:yyyy-MM-dd} === Splitting log due to large size ===", DateTime.Now));
            BuildLogFullPath();
            m_LogWriter.SplitTrace(m_LogFullPath);
            WriteLogHeader();
            m_SplittingTrace = false;
            ThreadOptions.TaskBufferedLinesMax = iSaveBufferedLinesMax;
          }
          InsertMsg_OutputLine.Clear();
          if (m_TraceMemory)
          {
            long curMemorySize = GC.GetTotalMemory(false);
            // Shifting right by 10 turns bytes into KB. A drop of 40,000 bytes gives -40K.
            long MemoryChangeKBytes = (curMemorySize - InsertMsg_LastMemorySize) >> 10;
            long curWrkSetSize = Environment.WorkingSet;
            long WrkSetChgKBytes = (curWrkSetSize - InsertMsg_LastWrkSetSize) >> 10;
            // A line is written only when managed memory moves at least 32K or the working set
            // moves at least 64K. A managed change of 256K or more gets a blank line before it so
            // it stands out.
            if (Math.Abs(MemoryChangeKBytes) >= 32 || Math.Abs(WrkSetChgKBytes) >= 64)
            {
              if (Math.Abs(MemoryChangeKBytes) >= 256)
                InsertMsg_OutputLine.Append(Environment.NewLine);
              InsertMsg_OutputLine.AppendFormat("---- Managed Memory Change={0:+#,##0;-#,##0}K, Managed Memory={1:n0}K, WorkingSet Change={2:+#,##0;-#,##0}K, WorkingSet={3:n0}K",
                    MemoryChangeKBytes, (curMemorySize >> 10), WrkSetChgKBytes, (curWrkSetSize >> 10));
              InsertMsg_OutputLine.Append(Environment.NewLine);
              InsertMsg_LastMemorySize = curMemorySize;
              InsertMsg_LastWrkSetSize = curWrkSetSize;
            }
            else if (curMemorySize != InsertMsg_LastMemorySize)
            {
              // For small changes only growth over 8K is shown. The baseline still moves, so small
              // drifts do not add up into a later report.
              if (MemoryChangeKBytes > 8)
              {
                InsertMsg_OutputLine.AppendFormat("---- Managed Memory Change={0:+#,##0;-#,##0}K, Managed Memory={1:n0}K", MemoryChangeKBytes, (curMemorySize >> 10));
                InsertMsg_OutputLine.Append(Environment.NewLine);
              }
              InsertMsg_LastMemorySize = curMemorySize;
              InsertMsg_LastWrkSetSize = curWrkSetSize;
            }
          }
          if (LogHandleCount)
          {
            Process p = Process.GetCurrentProcess();
            if (p.HandleCount != InsertMsg_LastHandleCount)
            {
              InsertMsg_LastHandleCount = p.HandleCount;
              InsertMsg_OutputLine.AppendFormat("---- HandleCount={0:n0}, Threads.Count={1:n0}", p.HandleCount, p.Threads.Count);
              InsertMsg_OutputLine.Append(Environment.NewLine);
            }
          }

          int iNumLead = 2;
          int iNumLeadTimeStamp = 0;
          if (AutoIndent)
            iNumLead = m_cMELRADEX.MELRADEX_StackEntries * 4 + 2;

          if (m_IncludeTimeStamp)
          {
            if (m_IncludeDurations)
            {
              // 21 is the width of "HH:mm:ss.fff" (12 characters) plus a space and an 8-wide
              // duration. Indented continuation lines add this so they line up with the message
              // text.
              iNumLeadTimeStamp = 21;
              if (ThreadOptions.LastLineStopwatch == null)
              {
                InsertMsg_OutputLine.AppendFormat("{0:HH:mm:ss.fff}", DateTime.Now);
                InsertMsg_OutputLine.AppendFormat(" {0,8:0.000}", 0);
              }
              else
              {
                double dTimeMs = ThreadOptions.LastLineStopwatch.Elapsed.TotalMilliseconds;
                InsertMsg_OutputLine.AppendFormat("{0:HH:mm:ss.fff}", DateTime.Now);
                // Up to 9 seconds the gap since this task's last line is shown in milliseconds,
                // such as "  1234.567". Longer gaps are shown as a TimeSpan with the milliseconds
                // removed, such as "00:00:12", so the column stays narrow.
                if (dTimeMs <= 9000)
                  InsertMsg_OutputLine.AppendFormat(" {0,8:0.000}", dTimeMs);
                else
                {
                  TimeSpan tTime = TimeSpan.FromMilliseconds(dTimeMs);
                  tTime -= TimeSpan.FromMilliseconds(tTime.Milliseconds);
                  InsertMsg_OutputLine.AppendFormat(" {0,8}", tTime.ToString());
                }
              }
            }
            else
            {
              // 8 is the width of "HH:mm:ss". The trailing space is not counted in this width.
              iNumLeadTimeStamp = 8;
              InsertMsg_OutputLine.AppendFormat("{0:HH:mm:ss} ", DateTime.Now);
            }
          }
          if (ThreadOptions.LastLineStopwatch == null)
          {
            ThreadOptions.LastLineStopwatch = new Stopwatch();
            ThreadOptions.LastLineStopwatch.Start();
          }
          else
            ThreadOptions.LastLineStopwatch.Restart();

          if (AutoIndent)
          {
            InsertMsg_OutputLine.Append(new string(' ', iNumLead));
            InsertMsg_OutputLine.Append(Message.Replace(Environment.NewLine, Environment.NewLine + new string(' ', iNumLead + iNumLeadTimeStamp)));
          }
          else
            InsertMsg_OutputLine.Append(Message);
          WriteLineToOutput(InsertMsg_OutputLine.ToString(), AllowWrap, ThreadOptions, TaskKey, m_cMELRADEX.ThreadIdDisplay(), m_cMELRADEX.LogTaskId, m_cMELRADEX.ThreadSessionId);
          // Once this task's queue reaches its max, it is written out in one batch. A max of 0
          // with an existing queue flushes on every line, but lines are not queued then.
          if (ThreadOptions.TaskBufferedLines != null && (ThreadOptions.TaskBufferedLines.Count >= ThreadOptions.TaskBufferedLinesMax))
            FlushBufferedLines();
        }
      }
      catch (ObjectDisposedException)
      {
        // If the StreamWriter is closed due to a timeout this could occur
        CloseLogFile();
      }
      catch (Exception ex)
      {
        // Any other failure is reported to the event log and stops logging, so one bad write does
        // not repeat on every later line.
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.InsertMsg error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        LogStop();
      }
    }

    public bool MemoryStatsActive { get { return m_TraceMemory; } }
    public void MemoryStatsStart()
    {
      m_TraceMemory = true;
    }
    public void MemoryStatsStop()
    {
      m_TraceMemory = false;
    }

    public bool LogIsOpen()
    {
      return m_LogWriter != null;
    }

    public bool WriteLogForThread
    {
      get
      {
        bool bRetw = false;
        lock (m_ThreadLoggingLock)
        {
          // Threads log by default. Only threads explicitly turned off are stored, as false
          // entries.
          bRetw = true; // default to true - must specify this thread needs to be disabled
          if (m_ThreadLogging == null)
            return bRetw;
          bool bVal = true;
          if (m_ThreadLogging.TryGetValue(MELRADEXBase.MELRADEXThreadId, out bVal))
            bRetw = bVal;
        }
        return bRetw;
      }
      set
      {
        lock (m_ThreadLoggingLock)
        {
          // The dictionary is created only when a thread is first turned off. Setting true removes
          // that thread's entry.
          if (m_ThreadLogging == null && !value) // allocate on first use
            m_ThreadLogging = new Dictionary<int, bool>();
          if (m_ThreadLogging != null)
          {
            int iThreadId = MELRADEXBase.MELRADEXThreadId;
            if (m_ThreadLogging.ContainsKey(iThreadId))
              m_ThreadLogging.Remove(iThreadId);
            if (!value)
              m_ThreadLogging.Add(iThreadId, value);
          }
        }
      }
    }

    public int BufferedLinesMax
    {
      get
      {
        if (!LogIsActive)
          return 0;
        string TaskKey = GetCurrentTaskKey();
        lock (m_TaskOptionList) // order of lock must match code below in same scope!!
        {
          TaskOptions ThreadOptions = null;
          bool bNew = !m_TaskOptionList.TryGetValue(TaskKey, out ThreadOptions);
          if (bNew)
            return 0; // We will assume they do have a TaskKey and are running code now!
          else
            return ThreadOptions.TaskBufferedLinesMax;
        }
      }
      set
      {
        if (!LogIsActive)
          return;
        // While AllowBufferedLines is false, any value becomes 0.
        if (AllowBufferedLines == false)
          value = 0;
        bool bNeedToSaveLinesInFile = false;
        string TaskKey = GetCurrentTaskKey();
        lock (m_TaskOptionList) // order of lock must match code below in same scope!!
        {
          TaskOptions ThreadOptions = null;
          bool bNew = !m_TaskOptionList.TryGetValue(TaskKey, out ThreadOptions);
          if (bNew)
          {
            // An unknown task is only created for a positive max. Setting 0 on it does nothing.
            if (value > 0)
            {
              ThreadOptions = new TaskOptions();
              ThreadOptions.TaskKey = TaskKey;
              ThreadOptions.ThreadIdDisplay = m_cMELRADEX.ThreadIdDisplay();
              ThreadOptions.TaskBufferedLines = new Queue<SavedLine>(value); // init queue with enough room for the max
              ThreadOptions.TaskBufferedLinesMax = value;
              m_TaskOptionList.Add(TaskKey, ThreadOptions);
              m_cMELRADEX.AddLogReference(TaskKey, this);
            }
          }
          else
          {
            if (ThreadOptions.TaskBufferedLines == null)
              ThreadOptions.TaskBufferedLines = new Queue<SavedLine>(value); // init queue with enough room for the max
            ThreadOptions.TaskBufferedLinesMax = value;
            // Lowering the max to the current count or below flushes the queue at once.
            if (value <= ThreadOptions.TaskBufferedLines.Count)
              bNeedToSaveLinesInFile = true;
          }
        }
        // Skips the flush when the mutex was never created or was already disposed.
        if (_LogLock == null)
          return;
        if (bNeedToSaveLinesInFile)
          FlushBufferedLines();
      }
    }
    public void FlushBufferedLinesAllThreads()
    {
      FlushBufferedLinesSince(0);
    }
    /// <summary>
    /// Flushes only tasks whose last line is at least OldestWrite seconds old; double.MaxValue
    /// limits that to tasks with no stopwatch yet. Waits up to 10 seconds for the mutex and gives
    /// up silently after that.
    /// </summary>
    internal void FlushBufferedLinesSince(double OldestWrite) // used only to re-using a TaskKeyGuid - and makes sure that still active threads collected their logs without stalling the caller
    {
      if (_LogLock == null) // Maybe disposed if final events are being logged
        return;
      if (!LogIsActive)
        return; // Not needed
      if (!m_LogLock.WaitOne(10000))
        return;
      try
      {
        m_FlushingBuffers = true;
        Dictionary<string, TaskOptions> LocalList = null;
        lock (m_TaskOptionList)
        {
          // Works on a copy so other threads can add tasks while lines are written. Each dequeue
          // takes the lock again.
          LocalList = new Dictionary<string, TaskOptions>(m_TaskOptionList); // copy the whole list!
        }
        foreach (KeyValuePair<string, TaskOptions> Options in LocalList)
        {
          if (Options.Value.TaskBufferedLines == null)
            continue;
          if (Options.Value.TaskBufferedLines.Count == 0)
            continue;
          if (Options.Value.LastLineStopwatch != null)
            if (Options.Value.LastLineStopwatch.Elapsed.TotalSeconds < OldestWrite)
              continue;
          int iTotalCount = 0;
          string LogTaskId = "";
          string SessionId = "";
          string ThreadIdDisplay = Options.Value.ThreadIdDisplay;
          // The queue is always drained, even after the log stops, so BufferedLineCount stays
          // correct. Lines are only written while the log is still active.
          while (true)
          {
            SavedLine OneLine = null;
            lock (m_TaskOptionList)
            {
              if (Options.Value.TaskBufferedLines == null || Options.Value.TaskBufferedLines.Count == 0)
                break;
              OneLine = Options.Value.TaskBufferedLines.Dequeue();
              BufferedLineCount--;
            }
            iTotalCount++;
            if (LogIsActive)
            {
              LogTaskId = OneLine.LogTaskId;
              SessionId = OneLine.SessionId;
              ThreadIdDisplay = OneLine.ThreadIdDisplay;
              WriteLineToOutput(OneLine.LogLine, true, null, OneLine.TaskKey, OneLine.ThreadIdDisplay, LogTaskId, SessionId);
            }
          }
          if (iTotalCount > 0 && LogIsActive)
            if (m_GenerateInfoLines)
              WriteLineToOutput(string.Format("{0:HH:mm:ss} FlushBufferedLinesSince flushed {1:n0} lines for TaskKey={2}",
                    DateTime.Now, iTotalCount, Options.Key), true, null, Options.Key, ThreadIdDisplay, LogTaskId, SessionId);
        }
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.FlushBufferedLinceSince error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        CloseLogFile();
      }
      finally
      {
        m_FlushingBuffers = false;
        m_LogLock.ReleaseMutex();
      }
    }
    public void FlushBufferedLines()
    {
      FlushBufferedLines(GetCurrentTaskKey());
    }
    private void FlushBufferedLines(string TaskKey)
    {
      if (_LogLock == null) // Maybe disposed if final events are being logged
        return;
      if (!LogIsActive)
        return;
      try
      {
        // An empty key means the calling thread's task.
        if (string.IsNullOrEmpty(TaskKey))
          TaskKey = GetCurrentTaskKey();
        TaskOptions ThreadOptions = null;
        lock (m_TaskOptionList)
        {
          if (!m_TaskOptionList.TryGetValue(TaskKey, out ThreadOptions))
            return;
          if (ThreadOptions.TaskBufferedLines == null || ThreadOptions.TaskBufferedLines.Count == 0)
            return;
        }
        using (new MELRADEXMutexWait(m_LogLock))
        {
          while (true)
          {
            SavedLine OneLine = null;
            lock (m_TaskOptionList)
            {
              if (ThreadOptions.TaskBufferedLines == null || ThreadOptions.TaskBufferedLines.Count == 0)
                break;
              OneLine = ThreadOptions.TaskBufferedLines.Dequeue();
              BufferedLineCount--;
            }
            if (LogIsActive)
              WriteLineToOutput(OneLine.LogLine, true, null, OneLine.TaskKey, OneLine.ThreadIdDisplay, OneLine.LogTaskId, OneLine.SessionId);
          }
        }
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.FlushBufferedLines error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        CloseLogFile();
      }
    }
    private string WriteLineToOutput_LastSessionId = "";
    private string WriteLineToOutput_LastLogTaskId = "";
    private string WriteLineToOutput_LastTaskKey = "";
    private string WriteLineToOutput_LastThreadIdDisplay = "";
    private readonly StringBuilder WriteLineToOutput_OutputLine = new StringBuilder(2048);
    private void WriteLineToOutput(string OutputString, bool AllowWrap, TaskOptions ThreadOptions, string TaskKey, string ThreadIdDisplay, string LogTaskId, string SessionId)
    {
      try
      {
        // When the task buffers lines (max greater than 0), the line is queued with its task and
        // thread details so it can be written later with the right header. Callers that pass null
        // for ThreadOptions, such as the flush methods, always write straight through.
        if (ThreadOptions != null)
          if (ThreadOptions.TaskBufferedLines != null && ThreadOptions.TaskBufferedLinesMax > 0)
          {
            var fQueueLine = new SavedLine()
            {
              LogLine = OutputString,
              LogTaskId = LogTaskId,
              SessionId = SessionId,
              TaskKey = TaskKey,
              ThreadIdDisplay = ThreadIdDisplay
            };
            ThreadOptions.TaskBufferedLines.Enqueue(fQueueLine);
            BufferedLineCount++;
            return; // exit because we just queued this line
          }

        if (AllowTaskSwitchHeaders)
        {
          // Check for date switch
          bool bShowHdr = false;
          // A date change always forces a header. It also resets the daily count of wrap-trace
          // dumps.
          if (DateTime.Today != m_LastDateDisplayed)
          {
            m_LastDateDisplayed = DateTime.Today;
            // Always display date change
            bShowHdr = true;
            m_NumWrapTraces = 0; // for new date
          }

          // A SessionId of exactly one space drops the line, but only while the file is open; the
          // ring buffer still keeps it.
          if (SessionId == " " && LogIsOpen()) // Filter this Session out
            return;
          // A new header starts whenever the task, thread, LogTaskId or SessionId changes from the
          // last line written. A blank LogTaskId or SessionId never causes a switch on its own.
          if (TaskKey != WriteLineToOutput_LastTaskKey || WriteLineToOutput_LastThreadIdDisplay != ThreadIdDisplay ||
              !string.IsNullOrWhiteSpace(LogTaskId) && LogTaskId != WriteLineToOutput_LastLogTaskId ||
              !string.IsNullOrWhiteSpace(SessionId) && SessionId != WriteLineToOutput_LastSessionId)
            bShowHdr = true;
          // The remembered values update even when info lines are off, so switches are still
          // tracked if info lines are turned on later.
          if (bShowHdr)
          {
            WriteLineToOutput_LastSessionId = SessionId;
            WriteLineToOutput_LastTaskKey = TaskKey;
            WriteLineToOutput_LastThreadIdDisplay = ThreadIdDisplay;
            WriteLineToOutput_LastLogTaskId = LogTaskId;
          }

          if (bShowHdr && m_GenerateInfoLines)
          {
            WriteLineToOutput_OutputLine.Clear();
            if (m_IncludeDurations)
              WriteLineToOutput_OutputLine.AppendFormat(Environment.NewLine + "-- Time --     " + "ms dur  --- " + $"{m_LastDateDisplayed:yyyy-MM-dd} ");
            else if (m_IncludeTimeStamp)
              WriteLineToOutput_OutputLine.AppendFormat(Environment.NewLine + "-- Time --     " + $"{m_LastDateDisplayed:yyyy-MM-dd} ");
            WriteLineToOutput_OutputLine.AppendFormat("UTC {0} ", TimeZoneInfo.Local.GetUtcOffset(DateTime.Now));
            if (!string.IsNullOrWhiteSpace(LogTaskId))
              WriteLineToOutput_OutputLine.AppendFormat("LogTaskId={0} ", LogTaskId);
            WriteLineToOutput_OutputLine.AppendFormat("TaskKey={0}, {1}", TaskKey, ThreadIdDisplay);
            Thread t = Thread.CurrentThread;
            if (!string.IsNullOrWhiteSpace(t.Name))
              WriteLineToOutput_OutputLine.AppendFormat(", {0}", t.Name);
            if (!string.IsNullOrWhiteSpace(SessionId))
              WriteLineToOutput_OutputLine.AppendFormat(", SessionId={0}", SessionId);
            WriteLineToOutput_OutputLine.Append(" ");
            WriteLineToOutput_OutputLine.Append(new string('-', 30) + Environment.NewLine);

            if (LogIsOpen())
            {
              m_LogWriter.WriteLine(WriteLineToOutput_OutputLine.ToString());
              // Adds 2 characters for the line break. The size is counted in characters, not
              // encoded bytes, so the 100 MB limit is approximate.
              m_LogFileSize += WriteLineToOutput_OutputLine.ToString().Length + 2;
            }
            else if (m_WrapTraceNext > -1) // Insert into circular list
            {
              // Ring buffer step: when the next slot catches up with the start, the start moves on
              // one, so the oldest line is overwritten and the buffer holds at most its size minus
              // one lines. For a size of 4, after five lines slots hold lines 3, 4 and 5.
              m_WrapTrace[m_WrapTraceNext] = WriteLineToOutput_OutputLine.ToString(); m_WrapTraceNext = CalcNextWrapIndex(m_WrapTraceNext);
              if (m_WrapTraceNext == m_WrapTraceStart) m_WrapTraceStart = CalcNextWrapIndex(m_WrapTraceStart);
            }
            WriteLineToOutput_OutputLine.Length = 0;
          }
        }

        if (LogIsOpen())
        {
          m_LogWriter.WriteLine(OutputString);
          m_LogFileSize += OutputString.Length + 2;
        }
        else if (m_WrapTraceNext > -1 & AllowWrap) // Insert into circular list
        {
          // Lines with AllowWrap false are dropped while only the ring buffer is active; headers
          // written above are kept whatever AllowWrap is.
          m_WrapTrace[m_WrapTraceNext] = OutputString; m_WrapTraceNext = CalcNextWrapIndex(m_WrapTraceNext);
          if (m_WrapTraceNext == m_WrapTraceStart) m_WrapTraceStart = CalcNextWrapIndex(m_WrapTraceStart);
        }
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.WriteLineToOutput error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        LogStop();
      }
    }
    internal void TaskReleaseByKey(string TaskKey)
    {
      if (m_Disposing)
        return;
      if (string.IsNullOrEmpty(TaskKey))
        TaskKey = GetCurrentTaskKey();
      // Pending lines are written before the task's options are removed, so none are lost.
      FlushBufferedLines(TaskKey); // Ensure and force at calling time this thread is flushed!
      lock (m_TaskOptionList)
      {
        TaskOptions ThreadOptions = null;
        if (!m_TaskOptionList.TryGetValue(TaskKey, out ThreadOptions))
          return;
        m_TaskOptionList.Remove(TaskKey);
      }
    }

    /// <summary>Displays wrap trace to the log file.</summary>
    /// <param name="ContinueTrace">True to keep the log open afterwards and stop wrapping, false to close the log and keep collecting the wrap trace.</param>
    public void DumpWrapTrace(bool ContinueTrace = false)
    {
      // Buffered lines go into the ring buffer before it is replayed.
      FlushBufferedLinesAllThreads();
      if (_LogLock == null) // maybe disposed when shutting down.
        return;
      // Subsequent calls ignored if log already open and no wrap trace in work now
      if (LogIsOpen())
        return;
      try
      {
        // The mutex must be acquired here, because the finally block releases it. The early return
        // below still passes through that finally.
        m_LogLock.WaitOne(); // else ReleaseMutex below will fail since we didn't wait for it
        // A dump always enables logging for the calling thread.
        WriteLogForThread = true; // Ensure this thread is enabled for logging now
        if (m_WrapTraceNext == -1)
          return;

        m_NumWrapTraces++;
        // After 100 dumps in one day the log stays open from then on instead of writing a new file
        // for each dump.
        if (m_NumWrapTraces >= 100)
          ContinueTrace = true; // too many dumps for the day, so keep the log open
        // If opening fails, OpenLogFile logs the event and leaves m_LogWriter null. The WriteLine
        // calls that follow then throw, and the catch block below handles it.
        OpenLogFile();
        if (m_GenerateInfoLines && !ContinueTrace)
        {
          m_LogWriter.WriteLine("--Wrap trace of saved events--");
          m_LogWriter.WriteLine("DumpWrapTrace called from: " + MELRADEXBase.StackTrace(true, 1));
          if (!string.IsNullOrEmpty(m_WrapTraceStartLocation))
            m_LogWriter.WriteLine("Wrap trace requested at: " + m_WrapTraceStartLocation);
        }
        // Replays from the oldest kept entry to the newest. An empty buffer has start equal to
        // next, so nothing is written.
        for (int i = m_WrapTraceStart; i != m_WrapTraceNext; i = CalcNextWrapIndex(i))
          m_LogWriter.WriteLine(m_WrapTrace[i]);
        m_LogWriter.WriteLine("");

        // Resetting to 0 and 0 empties the ring. When tracing continues, the buffer is then turned
        // off completely.
        m_WrapTraceStart = 0;
        m_WrapTraceNext = 0;

        if (ContinueTrace)
        {
          m_WrapTrace = new string[0];
          m_WrapTraceStart = 0;
          m_WrapTraceNext = -1;
        }
        else
          CloseLogFile();
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.DumpWrapTrace error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
        CloseLogFile(); // Don't exit here since we want to raise error not loose it and have app crash
        m_WrapTraceNext = -1;
        m_LogFileSize = 0m;
        m_WrapTrace = new string[0];
      }
      finally
      {
        if (_LogLock != null)
          m_LogLock.ReleaseMutex();
      }
    }
    private int CalcNextWrapIndex(int CurIndex)
    {
      // Wraps back to slot 0 after the last slot. With m_WrapTrace of length 3, index 2 becomes 0.
      int iRet = CurIndex + 1; if (iRet > m_WrapTrace.GetUpperBound(0)) iRet = 0;
      return iRet;
    }

    #region IDisposable Members
    // Public method that the consumer calls to close the object
    public void Dispose()
    {
      // Passes false, so a real teardown happens. Only a true argument skips the work.
      Dispose(false);
    }
    // Protected method that does the teardown
    protected virtual void Dispose(bool FromFinalize)
    {
      if (m_Disposing)
        return;
      m_Disposing = true;
      try
      {
        // Does nothing else when called from a finalizer. It only marks the object as disposed.
        if (FromFinalize)
          return;
        // The log is stopped while the mutex still exists. The mutex is disposed after, and the
        // null check in later flush calls treats that as disposed.
        if (_LogLock != null)
          LogStop();
        if (_LogLock != null)
        {
          m_LogLock.Dispose();
          _LogLock = null;
        }
        lock (m_TaskOptionList)
        {
          foreach (string t in m_TaskOptionList.Keys)
            m_cMELRADEX.RemoveLogReference(t, this);
          m_TaskOptionList.Clear();
        }
        m_ThreadLogging = null;
      }
      catch (Exception ex)
      {
        m_cMELRADEX.MELRADEX_LogEvent("MELRADEXLog.Dispose error: " + Environment.NewLine + ex, false, EventLogEntryType.Warning);
      }
    }
    #endregion
  }
}
