/*
 * Holds the progress and outcome of trace collection for one device: two status values, byte
 * counts and two message texts, exposed through ITraceCollectionStatus. As a MarshalByRefObject it
 * can be used across application domains by reference. CollectionStatus changes only through
 * SetCollectionStatusNoError, SetCollectionStatusError and ResetStatus. Three of the four setters
 * write a ToString snapshot to a per-device user log.
 */
using System;
using System.Linq;
using Intel.DAL.Services.Trace.Collection;
using Intel.DAL.Services.Trace.Common;
using Intel.DAL.Services.TargetTopology;
using Intel.DAL.Services.Trace.Private.ServiceConfig;


namespace Intel.DAL.Services.Trace.Private.Collection
{
    /// <summary>
    /// Contains the trace collection status.
    /// </summary>
    public class TraceCollectionStatus : MarshalByRefObject, ITraceCollectionStatus
    {
        /// <summary>
        /// Shared by all instances and used for warnings about how the setters are called, while
        /// _userlogger receives the status snapshots.
        /// </summary>
        static readonly log4net.ILog _logger = log4net.LogManager.GetLogger(typeof(TraceCollectionStatus));
        /// <summary>
        /// Per-instance logger in the "TraceUser" repository. The device constructor puts the
        /// device name into the logger name, e.g. a device named X logs under "Trace.X.Collection".
        /// </summary>
        private readonly log4net.ILog _userlogger;
        /// <summary>
        /// Double-word output count, reset to zero by ResetStatus together with the byte counts;
        /// nothing in this class increments it.
        /// </summary>
        internal long DWordsWrittenToOutputStream = 0;


        /// <summary>
        /// Parameterless constructor: with no device, the user log name has no device part.
        /// </summary>
        public TraceCollectionStatus():
                        base()
        {
            _userlogger = log4net.LogManager.GetLogger("TraceUser", "Trace.Collection");
        }

        /// <summary>
        /// Takes protocol and source from the session manager and starts ConsumptionStatus equal to
        /// the initial collection status. Both sessionManager and device are dereferenced here, so
        /// both must be non-null.
        /// </summary>
        public TraceCollectionStatus(TraceSessionManager sessionManager, LNode device, ETraceStatus traceStatus, string errorInformation,
                                    string information, long collectedBytes, long remainingBytes)

        {
            TraceProtocolType = sessionManager.TraceProtocol;
            TraceSource = sessionManager.TraceSource;
            SessionManager = sessionManager;

            Device = device;
            CollectedBytes = collectedBytes;
            RemainingBytes = remainingBytes;

            CollectionStatus = traceStatus;
            ErrorInformation = errorInformation;
            Information = information;
            ConsumptionStatus = traceStatus;
            _userlogger = log4net.LogManager.GetLogger("TraceUser", "Trace" + "." + device.Name + ".Collection");
        }

        private TraceSessionManager SessionManager
        {
            get;
            set;
        }
        /// <summary>
        /// Within this class it is set only at construction and by ResetStatus, so after a Set call
        /// it can differ from CollectionStatus.
        /// </summary>
        public ETraceStatus ConsumptionStatus
        {
            get;
            internal set;
        }
        public Protocol.ETraceProtocolType TraceProtocolType
        {
            get;
            internal set;
        }
        public ETraceSource TraceSource
        {
            get;
            internal set;
        }
        public LNode Device
        {
            get;
            internal set;
        }

        /// <summary>
        /// Returns counters, error text and both statuses to their start values. Information is
        /// left unchanged, so the last message survives a reset.
        /// </summary>
        public void ResetStatus()
        {
            CollectedBytes = 0;
            RemainingBytes = 0;
            ErrorInformation = null;
            CollectionStatus = ETraceStatus.NOT_STARTED;
            ConsumptionStatus = ETraceStatus.NOT_STARTED;
            DWordsWrittenToOutputStream = 0;
        }

        public ETraceStatus CollectionStatus
        {
            get;
            private set;
        }

        public string ErrorInformation
        {
            get;
            private set;
        }

        public string Information
        {
            get;
            private set;
        }

        public long CollectedBytes
        {
            get;
            internal set;
        }
        public long RemainingBytes
        {
            get;
            internal set;
        }

        /// <summary>
        /// Any status except ERROR is applied even when an earlier error is present; the
        /// earlier error is only logged, never kept. Passing ERROR here changes nothing but
        /// Information.
        /// </summary>
        public void SetCollectionStatusNoError(ETraceStatus eCollectionStatus)
        {
            // Information is written before the ERROR check, so it names the requested status even
            // when that status is rejected.
            if (eCollectionStatus == ETraceStatus.INPROGRESS)
            {
                Information = @"Receiving data.. ";
            }
            else
            {
                Information = "Collection status " + eCollectionStatus.ToString();
            }

            // We can't allow error to be set from this function
            if (eCollectionStatus != ETraceStatus.ERROR)
            {
                // Error stat should not be overwritten 
                if (CollectionStatus == ETraceStatus.ERROR)
                {
                    if (_logger.IsErrorEnabled)
                    {
                        _logger.Error(string.Format("You're masking a previous error in the collection with the new status {0}", eCollectionStatus));

                    }

                }
                CollectionStatus = eCollectionStatus;
            }
            else if(_logger.IsErrorEnabled)
            {
                _logger.Error(@"Don't use SetCollectionStatusNoError with Error as status, to do this, use SetCollectionStatusError function");
            }
            // Runs for accepted and rejected requests alike, logging the whole snapshot at info
            // level.
            if (_userlogger.IsInfoEnabled)
            {
                _userlogger.InfoFormat("Status: {0}  ",this.ToString());
            }
         }
        /// <summary>
        /// Null or empty messages are logged but still stored; the status becomes ERROR
        /// regardless of the message.
        /// </summary>
        public void SetCollectionStatusError(string errorInformation)
        {
            if (_logger.IsErrorEnabled &&  string.IsNullOrEmpty(errorInformation))
            {
                _logger.Error(@"Specify a valid error message. null or empty string is not valid");
            }
            CollectionStatus = ETraceStatus.ERROR;
            ErrorInformation = errorInformation;
            Information = @"Error in collection... ";
            if (_userlogger.IsErrorEnabled)
            {
                _userlogger.ErrorFormat("Status: {0}  ", this.ToString());
            }
        }

        /// <summary>
        /// Replaces only Information, with no status change and no log output.
        /// </summary>
        public void SetInformation(string info)
        {
            Information = info;
        }

        /// <summary>
        /// Stores the message as ErrorInformation without touching CollectionStatus, so error text
        /// can sit beside a non-ERROR status. A null or empty message clears the stored text and
        /// skips the class log, but the user log still gets the snapshot.
        /// </summary>
        public void SetCollectionMessage(string message)
        {
            if (_logger.IsErrorEnabled && !string.IsNullOrEmpty(message))
            {
                _logger.ErrorFormat("Setting statuc message :{0}",message);
            }
            ErrorInformation = message;
            if (_userlogger.IsErrorEnabled)
            {
                _userlogger.ErrorFormat("Status: {0}  ", this.ToString());
            }

        }

        /// <summary>
        /// Single-line snapshot of all five fields, e.g. "CollectionStatus = INPROGRESS :
        /// CollectedBytes = 4096 : ...", used as the body of each user log line.
        /// </summary>
        public override string ToString()
        {
            return string.Format("  CollectionStatus = {0} :  CollectedBytes = {1} : RemainingBytes = {2} : Information = {3} : ErrorInformation = {4}",
                                CollectionStatus, CollectedBytes, RemainingBytes, Information, ErrorInformation);
        }

 


    }
}
