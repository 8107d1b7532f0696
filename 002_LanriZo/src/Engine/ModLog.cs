/*
 * Buffers timestamped log lines in memory under one lock and appends them in batches to a
 * per-role, per-day file under data:/Logs. AppendLocked adds each line and flushes once 256 KiB or
 * 4096 lines build up. Configure, SetRole and FlushAll also flush, so buffered lines are written
 * under the mode and role in effect when they were logged. Each flush first prunes expired and
 * legacy-layout files, then picks a part file with room. With persistence off, a flush just
 * discards the buffer, and write errors are recorded instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using Engine;

namespace LanriZo.Engine
{
	//<summary>本地日志：先写内存缓冲，再批量落盘，避免每行都读写磁盘。</summary>
	public static class ModLog
	{
		private static readonly object Gate = new object();
		private static readonly List<string> Buffer = new List<string>(512);
		/// <summary>
		/// Counts UTF-16 characters plus 2 per line break, not encoded UTF-8 bytes, so non-ASCII
		/// text makes this an underestimate.
		/// </summary>
		private static int s_bufferedBytes;
		private static bool s_verbose;
		private static bool s_persistToFile;
		private static string s_role = "Client";
		/// <summary>
		/// Starts null, so the first flush in a process always runs the retention cleanup.
		/// </summary>
		private static string s_lastCleanupDay;
		private static string s_lastWriteFailure = string.Empty;
		private static long s_writeFailures;

		// 一个自然日一份文件；超过 2 MiB 才切到下一份。
		private const int MaxBufferedBytes = 256 * 1024;
		private const int MaxBufferedLines = 4096;
		private const int MaxFileBytes = 2 * 1024 * 1024;
		private const int MaxPartsPerDay = 4;
		private const int RetentionDays = 7;

		//<summary>落盘失败的次数与最近一次的原因，供诊断：日志不生成时 WriteFailures 会增长。</summary>
		public static long WriteFailures { get { return Interlocked.Read(ref s_writeFailures); } }
		public static string LastWriteFailure { get { return s_lastWriteFailure ?? string.Empty; } }

		public static bool Verbose { get { return s_verbose; } }

		public static void Configure(bool verbose)
		{
			// Ties persistence to verbosity: Configure(true) keeps debug lines and writes them,
			// while Configure(false) discards every buffered line at each flush.
			Configure(verbose, verbose);
		}

		public static void Configure(bool verbose, bool persistToFile)
		{
			lock (Gate)
			{
				// 已缓冲的行按切换前的模式处理（落盘或丢弃），和 SetRole 一样。
				WriteBufferLocked();
				s_verbose = verbose;
				s_persistToFile = persistToFile;
			}
		}

		public static void SetRole(string role)
		{
			// Any other value, including null, is treated as Client.
			string normalized = string.Equals(role, "Server", StringComparison.OrdinalIgnoreCase)
				? "Server" : "Client";
			lock (Gate)
			{
				// An unchanged role returns early and skips the flush.
				if (string.Equals(s_role, normalized, StringComparison.Ordinal)) return;
				WriteBufferLocked();
				s_role = normalized;
			}
		}

		public static void Info(string message)
		{
			AppendLocked("INFO", message);
		}

		public static void SessionMarker(string message)
		{
			// 单独突出主机/客户端会话开始的标记行，方便分会话查看日志
			AppendLocked("SESSION", message);
		}

		public static void VerboseInfo(string message)
		{
			if (!s_verbose) return;
			AppendLocked("DEBUG", message);
		}

		public static void Warn(string message)
		{
			AppendLocked("WARN", message);
		}

		public static void Error(string message, Exception exception = null)
		{
			try
			{
				global::Engine.Log.Error("[ZalneRex] " + message +
					(exception != null ? " :: " + exception : string.Empty));
			}
			catch (Exception)
			{
				// Keep file logging usable even when game logging is unavailable.
			}
			// Error lines are only buffered like the others; they reach disk at the next threshold
			// or explicit flush.
			AppendLocked("ERROR", message + (exception != null ? " :: " + exception : string.Empty));
		}

		//<summary>Called for important/session flow logs, so branch/join problems are not hidden in verbose-only buffers.</summary>
		public static void FlushAll()
		{
			lock (Gate) { WriteBufferLocked(); }
		}

		//<summary>每天文件受限大小；同一天最多切 4 份。调用方已持有 Gate。</summary>
		private static string PickLogFileLocked(string directory, int incomingBytes)
		{
			// Parts are named LanriZo-yyyyMMdd-Role.log, then -2 to -4. For example, with 300000
			// incoming bytes and part 1 at 1900000, the total of 2200000 exceeds 2097152, so part
			// 2 is tried.
			DateTime now = DateTime.Now;
			string day = now.ToString("yyyyMMdd");
			string baseName = Storage.CombinePaths(directory, "LanriZo-" + day + "-" + s_role);
			string[] slots = new string[MaxPartsPerDay];
			for (int part = 1; part <= MaxPartsPerDay; part++)
			{
				slots[part - 1] = part == 1 ? baseName + ".log" : baseName + "-" + part + ".log";
				string logFile = slots[part - 1];
				// A missing part is taken at once, and a part whose size cannot be read is used as
				// is.
				if (!Storage.FileExists(logFile)) return logFile;
				try
				{
					if (Storage.GetFileSize(logFile) + incomingBytes <= MaxFileBytes)
						return logFile;
				}
				catch (Exception) { return logFile; }
			}
			// 当天写满上限：复用这一天最旧的分片，绝不无上限地再开新文件。
			string oldest = slots[0];
			// When all four parts are full, the one with the oldest write time is deleted and
			// reused from empty. If no timestamp can be read, part 1 is used.
			DateTime oldestTime = DateTime.MaxValue;
			for (int i = 0; i < slots.Length; i++)
			{
				try
				{
					DateTime t = Storage.GetFileLastWriteTime(slots[i]);
					if (t < oldestTime) { oldestTime = t; oldest = slots[i]; }
				}
				catch (Exception) { }
			}
			try { Storage.DeleteFile(oldest); } catch (Exception) { }
			return oldest;
		}

		//<summary>清理旧布局的日志文件（LanriZo-日期-时间-*.log），只保留按名称排序最新的 10 份。</summary>
		private static void CleanupOldLayoutLocked(string directory)
		{
			try
			{
				List<string> legacy = new List<string>();
				foreach (string file in Storage.ListFileNames(directory))
				{
					string[] p = file.Split('-');
					// The six-digit numeric check keeps current names such as
					// LanriZo-yyyyMMdd-Server-2.log out of the match, because "Server" and
					// "Client" are also six characters long.
					if (p.Length == 4 && p[0] == "LanriZo" && p[1].Length == 8 &&
						p[2].Length == 6 &&
						long.TryParse(p[2], NumberStyles.None, CultureInfo.InvariantCulture, out _) && p[3].EndsWith(".log", StringComparison.Ordinal))
						legacy.Add(file);
				}
				if (legacy.Count <= 10) return;
				// The date-time name sorts oldest first under ordinal order, so the loop deletes
				// everything but the newest 10.
				legacy.Sort(StringComparer.Ordinal);
				int excess = legacy.Count - 10;
				for (int i = 0; i < excess; i++)
				{
					try { Storage.DeleteFile(Storage.CombinePaths(directory, legacy[i])); }
					catch (Exception) { }
				}
			}
			catch (Exception) { }
		}

		//<summary>按保留天数删除过期日志；每天只做一次。调用方已持有 Gate。</summary>
		private static void CleanupOldLogsLocked(string directory)
		{
			string today = DateTime.Now.ToString("yyyyMMdd");
			// The day is recorded before the scan, so a failed listing is not retried until the
			// next calendar day.
			if (string.Equals(s_lastCleanupDay, today, StringComparison.Ordinal)) return;
			s_lastCleanupDay = today;
			DateTime cutoff = DateTime.Now.Date.AddDays(-RetentionDays);
			try
			{
				foreach (string file in Storage.ListFileNames(directory))
				{
					// The length check keeps Substring(8, 8) in range. The date right after the
					// prefix covers both the current and legacy layouts.
					if (!file.StartsWith("LanriZo-", StringComparison.Ordinal) || file.Length < 24) continue;
					DateTime fileDate;
					if (!DateTime.TryParseExact(file.Substring(8, 8), "yyyyMMdd", CultureInfo.InvariantCulture,
						DateTimeStyles.None, out fileDate)) continue;
					// With RetentionDays 7, a file dated exactly seven days ago is kept, and older
					// ones are deleted.
					if (fileDate >= cutoff) continue;
					try { Storage.DeleteFile(Storage.CombinePaths(directory, file)); } catch (Exception) { }
				}
			}
			catch (Exception) { }
		}

		private static void AppendLocked(string level, string message)
		{
			if (message == null) return;
			lock (Gate)
			{
				string line = DateTime.Now.ToString("HH:mm:ss.fff") + " " + level + " " + message;
				Buffer.Add(line);
				s_bufferedBytes += line.Length + 2;

				if (s_bufferedBytes >= MaxBufferedBytes || Buffer.Count >= MaxBufferedLines)
					WriteBufferLocked();
			}
		}

		private static void WriteBufferLocked()
		{
			if (Buffer.Count == 0) return;
			if (!s_persistToFile)
			{
				Buffer.Clear();
				s_bufferedBytes = 0;
				return;
			}

			try
			{
				string directory = Storage.CombinePaths("data:/Logs", s_role);
				Storage.CreateDirectory(directory);
				CleanupOldLogsLocked(directory);
				CleanupOldLayoutLocked(directory);
				string logFile = PickLogFileLocked(directory, s_bufferedBytes);
				using (Stream stream = Storage.OpenFile(logFile, OpenFileMode.CreateOrOpen))
				{
					stream.Seek(0, SeekOrigin.End);
					// UTF8Encoding(false) writes no BOM, so later appends do not put a BOM in the
					// middle of the file.
					using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false)))
					{
						for (int i = 0; i < Buffer.Count; i++) writer.WriteLine(Buffer[i]);
						writer.Flush();
					}
				}
			}
			catch (Exception exception)
			{
				// 不静默丢弃：日志是多人排查的主要入口，必须留下失败原因。
				s_writeFailures++;
				s_lastWriteFailure = exception.GetType().Name + ": " + exception.Message;
			}
			finally
			{
				// Runs even after a failed write, so that batch is dropped and memory stays
				// bounded.
				Buffer.Clear();
				s_bufferedBytes = 0;
			}
		}
	}
}
