/*
 * Hosts TRUCS2017 inside a Windows service. The constructor builds the component container and
 * sets the service name. OnStart first points the process's current directory at the application
 * folder, then creates and starts TRUCS2017; OnStop stops it. Dispose releases it together with
 * the container. Progress and failures are written to the event log through LogEventViewer.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using VELVOVIK2017;

namespace VELVOVIK2017Service
{
    public class RecognitionUpdateClientService
        : ServiceBase
    {
        #region Attributes

        TRUCS2017 mVELVOVIK2017;
        private System.ComponentModel.IContainer components;
        #endregion

        #region Public Stuff
        public RecognitionUpdateClientService()
        {
            InitializeComponent();
            // Runs after InitializeComponent, so the name "RecognitionUpdateClientService"
            // replaces the spaced name set there.
            Initialize();
        }
        #endregion

        #region Protected Stuff

        protected override void OnStart(string[] args)
        {
            LogEventViewer(TLogLevelEnum.Error, "Starting Recognition Update Client Service service");
            try
            {
                // The base folder becomes the working directory, so relative paths used later
                // resolve there instead of the directory the service process started in.
                string lDirectory = AppDomain.CurrentDomain.BaseDirectory;
                LogEventViewer(TLogLevelEnum.Error, "CurrentDomainBaseDirectory: " + lDirectory);
                Directory.SetCurrentDirectory(lDirectory);
                LogEventViewer(TLogLevelEnum.Error, "SetCurrentDirectory(CurrentDomainBaseDirectory) ok");
            }
            catch (Exception E)
            {
                LogEventViewer(TLogLevelEnum.Error, "SetCurrentDirectory(CurrentDomainBaseDirectory) failed. E=" + E.Message);
                try
                {
                    // Fallback: take the folder from the assembly's CodeBase URI, converted to a
                    // local path. If this also fails, the failure is only logged and startup
                    // continues.
                    string lDirectory = Path.GetDirectoryName(new Uri(Assembly.GetExecutingAssembly().CodeBase).LocalPath);
                    LogEventViewer(TLogLevelEnum.Error, "AssemblyCodeBase: " + lDirectory);
                    Directory.SetCurrentDirectory(lDirectory);
                    LogEventViewer(TLogLevelEnum.Error, "SetCurrentDirectory(AssemblyCodeBase) ok");
                }
                catch (Exception E2)
                {
                    LogEventViewer(TLogLevelEnum.Error, "SetCurrentDirectory(AssemblyCodeBase) failed. E=" + E2.Message);
                }
            }

            try
            {
                mVELVOVIK2017 = new TRUCS2017();
                mVELVOVIK2017.Start();
            }
            catch (Exception lE)
            {
                LogEventViewer(TLogLevelEnum.Error, "Unable to load TRUCS2017. E=" + lE.Message);
                // Rethrowing makes the service start fail instead of running without TRUCS2017.
                throw lE;
            }
        }

        protected override void OnStop()
        {
            mVELVOVIK2017.Stop();
        }

        protected void LogEventViewer(TLogLevelEnum aLevel, String aMessage)
        {
            // Error and Warning map to the matching entry types; any other level is written as
            // Information.
            EventLog.WriteEntry(aMessage, aLevel == TLogLevelEnum.Error ? EventLogEntryType.Error : aLevel == TLogLevelEnum.Warning ? EventLogEntryType.Warning : EventLogEntryType.Information);
        }
        #endregion

        #region Private Stuff
        private void Initialize()
        {
            this.ServiceName = "RecognitionUpdateClientService";
        }

        protected override void Dispose(bool disposing)
        {
            // InitializeComponent always creates components, so after construction this check
            // depends only on disposing.
            if (disposing && (components != null))
            {
                if(mVELVOVIK2017 != null)
                mVELVOVIK2017.Dispose();
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #endregion

        private void InitializeComponent() {
            this.components = new System.ComponentModel.Container();
			this.ServiceName = "Recognition Update Client Service";
		}
    }
}
