using System;
using NiceIO;

namespace Pram.Exceptions
{
    public class PramFileNotFoundException : PramException
    {
        public PramFileNotFoundException(NPath path) : base($"File not found: {path.InQuotes()}")
        {
        }

        public PramFileNotFoundException(string message) : base(message)
        {
        }

        public PramFileNotFoundException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// Throws a new exception whose message ends in the hint, with this one as its inner exception.
        /// </summary>
        public void RethrowWithTroubleshootInfo(string troubleshootInfo) =>
            throw new PramFileNotFoundException(Message + "\n" + troubleshootInfo, this);
    }

    public class PramIncompatibleExecutableException : PramException
    {
        public PramIncompatibleExecutableException(NPath executable) : base($"Executable {executable.InQuotes()} can't run on this host")
        {
        }
    }

    public static class PramFileNotFoundNPathExtensions
    {
        public static void ThrowIfNotExist(this NPath path)
        {
            if (!path.Exists())
                throw new PramFileNotFoundException(path);
        }

        /// <summary>
        /// Copies the file to target, or into target under its own name when target is a directory.
        /// </summary>
        public static void CopyWithDestinationDirectoryHandling(this NPath source, NPath target)
        {
            if (!source.FileExists())
                throw new PramFileNotFoundException(source);

            source.Copy(target.DirectoryExists() ? target.Combine(source.FileName) : target);
        }
    }
}
