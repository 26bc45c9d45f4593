/*
 * Holds one Application entry from the configuration file as strings, including Enabled and
 * TimeoutInMinutes, which are kept as read rather than parsed.
 */
namespace WpfApp1
{
    public class AppEntry
    {
        public string AppName { get; set; }
	    public string CustomScriptFolder { get; set; }
	    public string InstallerFolder { get; set; }
        public string Installer { get; set; }
	    public string InstallerOptions { get; set; }
	    public string Package { get; set; }
	    public string TimeoutInMinutes { get; set; }
	    public string Cmdlet { get; set; }
	    public string Enabled { get; set; }


    }
}
