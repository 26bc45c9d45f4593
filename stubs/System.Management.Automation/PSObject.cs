// Stand-in for Windows PowerShell's System.Management.Automation, which no package registry serves
// for net48: only the members that StartRun_Holder calls.
namespace System.Management.Automation
{
    /// <summary>
    /// Wraps one output object or error record of a pipeline.
    /// </summary>
    public class PSObject
    {
        private readonly object baseObject;

        public PSObject(object obj)
        {
            baseObject = obj;
        }

        public override string ToString()
        {
            return Convert.ToString(baseObject);
        }
    }
}
