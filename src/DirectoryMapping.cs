/*
 * A record pairing a local directory with a target directory. When no target is given, the target
 * is ".".
 */
using NiceIO;

namespace Pram {
    public record DirectoryMapping(NPath LocalPath, NPath TargetPath) {
        public DirectoryMapping(NPath localPath) : this(localPath, new NPath(".")) {}
    }
}
