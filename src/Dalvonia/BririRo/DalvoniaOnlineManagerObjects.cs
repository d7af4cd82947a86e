/*
 * Holds a transfer's start time and its last transferred count.
 */
using System;
using System.Security.Cryptography;
using LanreNor;
using JalteTra;

namespace BririRo
{
    internal struct ProgressInfo
    {
        public DateTime TimeStart;
        public UInt32 LastTransferred;
    }
}
