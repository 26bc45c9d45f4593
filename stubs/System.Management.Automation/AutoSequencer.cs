// Stand-in for the AutoSequencer PowerShell module, which drives the virtual machines that
// sequence each package and is not rebuilt here. Its one command reads the list file and writes
// one line for each enabled package, naming the VM and the output path it would use.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;

namespace System.Management.Automation.Runspaces
{
    internal static class AutoSequencer
    {
        internal const string ModuleName = "AutoSequencer";
        internal const string CommandName = "New-BatchAppVSequencerPackages";

        internal static void NewBatchAppVSequencerPackages(Dictionary<string, object> parameters, Collection<PSObject> output, PipelineReader<object> error)
        {
            parameters.TryGetValue("ConfigFile", out object configFile);
            parameters.TryGetValue("VMName", out object vmName);
            parameters.TryGetValue("OutputPath", out object outputPath);
            var document = new XmlDocument();
            try
            {
                document.Load(Convert.ToString(configFile));
            }
            catch (Exception ex)
            {
                error.Write(new PSObject("Cannot read ConfigFile '" + configFile + "': " + ex.Message));
                return;
            }
            foreach (XmlElement application in document.DocumentElement.GetElementsByTagName("Application"))
            {
                string enabled = application["Enabled"]?.InnerText;
                if (enabled != null && enabled.ToLower().Equals("true"))
                {
                    output.Add(new PSObject("Sequencing " + application["AppName"]?.InnerText + " on VM " + vmName + " into " + outputPath));
                }
            }
        }
    }
}
