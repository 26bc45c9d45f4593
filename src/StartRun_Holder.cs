/*
 * Runs the AutoSequencer PowerShell module's New-BatchAppVSequencerPackages command on a
 * background worker for one configuration file, VM name and output path, then shows its output or
 * errors in a message box. The constructor takes a serial number from the main window and starts
 * the worker immediately, so creating the object is what starts the run. DoWork uses a private
 * runspace and fills Error and Message, which the completed handler reads after the worker has
 * finished.
 */
using Gat.Controls;
using Microsoft.Win32;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Threading;
using System.Windows;

namespace WpfApp1
{
    public class StartRun_Holder
    {
        public string sFilename;
        public string sVMName;
        public string sOutputPath;
        private BackgroundWorker StartRun_BackgroundWorker;
        public int serialid;

        public StartRun_Holder(string filename, string vmname, string outputpath)
        {
            StartRun_BackgroundWorker = new BackgroundWorker();
            sFilename = filename;
            sVMName = vmname;
            sOutputPath = outputpath;
            // Post-increment gives the first run 0 and the next run 1. The main window is reached
            // through Application.Current, so the holder is created on the UI thread.
            serialid = ((MainWindow)Application.Current.MainWindow).Run_SerialNumber++;
            StartRun_BackgroundWorker.WorkerSupportsCancellation = false;
            StartRun_BackgroundWorker.WorkerReportsProgress = true;

            StartRun_BackgroundWorker.DoWork += new DoWorkEventHandler(StartRun_DoWork);
            StartRun_BackgroundWorker.ProgressChanged += new ProgressChangedEventHandler(StartRun_ProgressChanged);
            StartRun_BackgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(StartRun_RunWorkerCompleted);

            StartRun_BackgroundWorker.RunWorkerAsync();

        }
        /// <summary>
        /// Written on the worker thread in DoWork and read in StartRun_RunWorkerCompleted, which
        /// runs only after DoWork has returned.
        /// </summary>
        public bool Error = false;
        public string Message = "";
        private void StartRun_DoWork(object sender, DoWorkEventArgs e)
        {
            // only change the name if it is not set
            if (Thread.CurrentThread.Name == null || Thread.CurrentThread.Name.Length == 0)
            {
                // Pool threads are reused, and a thread's name can be set only once, so a thread
                // already named by an earlier run keeps that earlier name.
                Thread.CurrentThread.Name = "Run " + serialid.ToString();
            }
            Runspace thisRunspace = null;
            try
            {
                // Each run gets its own runspace, so the module imported below applies only to this
                // run. The policy is set for this process alone, not for the machine.
                thisRunspace = RunspaceFactory.CreateRunspace(RunspaceConfiguration.Create());
                thisRunspace.Open();
                RunspaceInvoke scriptInvoker = new RunspaceInvoke(thisRunspace);
                scriptInvoker.Invoke("set-executionpolicy -Scope Process -ExecutionPolicy Unrestricted -Force");
                scriptInvoker.Invoke("Import-Module AutoSequencer");

                Pipeline pipeline = thisRunspace.CreatePipeline();
                Command myCommand = new Command("New-BatchAppVSequencerPackages");
                myCommand.Parameters.Add("ConfigFile",sFilename);
                myCommand.Parameters.Add("VMName", sVMName);
                myCommand.Parameters.Add("OutputPath", sOutputPath);
                pipeline.Commands.Add(myCommand);

                Collection<PSObject> results = pipeline.Invoke();
                string Errors = "";
                int count = 1;

                // When there are errors, they replace any results. Each error record is numbered
                // from 1 and the records are joined by newlines; for example, two errors give "1:
                // first\n2: second".
                if (pipeline.HadErrors == true)
                {
                    Error = true;
                    while (pipeline.Error.EndOfPipeline == false)
                    {
                        PSObject o = pipeline.Error.Read() as PSObject;
                        // Check for null
                        if (o != null)
                        {
                            if (Errors.Length > 0)
                            {
                                Errors += "\n";
                            }
                            Errors += count.ToString() + ": " + o.ToString();
                            count++;
                        }
                    }
                    Message = Errors;
                }
                else
                {
                    // Output objects are numbered the same way. With no output objects, Message
                    // stays empty and an empty information box is shown.
                    string Results = "";
                    foreach (PSObject result in results)
                    {
                        if (Results.Length > 0)
                        {
                            Results += "\n";
                        }
                        Results += count.ToString() + ": " + result.ToString();
                        count++;
                    }
                    Message = Results;
                }
            }
            catch (Exception ex)
            {
                // Exceptions from creating the runspace or invoking the command are reported
                // through the same Error and Message fields as pipeline errors.
                Error = true;
                Message = ex.Message;
            }
            finally
            {
                // Disposing the runspace closes it with its pipelines and releases its engine.
                if (thisRunspace != null)
                {
                    thisRunspace.Dispose();
                }
            }
        }
        
        private void StartRun_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs on the thread that called RunWorkerAsync, here the UI thread, so it can show a
        /// message box. Error chooses between the error style and the information style.
        /// </summary>
        private void StartRun_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (Error == true)
            {
                MessageBox.Show(Message, "ERROR in AutoSequencerXmlEditor", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            else
            {
                MessageBox.Show(Message, "Results from AutoSequencerXmlEditor", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }
    }
}
