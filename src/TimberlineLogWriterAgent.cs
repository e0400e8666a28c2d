using System;
using Sage.AOF;
using Sage.Logging;
using System.Data;

namespace Sage.Business.CRE
{
	/// <summary>
	/// This Agent will retrieve a Log or Log Detail from the workingset and write it to the database.
    /// 
    /// In order to use this agent, there must be a string log message in the working set and optionally there could
    /// be a string log detail message and a log detail stylesheet id.
	/// </summary>
    public class TimberlineLogWriterAgent : Sage.AOF.Agent
    {
        #region Private Variables

        private string _logDetailName = "";
        private string _logDetailStyleSheetName = "";
        private string _logName = "";
        private string _taskName = "";
        private string _logMessage;
        private string _logDetail;
        private string _logDetailStyleSheetId;
        private Sage.Logging.LogType _logType;
        private Sage.Logging.LogSeverity _logSeverity;

        #endregion

        #region Constructors

        public TimberlineLogWriterAgent()
        {
        }

        public TimberlineLogWriterAgent(string instanceName)
        {
            this.InstanceName = instanceName;
        }

        #endregion

        #region Activate

        protected override void OnActivate()
        {

            //*****************************************************
            //	Retrieve the string log message from working set
            //*****************************************************
            if (this.LogWorkingSetKey.Length > 0 && this.workingSet.Contains(this.LogWorkingSetKey))
            {
                this._logMessage = this.workingSet.GetValue(this.LogWorkingSetKey).ToString();
                // The detail and style sheet id are reset on every activation so values from an
                // earlier run are not written with a new message.
                this._logDetail = null;
                this._logDetailStyleSheetId = null;

                //*****************************************************
                //	Retrieve the log details from working set
                //*****************************************************

                if (this.LogDetailWorkingSetKey.Length > 0 && this.workingSet.Contains(this.LogDetailWorkingSetKey))
                {
                    this._logDetail = this.workingSet.GetValue(this.LogDetailWorkingSetKey).ToString();
                }

                if (this.LogDetailStyleSheetWorkingSetKey.Length > 0 && this.workingSet.Contains(this.LogDetailStyleSheetWorkingSetKey))
                {
                    // The style sheet id is cast, not converted, so the stored value must be a
                    // string.
                    this._logDetailStyleSheetId = (string)this.workingSet.GetValue(this.LogDetailStyleSheetWorkingSetKey);
                }

                //*****************************************************
                //	Write log to the database
                //*****************************************************
                WriteStringLog();
            }
        }

        #endregion

        #region Properties

        public string LogWorkingSetKey
        {
            get { return _logName; }
            set { _logName = value; }
        }

        public string LogDetailWorkingSetKey
        {
            get { return _logDetailName; }
            set { _logDetailName = value; }
        }

        public string LogDetailStyleSheetWorkingSetKey
        {
            get { return _logDetailStyleSheetName; }
            set { _logDetailStyleSheetName = value; }
        }

        public Sage.Logging.LogType LogType
        {
            get { return _logType; }
            set { _logType = value; }
        }

        public Sage.Logging.LogSeverity LogSeverity
        {
            get { return _logSeverity; }
            set { _logSeverity = value; }
        }

        public string TaskName
        {
            get { return _taskName; }
            set { _taskName = value; }
        }

        #endregion


        #region Methods

        /// <summary>
        /// This method writes the simple string format of the log message found in the 
        /// working set.
        /// </summary>
        private void WriteStringLog()
        {
            // A LoggingException is swallowed so a failed log write does not fail the surrounding
            // workflow; other exceptions still propagate.
            try
            {
                // LogType and LogSeverity hold their enum defaults unless they are configured.
                Sage.Logging.LogEntry myLog = new Sage.Logging.LogEntry(this._logMessage, this._logType, this._logSeverity);

                //*****************************************************
                //	Add in the details if there are any.
                //*****************************************************
                if (!string.IsNullOrEmpty(this._logDetail))
                {
                    myLog.Details = this._logDetail;
                }
                // Null means no style sheet was supplied. An empty string is still passed on,
                // unlike an empty detail, which is skipped.
                if (this._logDetailStyleSheetId != null)//all ids are empty string, default is null.
                {
                    myLog.DetailsStyleSheetId = this._logDetailStyleSheetId;
                }
                myLog.Create();
            }
            catch (Sage.Logging.LoggingException)
            {
            }
        }
        #endregion
    }
}
