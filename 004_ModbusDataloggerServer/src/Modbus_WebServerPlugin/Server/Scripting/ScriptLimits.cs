/*
 * Holds the numeric limits for script runs in one static class. There are two profiles of timeout,
 * statement count, memory and recursion depth: one for interactive editor runs, and a looser one
 * for server runs that is higher on every field. Alongside them sit per-run caps on writes, log
 * lines, history calls and variables, plus rate and concurrency bounds and a backoff function for
 * repeated failures. Every value is a constant or a static readonly field, so callers share one
 * set of numbers.
 */
using System;
using System.Collections.Concurrent;
using ModbusDatalogger.Server.Models.DTOs;
using ModbusDatalogger.Server.Runtime;

namespace ModbusDatalogger.Server.Scripting
{
    /// <summary>The numbers that keep scripts safe, in one place.</summary>
    public sealed record ScriptLimitsProfile(
        TimeSpan Timeout,
        int MaxStatements,
        long MemoryBytes,
        int MaxRecursion);

    public static class ScriptLimits
    {
        /// <summary>The interactive editors: the datalogger's browsers and the App Designer's bindings and script buttons.</summary>
        public static readonly ScriptLimitsProfile Ui = new(
            Timeout: TimeSpan.FromSeconds(1),
            MaxStatements: 200_000,
            MemoryBytes: 32 * 1024 * 1024,
            MaxRecursion: 128);

        /// <summary>Scripts that run on the server.</summary>
        public static readonly ScriptLimitsProfile Server = new(
            Timeout: TimeSpan.FromSeconds(5),
            MaxStatements: 5_000_000,
            MemoryBytes: 64 * 1024 * 1024,
            MaxRecursion: 256);

        public const uint MaxArraySize = 100_000;
        public const int MaxJsonParseDepth = 64;
        public const int MaxScriptCodeBytes = 64 * 1024;
        public const int MaxLibraryCodeBytes = 256 * 1024;
        public const int MaxActionsPerRun = 50;
        public const int MaxWritesPerRun = 50;
        public static readonly TimeSpan RegexTimeout = TimeSpan.FromMilliseconds(200);
        public static readonly TimeSpan WriteTimeout = TimeSpan.FromSeconds(5);

        public static readonly TimeSpan StartupWait = TimeSpan.FromSeconds(10);
        public const int MaxLogLinesPerRun = 200;
        public const int MaxLogLineLength = 2000;
        public const int MaxTagList = 2000;
        public const int MaxHistoryMinutes = 10080;   // a week
        public const int MaxHistoryPoints = 1000;
        public const int DefaultHistoryPoints = 200;
        public const int MaxHistoryCallsPerRun = 20;
        public const int MaxVars = 200;
        public const int MaxVarJsonLength = 64 * 1024;
        public const int MaxParams = 100;
        public const int MaxWritesPerMinute = 600;
        public const int ServerConcurrency = 4;
        public const int MinIntervalMs = 1000;
        public const int TickMs = 250;

        public static readonly TimeSpan CauseWindow = TimeSpan.FromSeconds(10);
        public const int MaxCauseDepth = 3;
        public const int FailuresBeforeBackoff = 5;
        public static readonly TimeSpan BackoffBase = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan BackoffMax = TimeSpan.FromMinutes(5);
        public const int MaxQueuedAlarmEvents = 200;
        public const int MaxWatchedTags = 100;

        /// <summary>
        /// Returns zero until FailuresBeforeBackoff consecutive failures, then doubles from
        /// BackoffBase for each further failure and is capped at BackoffMax. So 4 failures give 0,
        /// 5 give 5 s, 6 give 10 s and 10 give 160 s, while 11 would give 320 s and is cut to 300
        /// s. The exponent is clamped at 16 so Math.Pow stays small for huge counts, and negative
        /// counts fall into the zero branch.
        /// </summary>
        public static TimeSpan Backoff(int consecutiveFailures) =>
            consecutiveFailures < FailuresBeforeBackoff ? TimeSpan.Zero
                : TimeSpan.FromMilliseconds(Math.Min(BackoffBase.TotalMilliseconds * Math.Pow(2, Math.Min(consecutiveFailures - FailuresBeforeBackoff, 16)), BackoffMax.TotalMilliseconds));

        /// <summary>
        /// UiScriptLimiter reads these three: runs started per user in a sliding second, runs in
        /// flight per user, and the server-wide pool size.
        /// </summary>
        public const int UiRunsPerSecondPerUser = 10;
        public const int UiConcurrentPerUser = 2;
        public const int UiConcurrency = 8;
    }
}
