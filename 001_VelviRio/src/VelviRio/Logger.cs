/*
 * A process-wide singleton that appends timestamped, level-filtered lines to a file. Create or
 * TryCreate opens or reopens the file in append mode, and until then Write does nothing. Each line
 * records the time, the thread id for background threads, the first caller outside Logger with its
 * stack depth, and the level. One lock serializes file switching, disposal and writes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace VelviRio
{
	[DebuggerStepThrough]
	public sealed class Logger : IDisposable
	{
		public static readonly Logger Log = new Logger();

		private StreamWriter _streamWriter;
		private readonly object _lockObject = new object();

		private Logger()
		{
			this.Verbosity = Verbosity.Info;
		}

		public void Create(string fileName)
		{
			lock (this._lockObject)
			{
				if (this._streamWriter != null)
					this._streamWriter.Dispose();
				this._streamWriter = null;
				this._streamWriter = new StreamWriter(fileName, true);

				this.FileName = fileName;
			}
		}

		public bool TryCreate(string fileName)
		{
			try
			{
				this.Create(fileName);
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public string FileName { get; private set; }

		public Verbosity Verbosity { get; set; }

		public void Dispose()
		{
			lock (this._lockObject)
			{
				if (this._streamWriter != null)
					this._streamWriter.Dispose();
				this._streamWriter = null;
			}
		}

		private static StackTrace GetCallerStackTrace()
		{
			StackTrace stackTrace = new StackTrace();
			int framesToSkip = 0;
			foreach (StackFrame frame in stackTrace.GetFrames())
			{
				Type declaringType = frame.GetMethod().DeclaringType;
				// Counts the frames of Logger's own methods, and of any type assignable to Logger,
				// from the top of the stack. It stops at the first frame that belongs to another
				// type or has no declaring type.
				if (declaringType == null || !typeof(Logger).IsAssignableFrom(declaringType))
					break;

				framesToSkip++;
			}

			// Write, FormatMessageString and this method give 3 skipped frames, so frame 0 of the
			// new trace is the code that called Write.
			return new StackTrace(framesToSkip);
		}

		private static string FormatMessageString(Verbosity verbosity, string format, object[] args)
		{
			StackTrace callerStack = GetCallerStackTrace();

			string msg;
			try
			{
				msg = string.Format(CultureInfo.CurrentCulture, format, args);
			}
			catch (FormatException)
			{
				// A bad format string or wrong argument count does not throw; the raw format
				// string is logged instead.
				msg = string.Format("Formatting the message description failed, format string was \"{0}\".", format);
			}

			StringBuilder message = new StringBuilder(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss:fff"));
			message.AppendFormat(" {0}", Thread.CurrentThread.IsBackground
													? "Thread " + Thread.CurrentThread.ManagedThreadId
													: string.Empty);

			MethodBase method = callerStack.GetFrame(0).GetMethod();
			Type declaringType = method.DeclaringType;
			string declaringTypeName = declaringType != null ? declaringType.Name + "." : string.Empty;
			// FrameCount is the caller's stack depth, padded to two digits, for example 07.
			message.AppendFormat(" ({0:d2}: {1})", callerStack.FrameCount, declaringTypeName + method.Name);
			message.AppendFormat(" {0}", verbosity);
			message.AppendLine(": " + msg);
			return message.ToString();
		}

		public void Write(Verbosity verbosity, string messageFormat, params object[] args)
		{
			lock (this._lockObject)
			{
				// Lower Verbosity values rank higher: a message is written when its level is at or
				// below the configured one. Flushing after each line keeps the file current.
				if (this._streamWriter != null && verbosity <= this.Verbosity)
				{
					this._streamWriter.Write(FormatMessageString(verbosity, messageFormat, args));
					this._streamWriter.Flush();
				}
			}
		}
	}
}
