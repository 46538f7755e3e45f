/*
 * Bit flags for file changes; Unchanged is zero, so kinds combine with OR.
 */
using System;

namespace Pram
{
    [Flags]
    public enum FileChangeKind
    {
        Unchanged = 0,
        Added = 1,
        Changed = 2,
        Deleted = 4
    }
}
