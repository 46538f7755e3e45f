/*
 * Takes an exclusive lock on a file shared between processes and records the owning process id
 * inside it. The constructor blocks until it can open the file. On macOS the open itself refuses
 * sharing. Elsewhere it allows readers and then takes a range lock. While it waits, it reads
 * whichever pid is in the file so the log can name the holder. The open stream is the lock, so it
 * stays held until Dispose closes the stream.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;
using NiceIO;

namespace Pram
{
    public class LockFile : IDisposable
    {
        /// <summary>
        /// Non-null only while this instance holds the lock; other processes can still read the pid
        /// through it off macOS, because of FileShare.Read.
        /// </summary>
        private readonly FileStream _lockFileStream;

        public LockFile(NPath lockFilePath)
        {
            lockFilePath.EnsureParentDirectoryExists();

            var previousPid = "unknown";

            // Retries until an open (plus the range lock off macOS) succeeds, with no timeout; a
            // holder that never releases keeps the constructor waiting.
            while (_lockFileStream == null)
            {
                try
                {
                    // On Mac we open it with FileShare.None from the get-go, to avoid a race condition
                    // between checking for existance of the file, and creating the file.
                    if (OperatingSystem.IsMacOS())
                        _lockFileStream =
                            File.Open(lockFilePath.ToString(), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                                FileShare.None);
                    else
                    {
                        _lockFileStream = File.Open(lockFilePath.ToString(), FileMode.OpenOrCreate, FileAccess.ReadWrite,
                            FileShare.Read);
                        // Locks the range starting at offset 0; if this throws IOException, the
                        // catch below disposes the stream just opened so the loop starts fresh.
                        _lockFileStream.Lock(0, 0);
                    }
                }
                catch (IOException)
                {
                    _lockFileStream?.Dispose();
                    _lockFileStream = null;

                    try
                    {
                        string pid;
                        // Opens with FileShare.ReadWrite so the read works while another process
                        // has the file open for writing.
                        using (var reader = new StreamReader(new FileStream(
                            lockFilePath.ToString(),
                            FileMode.Open,
                            FileAccess.Read,
                            FileShare.ReadWrite)))
                            pid = reader.ReadToEnd();

                        // Logs only when the pid read changes, so a long wait on one holder
                        // produces one line rather than one every 100 ms.
                        if (pid != previousPid)
                        {
                            Log.Line($"Failed to acquire lock file ({lockFilePath.InQuotes(SlashMode.Forward)}), since the process with pid {pid} still holds the lock. Retrying...", LogLevel.VeryVerbose);
                            previousPid = pid;
                        }
                    } catch { }

                    Thread.Sleep(100);
                }
            }

            // A longer pid left by an earlier holder would otherwise show through after this one.
            _lockFileStream.SetLength(0);
            // leaveOpen keeps _lockFileStream, and so the lock, alive after the writer is
            // disposed; the small buffer suffices for a pid.
            using (var writer = new StreamWriter(_lockFileStream, Encoding.UTF8, 16, leaveOpen: true))
                writer.Write(Process.GetCurrentProcess().Id);

            // Flush pushes the pid to the file so waiting processes can read it.
            _lockFileStream.Flush();
        }

        public void Dispose()
        {
            _lockFileStream.Dispose();
        }
    }
}
