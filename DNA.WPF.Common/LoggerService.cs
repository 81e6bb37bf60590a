/*
 * Implements the shared logging interface by formatting each call as "key :Level: message" and
 * appending it as a timestamped line to a daily text file. The file name comes from the local
 * date, so all entries from one day land in one file under DirectoryPath. Writes are
 * fire-and-forget: callers return before the line is written, and any I/O error is swallowed.
 */
using Ralmefen.DNA.Common;
using System;
using System.Diagnostics;
using System.IO;

namespace DNA.WPF.Common
{
	public class LoggerService : Ralmefen.DNA.Common.Interfaces.ILoggerService
	{
		private const bool ToEventLog = false;

		protected const string Tag = "ralmefen";

		public void Debug(string key, string message)
		{
			string message2 = key + " :Debug: " + message + " ";
			WriteToFile(message2);
		}

		public void Error(string key, string message)
		{
			string message2 = key + " :Error: " + message + " ";
			WriteToFile(message2);
		}

		public void Error(string key, Exception exception)
		{
			Error(key, ExceptionUtil.GetMessage(exception));
		}

		public void Warn(string key, string message)
		{
			string message2 = key + " :Warning: " + message + " ";
			WriteToFile(message2);
		}

		/// <summary>
		/// The level argument is not used in the output; the line has the same shape as Success.
		/// </summary>
		public void Info(int level, string key, string message)
		{
			string message2 = key + " :Information: " + message + " ";
			WriteToFile(message2);
		}

		/// <summary>
		/// Success and Failure reuse the Information and Error labels, so they cannot be told apart
		/// from Info and Error in the file.
		/// </summary>
		public void Success(string key, string message)
		{
			string message2 = key + " :Information: " + message + " ";
			WriteToFile(message2);
		}

		public void Failure(string key, string message)
		{
			string message2 = key + " :Error: " + message + " ";
			WriteToFile(message2);
		}

		private void WriteToEventLog(string line, EventLogEntryType entryType)
		{
			using (EventLog eventLog = new EventLog("Application"))
			{
				eventLog.Source = "Ralmefen Auth";
				eventLog.WriteEntry(line, entryType, 101, 1);
			}
		}

		/// <summary>
		/// Async void means no caller can await or observe this write; the empty catch makes a
		/// failure, such as a locked file or a missing permission, lose the line silently.
		/// </summary>
		private async void WriteToFile(string line)
		{
			try
			{
				string path = DirectoryPath;
				if (!Directory.Exists(path))
				{
					Directory.CreateDirectory(path);
				}
				// AppendText creates the day's file if needed, and disposing the writer flushes
				// the line before the using block ends.
				using (StreamWriter stream = File.AppendText(Path.Combine(path, DateTime.Now.ToString("yyyy-MM-dd") + ".txt")))
				{
					await stream.WriteLineAsync(string.Format("{0}:{1}", DateTime.Now, line));
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Virtual so a subclass can send logs to another folder; the default is the per-user local
		/// application data folder.
		/// </summary>
		public virtual string DirectoryPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ralmefen Security", "Logs");
	}
}
