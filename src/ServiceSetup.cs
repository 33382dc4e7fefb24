using System;
using System.IO;

namespace JaldaBex
{
    /// <summary>
    /// The setup commands. Each drives sc.exe or netsh.exe and returns the exit code.
    /// </summary>
    internal static class ServiceSetup
    {
        /// <summary>
        /// Registers the service to run this exe with --service at boot, applies the LAN rule and
        /// starts it.
        /// </summary>
        internal static int Install()
        {
            int code = Tool("sc.exe", "create JaldaBex binPath= \"\\\"" + System.Reflection.Assembly.GetExecutingAssembly().Location + "\\\" --service\" start= auto");
            if (code == 0) code = ConfigureLanFirewall();
            return code != 0 ? code : Tool("sc.exe", "start JaldaBex");
        }

        internal static int Stop() { return Tool("sc.exe", "stop JaldaBex"); }

        /// <summary>
        /// Lets the gateway runtime take connections from the local subnet on the gateway's local
        /// port. The delete only clears an earlier rule, so a missing one is not an error.
        /// </summary>
        internal static int ConfigureLanFirewall()
        {
            var executable = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtime", "node.exe");
            Tool("netsh.exe", "advfirewall firewall delete rule name=\"EvviTro Gateway LAN\"");
            return Tool("netsh.exe", "advfirewall firewall add rule name=\"EvviTro Gateway LAN\" dir=in action=allow program=\"" + executable + "\" protocol=TCP localport=" + Wire.Port + " remoteip=localsubnet profile=any");
        }

        static int Tool(string name, string arguments)
        {
            using (var process = Wire.Run(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), name), arguments))
            {
                process.BeginOutputReadLine();
                process.BeginErrorReadLine();
                if (process.WaitForExit(30000)) return process.ExitCode;
                process.Kill();
                return 1;
            }
        }
    }
}
