/*
 * Pairs a synced path with the action taken on it; ToString gives "path: action".
 */
using System;
using System.IO;
using System.Security.Cryptography;
using NiceIO;

namespace Pram
{
    public struct SyncResult
    {
        public NPath Path;
        public SyncAction Action;

        public override string ToString()
        {
            return $"{Path}: {Action}";
        }
    }
}
