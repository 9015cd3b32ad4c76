/*
 * Tracks one database's part of a cast for display. DatabaseRun holds the target, its captured
 * result sets, and the run's status, transaction, timing, row and error counts. Each setter raises
 * PropertyChanged for itself and for the text and flag properties derived from it, so a bound view
 * refreshes them together. CastMessage is one timestamped line of output tagged with its server
 * and database. CastOptions carries the parallelism, timeout, row and transaction choices for a
 * cast.
 */
using Microsoft.Data.SqlClient;
using Microsoft.VisualStudio.Shell;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Task = System.Threading.Tasks.Task;

namespace EvraTor.ScriptCast
{
    internal sealed class CastMessage
    {
        public DateTime Time { get; set; } = DateTime.Now;
        public string Server { get; set; }
        public string Database { get; set; }
        public string Text { get; set; }
        public bool IsError { get; set; }

        /// <summary>
        /// Twenty-four-hour time with milliseconds, for example 14:05:09.042.
        /// </summary>
        public string TimeText => Time.ToString("HH:mm:ss.fff");
        /// <summary>
        /// CRLF is replaced before a lone LF, so a Windows line break becomes one space rather than
        /// two; null text gives an empty string.
        /// </summary>
        public string OneLine => (Text ?? "").Replace("\r\n", " ").Replace('\n', ' ');
    }

    internal sealed class CastOptions
    {
        public int MaxParallelism { get; set; } = 8;
        public int CommandTimeoutSeconds { get; set; }
        public bool InTransaction { get; set; }
        public bool AutoRollback { get; set; }
        /// <summary>
        /// The same default row cap as ScriptCastMaxRowsPerResultSet in the settings.
        /// </summary>
        public int MaxRowsPerResultSet { get; set; } = 100000;
    }

    internal sealed class DatabaseRun : INotifyPropertyChanged
    {
        private CastStatus _status;
        private TimeSpan _duration;
        private long _rowsReturned, _rowsAffected;
        private int _errorCount;
        private string _firstError = "";
        private TxOutcome _transaction;

        public DatabaseRun(CastTarget target)
        {
            Target = target;
            // Starts empty rather than null, so readers can enumerate it before any result set
            // arrives.
            ResultSets = new List<ResultSetCapture>();
        }

        public CastTarget Target { get; }
        public string Server => Target.Server;
        public string Database => Target.Database;

        public List<ResultSetCapture> ResultSets { get; }
        internal SqlConnection Held { get; set; }

        public CastStatus Status
        {
            get { return _status; }
            // StatusText, IsFailed, IsWarning and DurationText read Status, so the setter raises them
            // too. Any new property derived from Status needs its own Raise here.
            set { _status = value; Raise(); Raise(nameof(StatusText)); Raise(nameof(IsFailed)); Raise(nameof(IsWarning)); Raise(nameof(DurationText)); }
        }
        public TxOutcome Transaction
        {
            get { return _transaction; }
            // IsFailed reads Transaction as well as Status, so this setter raises it too.
            set { _transaction = value; Raise(); Raise(nameof(TransactionText)); Raise(nameof(IsFailed)); }
        }
        public TimeSpan Duration
        {
            get { return _duration; }
            set { _duration = value; Raise(); Raise(nameof(DurationText)); }
        }
        public long RowsReturned { get { return _rowsReturned; } set { _rowsReturned = value; Raise(); } }
        public long RowsAffected { get { return _rowsAffected; } set { _rowsAffected = value; Raise(); } }
        public int ErrorCount { get { return _errorCount; } set { _errorCount = value; Raise(); } }
        public string FirstError { get { return _firstError; } set { _firstError = value; Raise(); } }

        public string StatusText
        {
            get
            {
                switch (Status)
                {
                    case CastStatus.Pending: return "Pending";
                    case CastStatus.Connecting: return "Connecting…";
                    case CastStatus.Running: return "Running…";
                    case CastStatus.Succeeded: return "Succeeded";
                    case CastStatus.Failed: return "Failed";
                    case CastStatus.Cancelled: return "Cancelled";
                    // Queued shares Pending's value, so the Pending case already covers it; the
                    // default case only catches values outside the enum.
                    default: return "Pending";
                }
            }
        }

        public string TransactionText
        {
            get
            {
                switch (Transaction)
                {
                    case TxOutcome.Open: return "Open";
                    case TxOutcome.Committed: return "Committed";
                    case TxOutcome.RolledBack: return "Rolled back";
                    case TxOutcome.CommitFailed: return "Commit failed";
                    case TxOutcome.CommitUnknown: return "Commit unknown";
                    case TxOutcome.Lost: return "Ended early";
                    // None, a run outside a transaction, shows as empty text.
                    default: return "";
                }
            }
        }

        /// <summary>
        /// Formats seconds to three places, so a Duration of 1.5 seconds reads "1.500 s"; Pending
        /// or Queued runs show nothing.
        /// </summary>
        public string DurationText => Status == CastStatus.Pending ? "" : $"{Duration.TotalSeconds:0.000} s";

        // A run failed outright, or it succeeded but lost its transaction.
        public bool IsFailed => Status == CastStatus.Failed || Transaction == TxOutcome.CommitFailed
                                || Transaction == TxOutcome.CommitUnknown || Transaction == TxOutcome.Lost;
        /// <summary>
        /// Only a cancelled run is a warning; a cancelled run whose transaction was Lost is both
        /// IsFailed and IsWarning.
        /// </summary>
        public bool IsWarning => Status == CastStatus.Cancelled;

        public event PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// With no argument, CallerMemberName supplies the calling property's name, so a setter's
        /// bare Raise() names itself.
        /// </summary>
        private void Raise([CallerMemberName] string name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
